/*
 * Animates a TextBlock's text towards a bound number. Setting TargetValue starts a cubic ease-out
 * animation on a private DisplayValue property. It runs for Duration, one second unless set, and
 * starts from whatever DisplayValue holds now. Each animated step fires OnDisplayValueChanged,
 * which writes the number into Text using Format, "N0" unless set, in the current culture. Only
 * TextBlocks react; on any other element the values are stored but nothing happens.
 */
namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// An attached behaviour that eases a <see cref="System.Windows.Controls.TextBlock"/>
/// between the values it is bound to, writing each step in the given format.
/// </summary>
public static class AnimatedNumber
{
    /// <summary>
    /// The default is NaN, so the first real value, even zero, registers as a change and starts an
    /// animation.
    /// </summary>
    public static readonly System.Windows.DependencyProperty TargetValueProperty =
        System.Windows.DependencyProperty.RegisterAttached("TargetValue", typeof(double), typeof(AnimatedNumber), new(double.NaN, OnTargetValueChanged));

    public static readonly System.Windows.DependencyProperty DurationProperty =
        System.Windows.DependencyProperty.RegisterAttached("Duration", typeof(System.Windows.Duration), typeof(AnimatedNumber),
            new(new System.Windows.Duration(System.TimeSpan.FromSeconds(1))));

    /// <summary>
    /// Any .NET numeric format string works, such as "N0" for grouped whole numbers or "P1" for a
    /// percentage.
    /// </summary>
    public static readonly System.Windows.DependencyProperty FormatProperty =
        System.Windows.DependencyProperty.RegisterAttached("Format", typeof(string), typeof(AnimatedNumber), new("N0"));

    /// <summary>
    /// The value on screen at this moment, eased towards the target value.
    /// </summary>
    private static readonly System.Windows.DependencyProperty DisplayValueProperty =
        System.Windows.DependencyProperty.RegisterAttached("DisplayValue", typeof(double), typeof(AnimatedNumber),
            new(0.0, OnDisplayValueChanged));

    public static double GetTargetValue(System.Windows.DependencyObject o) => (double)o.GetValue(TargetValueProperty);
    public static void SetTargetValue(System.Windows.DependencyObject o, double v) => o.SetValue(TargetValueProperty, v);

    public static System.Windows.Duration GetDuration(System.Windows.DependencyObject o) => (System.Windows.Duration)o.GetValue(DurationProperty);
    public static void SetDuration(System.Windows.DependencyObject o, System.Windows.Duration v) => o.SetValue(DurationProperty, v);

    public static string GetFormat(System.Windows.DependencyObject o) => (string)o.GetValue(FormatProperty);
    public static void SetFormat(System.Windows.DependencyObject o, string v) => o.SetValue(FormatProperty, v);

    private static void OnTargetValueChanged(
        System.Windows.DependencyObject d,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Other element types are ignored, because only a TextBlock has the Text written below.
        if (d is not System.Windows.Controls.TextBlock textBlock)
        {
            return;
        }

        // An unknown value leaves nothing to ease towards yet.
        if (e.NewValue is not double value || double.IsNaN(value))
        {
            // A non-double or NaN value leaves the display as it is.
            return;
        }

        // Counts up from wherever the number currently is, rather than
        // from zero, so a change in selection animates from what is on
        // screen.
        var current = (double)textBlock.GetValue(DisplayValueProperty);

        // DisplayValue starts at 0.0, so the first animation counts up from zero.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = current,
            To = value,
            Duration = GetDuration(textBlock),
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };

        // BeginAnimation replaces any animation still running on DisplayValue. Because From was
        // read as the current animated value, a quick second change continues from mid-flight
        // rather than jumping.
        textBlock.BeginAnimation(DisplayValueProperty, animation);
    }

    private static void OnDisplayValueChanged(
        System.Windows.DependencyObject d,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.TextBlock textBlock)
        {
            return;
        }

        // Runs on every animation frame, so with "N0" a move from 0 to 1234 shows grouped whole
        // numbers all the way, ending at "1,234" under an English culture.
        var number = (double)e.NewValue;
        var format = GetFormat(textBlock);

        textBlock.Text = number.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
    }
}
