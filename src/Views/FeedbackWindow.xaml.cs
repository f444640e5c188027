/*
 * Collects a feedback report (type, title, description, optional contact) in a dialog, validates
 * it, throttles submissions and appends accepted reports to a JSON file beside the executable.
 * Submit_Click drives the flow: field checks, then CheckSubmitRateLimit, then SubmitFeedbackAsync
 * on a worker thread, which calls SaveFeedbackToLocal. Only a successful save calls
 * RecordSubmission. Throttling state lives in a second JSON file of round-trip timestamp strings,
 * shared by LoadRateLimitTimes and SaveRateLimitTimes. A spinner overlay and a disabled window
 * cover the save, and the status text reports each outcome.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GarriTra.Views
{
    /// <summary>
    /// 意见反馈窗口
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        // 反馈缓存文件路径
        private readonly string _feedbackCachePath;
        private readonly string _rateLimitCachePath;

        // 频率限制配置
        private static readonly TimeSpan RateLimitWindow = TimeSpan.FromMinutes(5); // 5分钟窗口
        /// <summary>
        /// Together with RateLimitWindow, a fourth submission is refused while three successful
        /// ones fall within the last five minutes.
        /// </summary>
        private const int MaxSubmissionsInWindow = 3; // 每5分钟最多提交3次

        // 加载动画
        private DoubleAnimation _spinnerAnimation;

        public FeedbackWindow()
        {
            InitializeComponent();

            // 使用exe所在目录
            var exePath = AppDomain.CurrentDomain.BaseDirectory;
            // Both cache files sit in a Feedback folder under the application base directory, and
            // the folder is created only when a save method first writes there.
            var feedbackDir = Path.Combine(exePath, "Feedback");
            _feedbackCachePath = Path.Combine(feedbackDir, "feedback_cache.json");
            _rateLimitCachePath = Path.Combine(feedbackDir, "rate_limit.json");

            // 初始化加载动画
            InitializeSpinnerAnimation();
        }

        /// <summary>
        /// 初始化加载动画
        /// </summary>
        private void InitializeSpinnerAnimation()
        {
            // Built once and reused: one full turn per second, repeating until
            // StopLoadingAnimation removes it.
            _spinnerAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
        }

        /// <summary>
        /// 开始加载动画
        /// </summary>
        private void StartLoadingAnimation()
        {
            SpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, _spinnerAnimation);
        }

        /// <summary>
        /// 停止加载动画
        /// </summary>
        private void StopLoadingAnimation()
        {
            // Passing null removes the running animation from the Angle property, so the spinner
            // stops.
            SpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// 检查提交频率限制
        /// </summary>
        private TimeSpan? CheckSubmitRateLimit()
        {
            // Returns how long the user must still wait, or null when submitting is allowed. Any
            // exception also yields null, so a broken cache never blocks a submit.
            try
            {
                var rateLimits = LoadRateLimitTimes();
                var now = DateTime.Now;
                var cutoffTime = now - RateLimitWindow;

                var recentSubmissions = rateLimits.Where(t => t > cutoffTime).ToList();
                // Writes the pruned list back, so expired timestamps leave the file even when the
                // check passes.
                SaveRateLimitTimes(recentSubmissions);

                if (recentSubmissions.Count >= MaxSubmissionsInWindow)
                {
                    // 计算还需要等待的时间
                    var oldestSubmission = recentSubmissions.Min();
                    // Example: with submissions 4, 3 and 1 minutes ago, the oldest leaves the
                    // window in 5 − 4 = 1 minute, which is the wait returned.
                    var waitTime = oldestSubmission + RateLimitWindow - now;
                    return waitTime;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 记录本次提交
        /// </summary>
        private void RecordSubmission()
        {
            try
            {
                var rateLimits = LoadRateLimitTimes();
                // Called only after a successful save, so failed attempts do not count toward the
                // limit.
                rateLimits.Add(DateTime.Now);

                // 只保留最近10个记录
                if (rateLimits.Count > 10)
                {
                    // Sorting newest first keeps the ten most recent times, which is more than the
                    // three-in-five-minutes check needs.
                    rateLimits = rateLimits.OrderByDescending(t => t).Take(10).ToList();
                }

                SaveRateLimitTimes(rateLimits);
            }
            catch
            {
                // 保存失败不影响提交
            }
        }

        /// <summary>
        /// 加载频率限制记录
        /// </summary>
        private List<DateTime> LoadRateLimitTimes()
        {
            try
            {
                if (!File.Exists(_rateLimitCachePath))
                    return new List<DateTime>();

                var json = File.ReadAllText(_rateLimitCachePath);
                var times = JsonSerializer.Deserialize<List<string>>(json);
                // Timestamps are stored as round-trip ("O") strings and parsed back with
                // DateTime.Parse. A single unparsable entry or malformed JSON makes the catch
                // return an empty list, which clears the whole history.
                return times?.Select(s => DateTime.Parse(s)).ToList() ?? new List<DateTime>();
            }
            catch
            {
                return new List<DateTime>();
            }
        }

        /// <summary>
        /// 保存频率限制记录
        /// </summary>
        private void SaveRateLimitTimes(List<DateTime> times)
        {
            try
            {
                var directory = Path.GetDirectoryName(_rateLimitCachePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The "O" format keeps full precision and the DateTime kind, so LoadRateLimitTimes
                // reads back the same local times.
                var timeStrings = times.Select(t => t.ToString("O")).ToList();
                var json = JsonSerializer.Serialize(timeStrings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_rateLimitCachePath, json);
            }
            catch
            {
                // 保存失败不影响提交
            }
        }

        /// <summary>
        /// 验证联系方式格式
        /// </summary>
        private (bool IsValid, string ErrorMessage) ValidateContact(string contact)
        {
            // Contact is optional, so empty or whitespace is valid. Otherwise the trimmed text
            // must match one of three patterns, tried in order, and the first match wins.
            if (string.IsNullOrWhiteSpace(contact))
                return (true, null); // 可选字段，为空时有效

            contact = contact.Trim();

            // QQ号：5-11位数字
            if (Regex.IsMatch(contact, @"^\d{5,11}$"))
                return (true, null);

            // 手机号：11位数字，1开头
            if (Regex.IsMatch(contact, @"^1[3-9]\d{9}$"))
                return (true, null);

            // 邮箱格式
            if (Regex.IsMatch(contact, @"^[\w\.-]+@[\w\.-]+\.\w+$"))
                return (true, null);

            // 都不匹配
            return (false, "联系方式格式不正确，支持：QQ号(5-11位数字)、手机号(11位)、邮箱");
        }

        /// <summary>
        /// Validates in the order title, description, contact, then checks the rate limit. The
        /// first failure shows its message, focuses the offending box where there is one, and
        /// returns without saving. Lengths are measured after trimming, so "  a " counts as one
        /// character and fails the title minimum.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            var title = TitleTextBox.Text.Trim();
            var description = DescriptionTextBox.Text.Trim();

            // 验证标题
            if (string.IsNullOrEmpty(title))
            {
                ShowStatus("请填写标题", true);
                TitleTextBox.Focus();
                return;
            }

            if (title.Length < 2 || title.Length > 100)
            {
                ShowStatus("标题长度需要在2-100字符之间", true);
                TitleTextBox.Focus();
                return;
            }

            // 验证详细描述
            if (string.IsNullOrEmpty(description))
            {
                ShowStatus("请填写详细描述", true);
                DescriptionTextBox.Focus();
                return;
            }

            if (description.Length < 10 || description.Length > 5000)
            {
                ShowStatus("详细描述长度需要在10-5000字符之间", true);
                DescriptionTextBox.Focus();
                return;
            }

            // 验证联系方式
            var contact = ContactTextBox.Text.Trim();
            var (contactValid, contactError) = ValidateContact(contact);
            if (!contactValid)
            {
                ShowStatus(contactError, true);
                ContactTextBox.Focus();
                return;
            }

            // 检查提交频率限制
            var rateLimitWait = CheckSubmitRateLimit();
            if (rateLimitWait.HasValue)
            {
                // Under a minute shows whole seconds, truncated. Otherwise minutes are rounded up,
                // e.g. 90 seconds shows as 2 minutes.
                var waitText = rateLimitWait.Value.TotalSeconds < 60
                    ? $"{(int)rateLimitWait.Value.TotalSeconds}秒"
                    : $"{(int)Math.Ceiling(rateLimitWait.Value.TotalMinutes)}分钟";

                ShowStatus($"提交过于频繁，请{waitText}后再试", true);
                return;
            }

            // Expects the combo box to hold ComboBoxItem entries with one selected. The displayed
            // text is mapped to the API value, and any text other than the two listed maps to
            // "other".
            var typeItem = (ComboBoxItem)TypeComboBox.SelectedItem;
            var typeName = typeItem.Content.ToString() ?? "其他";

            // 转换为API需要的类型值
            string type = typeName switch
            {
                "问题反馈" => "bug",
                "功能建议" => "suggestion",
                _ => "other"
            };

            // Contact is stored as null rather than empty. Id and SubmitTime are filled in later
            // by SaveFeedbackToLocal.
            var feedback = new FeedbackModel
            {
                Type = type,
                Title = title,
                Description = description,
                Contact = string.IsNullOrWhiteSpace(contact) ? null : contact,
                AppVersion = GetAppVersion(),
                AppName = "GarriTra"
            };

            // 显示加载动画
            LoadingOverlay.Visibility = Visibility.Visible;
            StartLoadingAnimation();
            // Disabling the window blocks a second click and other input while the save is
            // awaited. The finally block restores it on every path.
            IsEnabled = false;

            try
            {
                var result = await SubmitFeedbackAsync(feedback);
                if (result.Success)
                {
                    // 记录本次提交（用于频率限制）
                    RecordSubmission();

                    ShowStatus("反馈提交成功，感谢您的宝贵意见！", false);

                    // 延迟关闭窗口
                    await System.Threading.Tasks.Task.Delay(1500);
                    // The 1.5 second delay keeps the success message visible. Setting DialogResult
                    // then tells the opener that the feedback was saved.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowStatus(result.Message, true);
                }
            }
            catch (Exception ex)
            {
                // Save errors arrive as a failed result from SubmitFeedbackAsync, so this catch
                // covers exceptions raised within the handler itself.
                ShowStatus($"提交失败：{ex.Message}", true);
            }
            finally
            {
                // 隐藏加载动画
                StopLoadingAnimation();
                LoadingOverlay.Visibility = Visibility.Collapsed;
                IsEnabled = true;
            }
        }

        /// <summary>
        /// 提交反馈到服务器（异步）
        /// </summary>
        private async System.Threading.Tasks.Task<FeedbackResult> SubmitFeedbackAsync(FeedbackModel feedback)
        {
            // Runs the file work on a thread-pool thread so the UI stays responsive and the
            // spinner keeps turning. Each outcome is returned as a FeedbackResult rather than
            // thrown.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                // 当前仅保存到本地
                try
                {
                    // A failed save throws and is reported below, so the window stays open.
                    SaveFeedbackToLocal(feedback);
                    return new FeedbackResult { Success = true, Message = "反馈已保存，感谢您的宝贵意见！" };
                }
                catch (Exception ex)
                {
                    return new FeedbackResult { Success = false, Message = $"保存失败：{ex.Message}" };
                }
            });
        }

        /// <summary>
        /// 保存反馈到本地缓存
        /// </summary>
        private void SaveFeedbackToLocal(FeedbackModel feedback)
        {
            try
            {
                // 确保目录存在
                var directory = Path.GetDirectoryName(_feedbackCachePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // 读取现有缓存
                var feedbackList = new List<FeedbackModel>();
                // Reads the whole list, appends, and rewrites the file. Malformed JSON makes
                // Deserialize throw, so the new report is not saved and the error goes back to the
                // caller.
                if (File.Exists(_feedbackCachePath))
                {
                    var existingJson = File.ReadAllText(_feedbackCachePath);
                    feedbackList = JsonSerializer.Deserialize<List<FeedbackModel>>(existingJson) ?? new List<FeedbackModel>();
                }

                // 添加新反馈
                feedback.SubmitTime = DateTime.Now;
                // Id and SubmitTime are set on the caller's object itself, just before the list is
                // written.
                feedback.Id = Guid.NewGuid().ToString();
                feedbackList.Add(feedback);

                // 保存到文件
                var json = JsonSerializer.Serialize(feedbackList, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_feedbackCachePath, json);
            }
            catch
            {
                // 保存失败交给调用方报告，反馈不会被静默丢弃
                throw;
            }
        }

        /// <summary>
        /// 显示状态信息
        /// </summary>
        private void ShowStatus(string message, bool isError)
        {
            // FindResource throws if ErrorBrush or SuccessBrush is not found in the window's or
            // the application's resources.
            StatusText.Text = message;
            StatusText.Foreground = isError
                ? (System.Windows.Media.Brush)FindResource("ErrorBrush")
                : (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }

        /// <summary>
        /// 获取应用程序版本
        /// </summary>
        private string GetAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.1.0";
            }
            catch
            {
                return "1.1.0";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the opener that nothing was submitted.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove lets the custom title bar move the window. It throws
                    // InvalidOperationException when the left button is no longer pressed, and
                    // that exception is ignored.
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    /// <summary>
    /// 反馈模型
    /// </summary>
    public class FeedbackModel
    {
        /// <summary>反馈ID</summary>
        public string Id { get; set; }

        /// <summary>反馈类型: bug, suggestion, other</summary>
        public string Type { get; set; } = "other";

        /// <summary>反馈标题</summary>
        public string Title { get; set; } = "";

        /// <summary>反馈描述</summary>
        public string Description { get; set; } = "";

        /// <summary>联系方式（可选）</summary>
        public string Contact { get; set; }

        /// <summary>应用版本</summary>
        public string AppVersion { get; set; }

        /// <summary>应用名称</summary>
        public string AppName { get; set; }

        /// <summary>提交时间</summary>
        public DateTime? SubmitTime { get; set; }
    }

    /// <summary>
    /// 反馈结果
    /// </summary>
    public class FeedbackResult
    {
        /// <summary>是否成功</summary>
        public bool Success { get; set; }

        /// <summary>返回消息</summary>
        public string Message { get; set; } = "";
    }
}
