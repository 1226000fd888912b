/*
 * Hosts the school data view (package export and import, and the teaching structure workbook) and
 * binds the view model passed to its constructor as the data context for the XAML bindings.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Settings;

namespace ZalsaRen.Windows.Views.Settings;

public partial class SchoolDataView : UserControl {
    /// <summary>For a host that hands the view model down as its own data context.</summary>
    public SchoolDataView() {
        InitializeComponent();
    }

    public SchoolDataView(SchoolDataViewModel vm) : this() {
        DataContext = vm;
    }
}
