/*
 * Hosts the user management view model and closes when it asks. It also reports typed user names
 * to the model, so the model can stop deriving the name automatically.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class ManageUsersWindow : Window
{
    private readonly ManageUsersViewModel _vm;

    public ManageUsersWindow(ManageUsersViewModel vm, IReportOverlayService? reportOverlay = null)
    {
        InitializeComponent();
        // A null view model throws here, before it becomes the data context or gets a close
        // handler.
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;

        _vm.CloseRequested += (_, _) => Close();
    }

    private void NewUserNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignore synthesised / programmatic clears (e.g. after a save) —
        // only a keystroke while the field has focus counts as the
        // writer overriding the auto-derived user name.
        if (!NewUserNameBox.IsKeyboardFocusWithin) return;
        _vm.MarkUserNameEdited();
    }
}
