/*
 * Hosts the quick enrolment wizard. It initialises the view model once the window has loaded and
 * closes when the view model asks.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Quick Enrol Students wizard window.</summary>
public partial class QuickEnrolWizardWindow : Window
{
    /// <summary>Initialises the window with its <see cref="QuickEnrolWizardViewModel"/>.</summary>
    /// <param name="vm">View model.</param>
    public QuickEnrolWizardWindow(QuickEnrolWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += delegate(object _, bool written)
        {
            // The bool sent with CloseRequested becomes the dialog result, so the caller sees true
            // only when the wizard reports written.
            DialogResult = written;
            Close();
        };

        Loaded += async delegate { await vm.InitializeAsync(); };
    }
}
