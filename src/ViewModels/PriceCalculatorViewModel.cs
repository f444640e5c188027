/*
 * Solves a single-product pricing equation for whichever one of its five inputs is left blank. The
 * inputs are tag price, cost, shop discount percent, coupon and profit rate percent. The model is:
 * discounted price = tag × discount / 100 − coupon, and profit rate = (discounted price − cost) /
 * tag × 100. Each text property also signals its Has* flag. CanCalculate counts those flags and
 * allows a run only when exactly four hold. Calculate writes the solved value back into its field
 * and builds a summary in ResultText, which CopyResult puts on the clipboard.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using GarriTra.Models;

namespace GarriTra.ViewModels
{
    public class PriceCalculatorViewModel : ViewModelBase
    {
        private string _tagPrice = "";
        private string _costPrice = "";
        private string _shopDiscount = "";
        private string _coupon = "";
        private string _profitRate = "";
        private string _resultText = "";
        private string _statusText = "请输入任意4个参数，点击计算按钮";

        public string TagPrice
        {
            get => _tagPrice;
            // Each Has* flag is derived from this text, so it is signalled here too. Otherwise the
            // view would keep a stale filled/empty state.
            set { _tagPrice = value; OnPropertyChanged(nameof(TagPrice)); OnPropertyChanged(nameof(HasTagPrice)); }
        }

        public string CostPrice
        {
            get => _costPrice;
            set { _costPrice = value; OnPropertyChanged(nameof(CostPrice)); OnPropertyChanged(nameof(HasCostPrice)); }
        }

        public string ShopDiscount
        {
            get => _shopDiscount;
            set { _shopDiscount = value; OnPropertyChanged(nameof(ShopDiscount)); OnPropertyChanged(nameof(HasShopDiscount)); }
        }

        public string Coupon
        {
            get => _coupon;
            set { _coupon = value; OnPropertyChanged(nameof(Coupon)); OnPropertyChanged(nameof(HasCoupon)); }
        }

        public string ProfitRate
        {
            get => _profitRate;
            set { _profitRate = value; OnPropertyChanged(nameof(ProfitRate)); OnPropertyChanged(nameof(HasProfitRate)); }
        }

        public string ResultText
        {
            get => _resultText;
            set { _resultText = value; OnPropertyChanged(nameof(ResultText)); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        /// <summary>
        /// A field counts as filled only if it parses as a decimal in the current culture. Text
        /// that does not parse counts as empty.
        /// </summary>
        public bool HasTagPrice => !string.IsNullOrWhiteSpace(TagPrice) && decimal.TryParse(TagPrice, out _);
        public bool HasCostPrice => !string.IsNullOrWhiteSpace(CostPrice) && decimal.TryParse(CostPrice, out _);
        public bool HasShopDiscount => !string.IsNullOrWhiteSpace(ShopDiscount) && decimal.TryParse(ShopDiscount, out _);
        public bool HasCoupon => !string.IsNullOrWhiteSpace(Coupon) && decimal.TryParse(Coupon, out _);
        public bool HasProfitRate => !string.IsNullOrWhiteSpace(ProfitRate) && decimal.TryParse(ProfitRate, out _);

        public RelayCommand CalculateCommand { get; }
        public RelayCommand ClearCommand { get; }
        public RelayCommand CopyResultCommand { get; }

        public PriceCalculatorViewModel()
        {
            CalculateCommand = new RelayCommand(Calculate, CanCalculate);
            ClearCommand = new RelayCommand(Clear);
            CopyResultCommand = new RelayCommand(CopyResult, () => !string.IsNullOrEmpty(ResultText));
        }

        private bool CanCalculate()
        {
            int filledCount = 0;
            if (HasTagPrice) filledCount++;
            if (HasCostPrice) filledCount++;
            if (HasShopDiscount) filledCount++;
            if (HasCoupon) filledCount++;
            if (HasProfitRate) filledCount++;
            // Exactly four filled fields are required. After a successful run all five are filled,
            // so the command stays disabled until a field is emptied.
            return filledCount == 4;
        }

        private void Calculate()
        {
            // This turns a discount percent into the 折 scale. For example, 90 gives 9.0.
            const decimal DISCOUNT_DIVISOR = 10m;
            try
            {
                // Each Parse runs only after the same text passed TryParse, so these calls do not
                // throw on format. A field that did not parse becomes null, and the branch chain
                // below solves that one.
                decimal? tagPrice = HasTagPrice ? decimal.Parse(TagPrice) : null;
                decimal? costPrice = HasCostPrice ? decimal.Parse(CostPrice) : null;
                decimal? shopDiscount = HasShopDiscount ? decimal.Parse(ShopDiscount) : null;
                decimal? coupon = HasCoupon ? decimal.Parse(Coupon) : null;
                decimal? profitRate = HasProfitRate ? decimal.Parse(ProfitRate) : null;

                if (tagPrice.HasValue && tagPrice.Value < 0)
                {
                    MessageBox.Show("标价不能为负数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (costPrice.HasValue && costPrice.Value < 0)
                {
                    MessageBox.Show("成本价不能为负数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (coupon.HasValue && coupon.Value < 0)
                {
                    MessageBox.Show("优惠券不能为负数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                if (profitRate.HasValue)
                {
                    // The warning box has only an OK button, so the calculation continues after it
                    // whatever the user chooses.
                    if (profitRate.Value < -100m || profitRate.Value > 1000m)
                    {
                        MessageBox.Show(
                            $"利润率 {profitRate.Value:F2}% 超出合理范围\n\n通常利润率范围：-100%（全部亏损）到 1000%（超高利润）\n\n是否继续计算？",
                            "利润率范围提示",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }

                string calculatedValueText = "";

                // In each branch the other four values are known to be present, because
                // CanCalculate required four filled fields, so .Value is read without checks.
                if (!tagPrice.HasValue)
                {
                    decimal discountRate = shopDiscount.Value / 100m - profitRate.Value / 100m;
                    if (discountRate <= 0)
                    {
                        MessageBox.Show("计算错误：折扣和利润率的关系不合法（利润率不能大于等于折扣）", "计算错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Example: discount 90, rate 20, coupon 10, cost 60. discountRate is 0.9 − 0.2
                    // = 0.7, and the tag is (10 + 60) / 0.7 = 100.
                    tagPrice = (coupon.Value + costPrice.Value) / discountRate;
                    // Writing the solved value back makes its Has* flag true, so all five fields
                    // are now filled.
                    TagPrice = tagPrice.Value.ToString("F2");
                    calculatedValueText = $"标价 = {tagPrice.Value:F2}";
                }
                else if (!costPrice.HasValue)
                {
                    // Example: tag 100, discount 90, coupon 10, rate 20. The cost is 90 − 10 − 20
                    // = 60.
                    costPrice = tagPrice.Value * shopDiscount.Value / 100m - coupon.Value - tagPrice.Value * profitRate.Value / 100m;
                    CostPrice = costPrice.Value.ToString("F2");
                    calculatedValueText = $"成本价 = {costPrice.Value:F2}";
                }
                else if (!shopDiscount.HasValue)
                {
                    // This divides by the tag price, so a tag of 0 throws DivideByZeroException,
                    // which is caught below. For example, tag 100, rate 20, coupon 10, cost 60
                    // gives 90. The field keeps two decimals like the other solved fields; the
                    // summary text shows it with F0.
                    shopDiscount = (tagPrice.Value * profitRate.Value / 100m + coupon.Value + costPrice.Value) / tagPrice.Value * 100m;
                    ShopDiscount = shopDiscount.Value.ToString("F2");
                    calculatedValueText = $"店铺折扣 = {shopDiscount.Value:F0}% ({shopDiscount.Value / DISCOUNT_DIVISOR:F1}折)";
                }
                else if (!coupon.HasValue)
                {
                    // Example: tag 100, discount 90, cost 60, rate 20. The coupon is 90 − 60 − 20
                    // = 10, and a negative result is written as it is.
                    coupon = tagPrice.Value * shopDiscount.Value / 100m - costPrice.Value - tagPrice.Value * profitRate.Value / 100m;
                    Coupon = coupon.Value.ToString("F2");
                    calculatedValueText = $"优惠券 = {coupon.Value:F2}";
                }
                else if (!profitRate.HasValue)
                {
                    decimal discountedPrice = tagPrice.Value * shopDiscount.Value / 100m - coupon.Value;
                    // This check also covers a tag of 0 with a coupon of 0 or more: the discounted
                    // price is then −coupon, which is 0 or less, so the division below is never
                    // reached with a zero tag. Example: tag 100, discount 90, coupon 10 gives 80.
                    // With cost 60, the rate is (80 − 60) / 100 × 100 = 20.
                    if (discountedPrice <= 0)
                    {
                        MessageBox.Show("计算错误：折后价不能为负或零", "计算错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    profitRate = (discountedPrice - costPrice.Value) / tagPrice.Value * 100m;
                    ProfitRate = profitRate.Value.ToString("F2");
                    calculatedValueText = $"利润率 = {profitRate.Value:F2}%";
                }

                // These are recomputed from the final five values, so the summary stays consistent
                // with whichever field was solved.
                decimal finalDiscountedPrice = tagPrice.Value * shopDiscount.Value / 100m - coupon.Value;
                decimal profitAmount = finalDiscountedPrice - costPrice.Value;

                ResultText = $"计算结果：\n" +
                           $"{calculatedValueText}\n\n" +
                           $"详细计算：\n" +
                           $"• 标价: {tagPrice:F2}\n" +
                           $"• 成本价: {costPrice:F2}\n" +
                           $"• 店铺折扣: {shopDiscount:F0}% ({shopDiscount / DISCOUNT_DIVISOR:F1}折)\n" +
                           $"• 优惠券: {coupon:F2}\n" +
                           $"• 折后价: {finalDiscountedPrice:F2}\n" +
                           $"• 利润率: {profitRate:F2}%\n" +
                           $"• 利润金额: {profitAmount:F2}";

                StatusText = "计算完成";
            }
            catch (Exception ex)
            {
                StatusText = "计算失败";
                // Any exception during the solve ends here, such as division by zero or a decimal
                // overflow, and the result text is left unchanged.
                MessageBox.Show($"计算错误: {ex.Message}\n\n请检查输入的参数是否正确", "计算错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Clear()
        {
            TagPrice = "";
            CostPrice = "";
            ShopDiscount = "";
            Coupon = "";
            ProfitRate = "";
            ResultText = "";
            // The prompt returns to its starting text. Each field setter also signals its Has*
            // flag.
            StatusText = "请输入任意4个参数，点击计算按钮";
        }

        private void CopyResult()
        {
            if (!string.IsNullOrEmpty(ResultText))
            {
                Clipboard.SetText(ResultText);
                StatusText = "已复制到剪贴板";
            }
        }
    }
}
