/*
 * A modal dialog whose amount box accepts only decimal digits, both typed and pasted, so no sign
 * or decimal point can be entered. Closing sets DialogResult to the save flag that the view model
 * passes with RequestClose.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Modal dialog for recording a one-off income entry.
/// </summary>
public partial class OtherIncomeWindow : Window
{
    public OtherIncomeWindow(RecordOtherIncomeViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // The view model signals close with the save result.
        vm.RequestClose += (_, saved) => DialogResult = saved;
    }

    // ------------------------------------------------------------------
    // Amount field: digits only, no negatives
    // ------------------------------------------------------------------

    private void AmountBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The whole composed text is checked. Any non-digit character, such as "-", "." or a
        // space, is swallowed.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void AmountBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            string? text = e.DataObject.GetData(typeof(string)) as string;
            // Empty text passes All, so an empty paste goes through. Anything else must be digits
            // only.
            if (text != null && text.All(char.IsDigit))
                return; // allow paste of all-digit strings
        }
        // Pastes that carry no string, or a string with any non-digit, are cancelled entirely.
        e.CancelCommand();
    }
}
