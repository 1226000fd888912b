/*
 * Turns a part of a whole into a whole-number percentage: 1 of 8 is 12.5, which rounds away from
 * zero to 13.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Finance;

internal static class Money
{
    /// <summary>The part as a whole-number percentage of the whole; zero when the whole is not positive.</summary>
    public static decimal Percent(decimal part, decimal whole)
        => whole <= 0 ? 0 : Math.Round(part * 100 / whole, 0, MidpointRounding.AwayFromZero);
}
