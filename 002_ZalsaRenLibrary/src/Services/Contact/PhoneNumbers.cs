/*
 * Turns free-text phone input into one "+dialcode national" string, and reads stored values back
 * through that same path. Normalize strips separators, settles the country from the dial code or
 * the given iso, drops a trunk zero and checks lengths. Split, Display and WhatsAppLink re-run
 * Normalize with CM as the starting country and build their output from its result.
 */
using System.Text;

namespace ZalsaRen.Library.Services.Contact;

/// <summary>
/// Normalize free-text into E.164 for a country. One converge step mapping
/// every plausible human form onto one E.164 string; everything after reads
/// that string.
/// </summary>
public static class PhoneNumbers
{
    /// <summary>Normalize <paramref name="input"/> against
    /// <paramref name="countryIso"/> — E.164 only, never trunk form.</summary>
    public static PhoneNumberResult Normalize(string? countryIso, string? input)
    {
        // A null or unknown iso becomes Cameroon, so every result, even a failed one, carries a
        // country.
        var country = PhoneCountries.Find(countryIso);
        if (string.IsNullOrWhiteSpace(input))
            return new(PhoneNumberProblem.Required, country);
        var trimmed = input.Trim();

        // Decided on the trimmed text before separators are removed, so "+ 237…" counts as
        // international but "(00) 237…" does not.
        bool international = trimmed.StartsWith('+') || trimmed.StartsWith("00");
        var sb = new StringBuilder(trimmed.Length);
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (char.IsAsciiDigit(ch)) { sb.Append(ch); continue; }
            // Only a leading '+' is skipped; a '+' anywhere else falls through to Invalid.
            if (ch == '+' && i == 0) continue;
            if (ch is ' ' or '(' or ')' or '-' or '.' or '/' or '\u00A0') continue;
            // A letter or other grapheme is Invalid, never WrongLength.
            return new(PhoneNumberProblem.Invalid, country);
        }
        string digits = sb.ToString();
        if (digits.Length == 0) return new(PhoneNumberProblem.Invalid, country);

        string national;
        if (international)
        {
            // The first two collected digits are those leading zeros, so "0033…" becomes "33…".
            if (trimmed.StartsWith("00")) digits = digits[2..];

            // The dial code tells us the country: user intent is authoritative,
            // and the stored iso is corrected when they disagree.
            var match = PhoneCountries.MatchDialCode(digits, preferred: country);
            if (match is null) return new(PhoneNumberProblem.Invalid, country);
            country = match;
            national = digits[country.DialCode.Length..];
        }
        else
        {
            // Example with CM, whose declared maximum is nine digits: "237699123456" has 12 digits
            // and starts with 237, so 699123456 remains.
            national = digits;

            // A dial code typed without + or 00: stripped only when the number
            // is too long to be national on its own.
            if (national.Length > country.EffectiveMaxDigits
                && national.StartsWith(country.DialCode, StringComparison.Ordinal))
                national = national[country.DialCode.Length..];
        }

        // A leading 0 is the trunk prefix of dialling a national number locally;
        // kept where the E.164 plan has significant leading zeros (Italy).
        if (!country.KeepsLeadingZero && national.StartsWith('0')) national = national[1..];
        // Catches "+2370", which leaves "0" and then nothing after the trunk zero is dropped, and
        // "000", which leaves "00"; both are Invalid, not WrongLength.
        if (national.Length == 0 || national.All(c => c == '0'))
            return new(PhoneNumberProblem.Invalid, country);
        // Fifteen is the E.164 cap on dial code plus national digits together.
        if (national.Length < country.MinDigits
            || national.Length > country.EffectiveMaxDigits
            || country.DialCode.Length + national.Length > 15)
            return new(PhoneNumberProblem.WrongLength, country);

        // No separators survive, for example +237699123456.
        return new(PhoneNumberProblem.None, country, '+' + country.DialCode + national);
    }

    /// <summary>
    /// Split a stored number into (country, local national digits). The stored
    /// value may be E.164, the 00-form or a bare national form. Empty → the
    /// Cameroonian default with an empty number; unparseable → the Cameroonian
    /// default with the stored text trimmed.
    /// </summary>
    public static (PhoneCountry Country, string National) Split(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return (PhoneCountries.Default, string.Empty);
        // Bare national values are read as Cameroonian. A stored +1 number always comes back as
        // the United States and +7 as Russia, because CM never owns a shared code.
        var parsed = Normalize("CM", stored);
        if (parsed is { IsValid: true, E164: { } n })
            return (parsed.Country, n[(1 + parsed.Country.DialCode.Length)..]);

        return (PhoneCountries.Default, stored.Trim());
    }

    /// <summary>
    /// The international display form, <c>+dialcode national</c>, for a stored
    /// number written with a leading <c>+</c>; anything else is returned trimmed.
    /// </summary>
    public static string Display(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return string.Empty;
        // Example: "+237699123456" displays as "+237 699123456".
        var (country, national) = Split(stored);
        return stored.StartsWith('+') && national.Length > 0
            ? "+" + country.DialCode + " " + national
            : stored.Trim();
    }

    /// <summary>The <c>wa.me</c> deep link for a stored E.164 number, with an
    /// optional URL-escaped message. Null for any stored value we don't hold as
    /// E.164 — the caller omits the WhatsApp action.</summary>
    public static string? WhatsAppLink(string? e164, string? message = null)
    {
        if (string.IsNullOrWhiteSpace(e164)) return null;
        var parsed = Normalize("CM", e164);              // an E.164 parse is country-independent
        // Normalize also accepts national and 00 forms, so the '+' check limits links to values
        // stored as E.164; leading whitespace is tolerated.
        if (!e164.TrimStart().StartsWith('+') || parsed.E164 is null) return null;

        // The link path takes the digits without '+', for example 237699123456.
        var link = "https://wa.me/" + parsed.E164[1..];
        return string.IsNullOrWhiteSpace(message)
            ? link
            : link + "?text=" + Uri.EscapeDataString(message);
    }
}
