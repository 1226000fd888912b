/*
 * Turns a bool into one of two brushes given as colour strings ("#F44336", "Transparent"): the first
 * for true, the second for false. Used by the mark-entry grid's cell templates.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalsaRen.Windows.Converters;

public sealed class BoolToColorBrushConverter : IValueConverter
{
    private readonly Brush _whenTrue;
    private readonly Brush _whenFalse;

    public BoolToColorBrushConverter(string whenTrue, string whenFalse)
    {
        _whenTrue = StringToBrushConverter.ToBrush(whenTrue);
        _whenFalse = StringToBrushConverter.ToBrush(whenFalse);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? _whenTrue : _whenFalse;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
