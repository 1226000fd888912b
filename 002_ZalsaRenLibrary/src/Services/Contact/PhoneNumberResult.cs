/*
 * Carries one normalization outcome: the single problem, the country settled on, and an E164 that
 * Normalize sets only on success.
 */
namespace ZalsaRen.Library.Services.Contact;

/// <summary>A normalization outcome: exactly one problem, plus the canonical
/// number when there is one.</summary>
public sealed record PhoneNumberResult(
    PhoneNumberProblem Problem, PhoneCountry Country, string? E164 = null)
{
    public bool IsValid => Problem == PhoneNumberProblem.None;
}
