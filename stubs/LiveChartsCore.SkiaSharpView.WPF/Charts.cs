/*
 * Stand-in for the LiveChartsCore.SkiaSharpView.WPF package: CartesianChart and PieChart hold the
 * bound series, axes and legend position and hand them to LiveChartsCore's in-memory SkiaSharp
 * charts, which draw the chart as an image the size of the element; the control shows that image.
 * There is no pointer interaction (tooltips, zooming).
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class ChartBase : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register<IEnumerable<ISeries>>(nameof(Series));
    public static readonly DependencyProperty LegendPositionProperty = Register<LegendPosition>(nameof(LegendPosition), LegendPosition.Hidden);

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => (LegendPosition)GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    /// <summary>
    /// Only assigning a new value to one of these properties triggers a re-render here, so adding
    /// or changing points inside a bound series or its values collection shows nothing new until
    /// something else causes a redraw, unlike the package's charts, which watch those collections
    /// and update themselves.
    /// </summary>
    protected static DependencyProperty Register<T>(string name, object? defaultValue = null) =>
        DependencyProperty.Register(name, typeof(T), typeof(ChartBase),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    protected abstract InMemorySkiaSharpChart CreateChart();

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0 || Series is null) return;

        var chart = CreateChart();
        chart.Width = width;
        chart.Height = height;
        using var image = chart.GetImage();
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var pixels = new byte[info.BytesSize];
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { image.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, 0, 0); }
        finally { handle.Free(); }
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, info.RowBytes);
        drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
    }
}

public class CartesianChart : ChartBase
{
    public static readonly DependencyProperty XAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(XAxes));
    public static readonly DependencyProperty YAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(YAxes));

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    /// <summary>The plot area's inset; null lets the chart measure it.</summary>
    public Margin? DrawMargin { get; set; }

    /// <summary>Held for the callers; a still image has no animation to ease.</summary>
    public Func<float, float>? EasingFunction { get; set; }

    protected override InMemorySkiaSharpChart CreateChart()
    {
        var chart = new SKCartesianChart { Series = Series!, LegendPosition = LegendPosition };
        if (XAxes is not null) chart.XAxes = XAxes;
        if (YAxes is not null) chart.YAxes = YAxes;
        if (DrawMargin is not null) chart.DrawMargin = DrawMargin;
        return chart;
    }
}

public class PieChart : ChartBase
{
    protected override InMemorySkiaSharpChart CreateChart() =>
        new SKPieChart { Series = Series!, LegendPosition = LegendPosition };
}
