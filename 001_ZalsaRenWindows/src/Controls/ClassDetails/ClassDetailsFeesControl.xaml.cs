/*
 * Builds the fees tab's view model once the control is loaded. It reads the class id from the
 * hosting window's ClassDetailsViewModel, takes the fee, school-fee, account, school-context,
 * id-generator, sync-tracker and session services from App.Services, and sets the result as
 * DataContext. It waits for Loaded because Window.GetWindow only finds the host once the control
 * sits in a window's tree.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Controls;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Controls.ClassDetails;

/// <summary>
/// Fees tab content for ClassDetailsWindow; builds its view model for the
/// class the hosting window shows.
/// </summary>
public partial class ClassDetailsFeesControl : UserControl
{
    public ClassDetailsFeesControl()
    {
        InitializeComponent();
        // Every Loaded event builds a fresh view model and replaces the previous DataContext.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var window = Window.GetWindow(this);
            // With no host window, or a host whose DataContext is another type, this returns and
            // leaves DataContext as it is.
            if (window?.DataContext is not ClassDetailsViewModel classDetailsVm) return;

            var classId    = classDetailsVm.ClassId;
            // GetRequiredService throws when a registration is missing. The catch below swallows
            // that, and the tab is left without its view model.
            var repository = App.Services.GetRequiredService(typeof(IFeeRepository))       as IFeeRepository;
            var schoolFeeRepo = App.Services.GetRequiredService(typeof(ISchoolFeeRepository)) as ISchoolFeeRepository;
            var accountRepo = App.Services.GetRequiredService(typeof(IAccountRepository))   as IAccountRepository;
            var schoolCtx  = App.Services.GetRequiredService(typeof(ISchoolContext))      as ISchoolContext;
            var idGen      = App.Services.GetRequiredService(typeof(IIdGenerator))        as IIdGenerator;
            var syncTracker = App.Services.GetRequiredService(typeof(ISyncTracker))       as ISyncTracker;
            var sessions   = App.Services.GetRequiredService(typeof(IUserSessionService)) as IUserSessionService;

            DataContext = new ClassDetailsFeesViewModel(
                repository, schoolFeeRepo, accountRepo,
                schoolCtx, idGen, syncTracker, classId, sessions);
        }
        catch
        {
            // Leave unset for safety
        }
    }
}
