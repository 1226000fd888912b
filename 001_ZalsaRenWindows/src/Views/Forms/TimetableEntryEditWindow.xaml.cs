/*
 * Binds the timetable entry editor; its parameterless CloseRequested event always closes the
 * dialog with DialogResult true.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TimetableEntryEditWindow : Window
{
    public TimetableEntryEditWindow(TimetableEntryEditViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += () => { DialogResult = true; Close(); };
    }
}
