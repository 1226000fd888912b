/*
 * Reduces any language code to "fr" or "en" and builds one frozen culture from it, based on fr-FR
 * or en-GB with a non-breaking space between thousands. Every method formats through that culture:
 * general values by their runtime type, money as rounded whole francs with a suffix, and money
 * spelled out through NumberToWords.
 */
using System.Globalization;
using ZalsaRen.Library.Services.Reports;

namespace ZalsaRen.Windows.Reporting.Core.Formatting;

/// <summary>
/// The one place a report turns a value into text. A report hands over the raw value it has and gets back
/// what is printed, so every figure on every form is spelled the way the report's language spells it.
/// </summary>
/// <remarks>
/// Every format string is handed down to <see cref="System.IFormattable"/> unchanged, so the pattern
/// language is the .NET one.
/// </remarks>
public sealed class ReportFormatter
{
    /// <summary>The currency suffix printed after an amount.</summary>
    public const string DefaultCurrencySuffix = "FCFA";

    public ReportFormatter(string? language)
    {
        // Anything IsFrench rejects, null included, falls back to English.
        Language = NumberToWords.IsFrench(language) ? "fr" : "en";
        Culture = CreateCulture(Language);
    }

    public string Language { get; }

    public CultureInfo Culture { get; }

    /// <summary>
    /// Renders one value with a format string. <c>null</c> prints as nothing and a <c>bool</c> as Yes/Oui,
    /// so a grid of flags in a report reads the way the rest of the app reads them.
    /// </summary>
    public string Format(object? value, string? pattern = null)
    {
        switch (value)
        {
            case null:
                return string.Empty;
            case string text:
                return text;
            case bool flag:
                return flag ? (Language == "fr" ? "Oui" : "Yes") : (Language == "fr" ? "Non" : "No");
            case DateTime date:
                // With no pattern a date is always day/month/year whatever the language, and the
                // culture only matters once a pattern asks for month or day names.
                return date.ToString(string.IsNullOrEmpty(pattern) ? "dd/MM/yyyy" : pattern, Culture);
            case DateOnly date:
                return date.ToString(string.IsNullOrEmpty(pattern) ? "dd/MM/yyyy" : pattern, Culture);
            // Strings and dates are matched first, so this catches numbers and any other
            // formattable type. For example decimal 1234.5 with "N2" in French gives "1 234,50"
            // with a non-breaking space.
            case IFormattable number:
                // An empty pattern becomes null, so the type's general format is used.
                return number.ToString(string.IsNullOrEmpty(pattern) ? null : pattern, Culture);
            default:
                return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// A money amount with grouped thousands and no decimals, since an amount is always whole francs,
    /// for example "150 000 FCFA".
    /// </summary>
    public string Money(decimal amount, string currencySuffix = DefaultCurrencySuffix)
    {
        // Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3, where the default
        // banker's rounding would give 2. N0 then groups 150000 as "150 000".
        string numeric = Math.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("N0", Culture);

        // The non-breaking space keeps the figure and its currency on one line. An empty suffix
        // prints the figure alone.
        return string.IsNullOrEmpty(currencySuffix) ? numeric : numeric + "\u00A0" + currencySuffix;
    }

    /// <summary>
    /// The amount spelled out the way a cheque or a receipt writes it, in the formatter's language.
    /// </summary>
    public string AmountInWords(decimal amount)
        => NumberToWords.Amount((long)Math.Round(amount, 0, MidpointRounding.AwayFromZero), Language);

    private static CultureInfo CreateCulture(string language)
    {
        // The cached culture from GetCultureInfo is read-only, so it must be cloned before its
        // number format can be changed.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo(language == "fr" ? "fr-FR" : "en-GB").Clone();

        // a non-breaking space groups the thousands in both languages; the decimal separator is what
        // tells "1 234 567,50" and "1 234 567.50" apart
        var number = culture.NumberFormat;

        number.NumberGroupSeparator = "\u00A0";
        number.CurrencyGroupSeparator = "\u00A0";
        number.NumberDecimalSeparator = language == "fr" ? "," : ".";
        // The currency separator is kept equal to the number separator, so "C" and "N" patterns
        // agree.
        number.CurrencyDecimalSeparator = number.NumberDecimalSeparator;

        // Frozen, so nothing holding Culture can alter the separators for other reports.
        return CultureInfo.ReadOnly(culture);
    }
}
