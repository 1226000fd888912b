/*
 * Holds the three canonical PaymentType spellings, tells payments to staff apart from fees, and
 * maps typed input to a canonical spelling.
 */
namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// The canonical spellings of the <c>PaymentType</c> column.
/// </summary>
/// <remarks>
/// <c>Other</c> is what a school fee carries; <c>Salary</c> and
/// <c>Advance</c> are money paid to staff.
/// </remarks>
public static class PaymentTypes
{
    /// <summary>A school fee.</summary>
    public const string Other = "Other";

    /// <summary>Wages paid for a month.</summary>
    public const string Salary = "Salary";

    /// <summary>Wages paid early.</summary>
    public const string Advance = "Advance";

    /// <summary>
    /// <paramref name="paymentType"/> names money paid <i>to</i> a staff member
    /// rather than received <i>from</i> a student. Only the canonical spellings
    /// count.
    /// </summary>
    public static bool IsStaff(string paymentType) =>
        paymentType == Salary || paymentType == Advance;

    /// <summary>
    /// The canonical spelling of a payment type as a user may have typed it —
    /// in any case — or null when it names neither a fee nor wages.
    /// </summary>
    public static string? Canonical(string? paymentType)
    {
        // Matching ignores case but not surrounding space: 'salary' gives Salary, ' Salary' gives
        // null, and null input matches nothing.
        if (string.Equals(paymentType, Other, StringComparison.OrdinalIgnoreCase))
            return Other;

        if (string.Equals(paymentType, Salary, StringComparison.OrdinalIgnoreCase))
            return Salary;

        if (string.Equals(paymentType, Advance, StringComparison.OrdinalIgnoreCase))
            return Advance;

        // Callers should pass typed values through here before IsStaff, which compares exactly and
        // would reject 'salary'.
        return null;
    }
}
