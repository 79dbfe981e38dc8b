/*
 * Shrinks text to the largest font size at which it fits the space the layout offers, and shows it
 * through one inner TextBlock that is both measured and displayed. Each layout pass copies the
 * text and font settings onto that block, then binary-searches font sizes between MinimumFontSize
 * and MaximumFontSize. It measures the block at each candidate size through Fits. The chosen size
 * is published as FittedFontSize, and whether it fits is published as FitsAvailableSpace. A
 * relative linear-gradient foreground is rebuilt in absolute coordinates after each measure,
 * arrange or foreground change, so the gradient spans the measured text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EvdeVia.View.Controls;

/// <summary>
/// Keeps the largest font size at which the measured TextBlock fits in the available size.
/// </summary>
public sealed partial class AutoFitTextBlock : Decorator
{
    /// <summary>
    /// Every property registered with AffectsMeasure makes WPF re-run MeasureOverride, and so the
    /// font-size search, whenever its value changes.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty TextWrappingProperty =
        DependencyProperty.Register(nameof(TextWrapping), typeof(TextWrapping), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(TextWrapping.Wrap, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty LineStackingStrategyProperty =
        DependencyProperty.Register(nameof(LineStackingStrategy), typeof(LineStackingStrategy), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(LineStackingStrategy.BlockLineHeight, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner(typeof(AutoFitTextBlock), new FrameworkPropertyMetadata(
            SystemFonts.MessageFontFamily, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(AutoFitTextBlock), new FrameworkPropertyMetadata(
            SystemFonts.MessageFontSize, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner(typeof(AutoFitTextBlock), new FrameworkPropertyMetadata(
            FontWeights.Normal, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontStyleProperty =
        TextElement.FontStyleProperty.AddOwner(typeof(AutoFitTextBlock), new FrameworkPropertyMetadata(
            FontStyles.Normal, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontStretchProperty =
        TextElement.FontStretchProperty.AddOwner(typeof(AutoFitTextBlock), new FrameworkPropertyMetadata(
            FontStretches.Normal, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Foreground affects only rendering, so changing it does not trigger a new search; the
    /// callback rebuilds the gradient brush instead.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(AutoFitTextBlock), new FrameworkPropertyMetadata(
            Brushes.Black,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits,
            OnForegroundChanged));

    /// <summary>
    /// IsPositiveFinite rejects zero, negative, NaN and infinite values, so setting one of these
    /// makes SetValue throw rather than store it.
    /// </summary>
    public static readonly DependencyProperty MaximumFontSizeProperty =
        DependencyProperty.Register(nameof(MaximumFontSize), typeof(double), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(96d, FrameworkPropertyMetadataOptions.AffectsMeasure), IsPositiveFinite);

    public static readonly DependencyProperty MinimumFontSizeProperty =
        DependencyProperty.Register(nameof(MinimumFontSize), typeof(double), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(8d, FrameworkPropertyMetadataOptions.AffectsMeasure), IsPositiveFinite);

    public static readonly DependencyProperty LineHeightRatioProperty =
        DependencyProperty.Register(nameof(LineHeightRatio), typeof(double), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(1.0d, FrameworkPropertyMetadataOptions.AffectsMeasure), IsPositiveFinite);

    /// <summary>
    /// Read-only property: only code holding this key can write FittedFontSize, which
    /// MeasureOverride does on every pass.
    /// </summary>
    public static readonly DependencyPropertyKey FittedFontSizePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FittedFontSize), typeof(double), typeof(AutoFitTextBlock),
            new FrameworkPropertyMetadata(96d));

    public static readonly DependencyProperty FittedFontSizeProperty = FittedFontSizePropertyKey.DependencyProperty;

    /// <summary>
    /// Holds the single TextBlock child whose font size Fits changes during the search; after
    /// measuring, it keeps the chosen size.
    /// </summary>
    private readonly TextBlock _measurementBlock;

    public AutoFitTextBlock()
    {
        _measurementBlock = new TextBlock();
        Focusable = false;
        TextOptions.SetTextRenderingMode(_measurementBlock, TextRenderingMode.Grayscale);
        TextOptions.SetTextHintingMode(_measurementBlock, TextHintingMode.Fixed);
        // Making the measurement block the Child lets base.MeasureOverride and ArrangeOverride lay
        // it out at the font size the search left on it.
        Child = _measurementBlock;
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public TextWrapping TextWrapping { get => (TextWrapping)GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }
    public LineStackingStrategy LineStackingStrategy { get => (LineStackingStrategy)GetValue(LineStackingStrategyProperty); set => SetValue(LineStackingStrategyProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public FontStyle FontStyle { get => (FontStyle)GetValue(FontStyleProperty); set => SetValue(FontStyleProperty, value); }
    public FontStretch FontStretch { get => (FontStretch)GetValue(FontStretchProperty); set => SetValue(FontStretchProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double MaximumFontSize { get => (double)GetValue(MaximumFontSizeProperty); set => SetValue(MaximumFontSizeProperty, value); }
    public double MinimumFontSize { get => (double)GetValue(MinimumFontSizeProperty); set => SetValue(MinimumFontSizeProperty, value); }
    public double LineHeightRatio { get => (double)GetValue(LineHeightRatioProperty); set => SetValue(LineHeightRatioProperty, value); }
    public double FittedFontSize => (double)GetValue(FittedFontSizeProperty);
    public double LineHeight => _measurementBlock.LineHeight;
    public TextTrimming TextTrimming => TextTrimming.None;
    public bool FitsAvailableSpace { get; private set; }
    public Size MeasuredTextSize { get; private set; }

    /// <summary>
    /// Copies the text and font settings onto the inner block, then picks the font size before the
    /// base measure runs on the child.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _measurementBlock.Text = Text;
        _measurementBlock.FontFamily = FontFamily;
        _measurementBlock.FontWeight = FontWeight;
        _measurementBlock.FontStyle = FontStyle;
        _measurementBlock.FontStretch = FontStretch;
        _measurementBlock.Foreground = Foreground;
        _measurementBlock.Language = Language;
        _measurementBlock.FlowDirection = FlowDirection;
        _measurementBlock.TextWrapping = TextWrapping;
        _measurementBlock.TextTrimming = TextTrimming.None;
        _measurementBlock.LineStackingStrategy = LineStackingStrategy;

        double width = availableSize.Width;
        // MaxHeight caps the height budget even when the parent offers more, so the text shrinks
        // to fit within MaxHeight.
        double height = Math.Min(availableSize.Height, MaxHeight);
        // The search needs a finite, positive box; with an unbounded or empty dimension it falls
        // through to the maximum size.
        if (double.IsFinite(width) && width > 0 && double.IsFinite(height) && height > 0)
        {
            double maximum = MaximumFontSize;
            // Clamping the minimum to the maximum keeps the search range from being inverted when
            // MinimumFontSize is set above MaximumFontSize.
            double minimum = Math.Min(MinimumFontSize, maximum);
            double selected = maximum;
            if (!Fits(maximum, width, height))
            {
                double low = minimum, high = maximum;
                // Fourteen halvings narrow the range to 1/16384 of its width; with the defaults 8
                // to 96 the last interval is about 0.0054 wide. The low end always holds a size
                // that fitted, or the starting minimum when nothing larger fitted.
                for (int i = 0; i < 14; i++)
                {
                    double middle = (low + high) / 2;
                    if (Fits(middle, width, height)) low = middle; else high = middle;
                }
                // Rounds down to two decimals, for example 23.4567 becomes 23.45. Rounding down
                // never raises the size above a value that fitted.
                selected = Math.Floor(low * 100) / 100;
            }
            // This call also leaves the inner block set to the selected size and line height,
            // which the base measure below relies on. It reports false when even the minimum size
            // overflows.
            FitsAvailableSpace = Fits(selected, width, height);
            SetValue(FittedFontSizePropertyKey, selected);
        }
        else
        {
            _measurementBlock.FontSize = MaximumFontSize;
            _measurementBlock.LineHeight = MaximumFontSize * LineHeightRatio;
            SetValue(FittedFontSizePropertyKey, MaximumFontSize);
        }

        Size childSize = base.MeasureOverride(availableSize);
        MeasuredTextSize = _measurementBlock.DesiredSize;
        // Without a usable box, fit is judged from the base measure instead: an infinite dimension
        // always counts as fitting, and the other dimension is compared with the same 0.01
        // tolerance.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            FitsAvailableSpace = (double.IsPositiveInfinity(width) || MeasuredTextSize.Width <= width + 0.01) &&
                                 (double.IsPositiveInfinity(height) || MeasuredTextSize.Height <= height + 0.01);
        }
        // Re-maps the gradient to the size just measured; arrange does it again with the final
        // render size.
        UpdateNativeForeground(MeasuredTextSize);
        return childSize;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Size result = base.ArrangeOverride(arrangeSize);
        UpdateNativeForeground(_measurementBlock.RenderSize);
        return result;
    }

    /// <summary>
    /// Converts a linear gradient that uses RelativeToBoundingBox mapping and has no active
    /// transform into absolute points scaled by the given size. For example, start (0, 0.5) and end
    /// (1, 0.5) over 200×40 become (0, 20) and (200, 20). Any other brush, or a size that is zero,
    /// negative or infinite, is passed through unchanged.
    /// </summary>
    private void UpdateNativeForeground(Size size)
    {
        Brush source = Foreground;
        if (source is LinearGradientBrush gradient
            && gradient.MappingMode == BrushMappingMode.RelativeToBoundingBox
            && gradient.Transform?.Value.IsIdentity != false
            && gradient.RelativeTransform?.Value.IsIdentity != false
            && double.IsFinite(size.Width)
            && size.Width > 0
            && double.IsFinite(size.Height)
            && size.Height > 0)
        {
            // The copy is changed, not the caller's brush, and it is frozen after the points are
            // set.
            LinearGradientBrush absolute = gradient.CloneCurrentValue();
            absolute.MappingMode = BrushMappingMode.Absolute;
            absolute.StartPoint = new Point(gradient.StartPoint.X * size.Width, gradient.StartPoint.Y * size.Height);
            absolute.EndPoint = new Point(gradient.EndPoint.X * size.Width, gradient.EndPoint.Y * size.Height);
            absolute.Freeze();
            source = absolute;
        }

        _measurementBlock.Foreground = source;
    }

    /// <summary>
    /// Measures with unbounded height so DesiredSize gives the text's natural height at this size
    /// and wrap width. The 0.01 tolerance absorbs rounding in layout sizes.
    /// </summary>
    private bool Fits(double fontSize, double width, double height)
    {
        _measurementBlock.FontSize = fontSize;
        // Line height scales with the candidate size, so LineHeightRatio 1.2 at size 20 gives 24.
        _measurementBlock.LineHeight = fontSize * LineHeightRatio;
        _measurementBlock.Measure(new Size(width, double.PositiveInfinity));
        return _measurementBlock.DesiredSize.Width <= width + 0.01 && _measurementBlock.DesiredSize.Height <= height + 0.01;
    }

    private static bool IsPositiveFinite(object value) => value is double d && double.IsFinite(d) && d > 0;

    private static void OnForegroundChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        // The null check skips the rebuild while the inner block is not yet assigned.
        if (source is AutoFitTextBlock block && block._measurementBlock != null)
            block.UpdateNativeForeground(block._measurementBlock.RenderSize);
    }
}
