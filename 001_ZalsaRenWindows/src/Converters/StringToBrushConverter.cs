/*
 * Turns a colour string ("#2E7D32", "#1A4CAF50", "Transparent") into a frozen SolidColorBrush; a
 * null or blank string gives a transparent brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalsaRen.Windows.Converters;

public sealed class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        ToBrush(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    internal static Brush ToBrush(string? colour)
    {
        if (string.IsNullOrWhiteSpace(colour)) return Brushes.Transparent;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
        brush.Freeze();
        return brush;
    }
}
