/*
 * Hosts the management view and binds the view model passed to its constructor as the data context
 * for its bindings.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages;

namespace ZalsaRen.Windows.Views.Pages;

public partial class ManagementPage : UserControl {
    public ManagementPage(ManagementPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }
}
