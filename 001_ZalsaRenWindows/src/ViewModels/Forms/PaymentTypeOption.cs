/*
 * Pickers list these pairs, and ToString returns Display so controls without a template show the
 * text.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// A payment-type entry as it appears in the editor's pickers. Code is
/// the stored value; Display is the text shown.
/// </summary>
public sealed record PaymentTypeOption(string Code, string Display)
{
    public override string ToString() => Display;
}
