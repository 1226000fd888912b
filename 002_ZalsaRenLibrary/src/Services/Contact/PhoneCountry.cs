/*
 * Describes one calling-code entry for phone input: its ISO code, dial code, English and French
 * names and the accepted range of national digits, with EffectiveMaxDigits supplying an upper
 * bound when none is given.
 */
namespace ZalsaRen.Library.Services.Contact;

/// <summary>
/// A country-calling-code entry for phone-number input.
///
/// MinDigits/MaxDigits are the range of *nationally significant* digits -- what
/// you dial after the "+<DialCode> " prefix, with the national trunk prefix
/// (the leading "0" many countries use domestically) not counted. The frontend
/// uses this to decide when a typed number is *complete*, so it can correct a
/// value that was typed before the country was known or after it changed.
/// </summary>
public sealed record PhoneCountry(
    string Iso,
    string DialCode,
    string NameEn,
    string NameFr,
    int    MinDigits           = PhoneCountry.DefaultMinDigits,
    int    MaxDigits           = 0,
    bool   KeepsLeadingZero    = false)
{
    /// <summary>
    /// MaxDigits defaults to 0, meaning unset; EffectiveMaxDigits then subtracts the full DialCode
    /// length from 15, so a two-character dial code allows 13 digits.
    /// </summary>
    public const int DefaultMinDigits = 6;

    /// <summary>
    /// E.164's hard ceiling -- the total subscriber number, including the
    /// country dial code, must not exceed this.
    /// </summary>
    public const int MaxTotalDigits = 15;

    /// <summary>
    /// The maximum number of nationally significant digits this entry allows:
    /// <see cref="MaxDigits"/> when set, otherwise derived from E.164's 15-digit
    /// cap minus the dial-code length.
    /// </summary>
    public int EffectiveMaxDigits => MaxDigits > 0 ? MaxDigits : MaxTotalDigits - DialCode.Length;

    public string Name(bool french) => french ? NameFr : NameEn;
}
