/*
 * Hosts the service-payment dialog for a CollectServiceViewModel. The view model closes the window
 * through CloseRequested, and the amount boxes accept only text made of digits.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class CollectServiceWindow : Window
{
    public CollectServiceWindow(CollectServiceViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += (_, _) =>
        {
            Close();
        };
    }

    // Amount fields accept digits only.
    private void AmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // A typed chunk containing any non-digit is dropped by setting Handled.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void AmountTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string))!;
            // A paste is refused whole if any character is not a digit. Pastes that are not text
            // are refused below.
            if (!text.All(char.IsDigit)) { e.CancelCommand(); }
        }
        else
        {
            e.CancelCommand();
        }
    }
}
