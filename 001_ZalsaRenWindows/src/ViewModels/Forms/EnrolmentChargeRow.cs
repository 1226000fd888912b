/*
 * Holds one fee as data only: name, amount and compulsory flag are set once in the constructor and
 * exposed read-only, with no change notices.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One row the cashier can choose from on the Accounts tab's charges table.
/// </summary>
public sealed class EnrolmentChargeRow
{
    public EnrolmentChargeRow(string feeName, long amount, bool isCompulsory)
    {
        FeeName = feeName;
        Amount = amount;
        IsCompulsory = isCompulsory;
    }

    public string FeeName { get; }
    public long Amount { get; }

    public bool IsCompulsory { get; }
}
