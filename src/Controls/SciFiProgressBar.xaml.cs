/*
 * Sizes a Border named PART_Indicator to the fraction Value/Maximum of the content Grid's actual
 * width. A change to either dependency property, applying the template and a render-size change
 * all call the same width update, so the bar follows both data and layout changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarriTra.Controls;

public partial class SciFiProgressBar : UserControl
{
    /// <summary>
    /// Both properties use OnValueChanged, so a change to either one recomputes the width.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(SciFiProgressBar),
            new PropertyMetadata(0.0, OnValueChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(SciFiProgressBar),
            new PropertyMetadata(100.0, OnValueChanged));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public SciFiProgressBar()
    {
        InitializeComponent();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SciFiProgressBar progressBar)
        {
            progressBar.UpdateIndicatorWidth();
        }
    }

    private void UpdateIndicatorWidth()
    {
        // A zero or negative Maximum leaves the indicator at its current width and avoids a
        // division by zero.
        if (Maximum <= 0) return;

        if (FindName("PART_Indicator") is Border indicator)
        {
            var percent = Value / Maximum;
            // The fraction is clamped to 0..1. For example, Value 150 with Maximum 100 gives 1.5,
            // which is drawn as full width.
            percent = System.Math.Max(0, System.Math.Min(1, percent));
            
            if (Content is Grid grid)
            {
                // ActualWidth is 0 before the first layout. OnRenderSizeChanged runs this again
                // once the control has a size.
                indicator.Width = grid.ActualWidth * percent;
            }
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateIndicatorWidth();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateIndicatorWidth();
    }
}
