/*
 * Drives the class details page. The constructor checks its dependencies and fills the report menu
 * from the report service. It builds the fees, services and exams tab view models for the same
 * class id, then starts LoadAsync without awaiting it to fill the header. LoadAsync reads the
 * class row and its student statistics for the current school and academic year and copies them
 * into bindable properties. It reruns whenever the fees tab raises TotalFeesChanged, so the header
 * total follows fee edits. Report previews go through PreviewReportAsync, which IsReportBusy
 * guards so only one runs at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>View model for the Class Details page.</summary>
public class ClassDetailsViewModel : ViewModelBase
{
    private readonly IClassRepository _classRepo;
    private readonly IClassBatchReportService _reports;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private long _totalFees;
    private int _totalStudents;
    private int _totalBoys;
    private int _totalGirls;
    private string _className = string.Empty;

    public long ClassId { get; }

    public string ClassName
    {
        get => _className;
        set => SetField(ref _className, value);
    }

    public long TotalFees
    {
        get => _totalFees;
        set => SetField(ref _totalFees, value);
    }

    public int TotalStudents
    {
        get => _totalStudents;
        set => SetField(ref _totalStudents, value);
    }

    public int TotalBoys
    {
        get => _totalBoys;
        set => SetField(ref _totalBoys, value);
    }

    public int TotalGirls
    {
        get => _totalGirls;
        set => SetField(ref _totalGirls, value);
    }

    public ICommand OpenHelpCommand { get; }

    public string ClassCode
    {
        get => _classCode;
        set => SetField(ref _classCode, value);
    }

    private ClassReportMenuItem? _selectedReport;

    public ObservableRangeCollection<ClassReportMenuItem> AvailableReports { get; } = new();

    private string _classCode = string.Empty;
    /// <summary>
    /// Requerying after the change lets PreviewReportCommand re-evaluate its CanExecute, which
    /// needs a non-null selection.
    /// </summary>
    public ClassReportMenuItem? SelectedReport
    {
        get => _selectedReport;
        set
        {
            SetField(ref _selectedReport, value);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool _isReportBusy;
    /// <summary>
    /// This flag also feeds PreviewReportCommand's CanExecute, so the preview button is disabled
    /// while a preview runs and re-enabled once the finally block clears it.
    /// </summary>
    public bool IsReportBusy
    {
        get => _isReportBusy;
        private set
        {
            SetField(ref _isReportBusy, value);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand PreviewReportCommand { get; }

    private async Task PreviewReportAsync()
    {
        // The early return covers direct calls made while a preview is running or when nothing is
        // selected, because the command guard only protects the bound button.
        if (IsReportBusy || SelectedReport is null) return;
        IsReportBusy = true;
        try
        {
            // The target uses the header values as they stand, so ClassCode and ClassName are
            // still empty strings if LoadAsync has not finished or has failed.
            await _reports.PreviewAsync(
                SelectedReport.Code,
                [new ClassReportTarget(ClassId, ClassCode, ClassName)]);
        }
        catch (Exception ex)
        {
            // A failed preview is shown as a warning with the exception text instead of escaping
            // the command, and the finally then releases the busy flag.
            MessageBox.Show(ex.Message,
                _localization.Translate("Common_Report", "Report"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsReportBusy = false; }
    }

    /// <summary>Selects the first tab the user is permitted to see.</summary>
    public int SelectedTabIndex
    {
        // With fees visible the fees tab (0) is chosen, otherwise services (1), and when neither
        // is permitted the exams tab (2), which has no permission check here.
        get
        {
            if (CanSeeFees)     return 0;
            if (CanSeeServices) return 1;
            return 2; // Exams
        }
    }

    /// <summary>
    /// Both flags are recomputed from the user session on every read through FinanceVisibility, not
    /// cached.
    /// </summary>
    public bool CanSeeFees
        => Infrastructure.FinanceVisibility.CanSeeFees(_session);
    public bool CanSeeServices
        => Infrastructure.FinanceVisibility.CanSeeServices(_session);

    private readonly ZalsaRen.Windows.Services.IUserSessionService _session;

    /// <summary>Fees tab ViewModel.</summary>
    public ClassDetailsFeesViewModel FeesViewModel { get; }

    /// <summary>Services tab ViewModel.</summary>
    public ClassDetailsServicesViewModel ServicesViewModel { get; }

    /// <summary>Exams tab ViewModel.</summary>
    public ClassDetailsExamsViewModel ExamsViewModel { get; }

    /// <summary>
    /// Creates the view model for the given class, builds the tab view models
    /// and starts loading the class header.
    /// </summary>
    public ClassDetailsViewModel(
        IClassRepository classRepo,
        IClassBatchReportService reports,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IFeeRepository feeRepo,
        ISchoolFeeRepository schoolFeeRepo,
        IAccountRepository accountRepo,
        IServiceRepository serviceRepo,
        IServiceRegistrationRepository serviceRegRepo,
        IExaminationRepository examRepo,
        IExamRegistrationRepository examRegRepo,
        ISessionRepository sessionRepo,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker,
        IUserSessionService session,
        long classId)
    {
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        ClassId = classId;

        // Each report becomes a menu item with its localized title. The first is preselected so
        // the preview command is enabled at once; an empty report list leaves it disabled.
        AvailableReports.ReplaceAll(_reports.AvailableReports
            .Select(r => new ClassReportMenuItem(r.Code, _localization.Translate(r.TitleKey, r.TitleDefault))));
        SelectedReport = AvailableReports.FirstOrDefault();
        PreviewReportCommand = new AsyncRelayCommand(_ => PreviewReportAsync(),
            _ => !IsReportBusy && SelectedReport is not null);

        FeesViewModel = new ClassDetailsFeesViewModel(feeRepo, schoolFeeRepo, accountRepo,
            schoolContext, idGenerator, syncTracker, classId, session);
        // Fee edits on the tab reload the whole header so TotalFees matches. The task is
        // discarded, so LoadAsync's own catch is what keeps a failure from surfacing.
        FeesViewModel.TotalFeesChanged += (_, _) => _ = LoadAsync();

        ServicesViewModel = new ClassDetailsServicesViewModel(
            serviceRepo, serviceRegRepo, schoolContext, idGenerator, syncTracker, classId, session);
        ExamsViewModel = new ClassDetailsExamsViewModel(
            examRepo, examRegRepo, sessionRepo, schoolContext, idGenerator, syncTracker, classId, session);

        // The constructor returns before the header is filled; each property raises its change
        // notification as its value arrives.
        _ = LoadAsync();

        OpenHelpCommand = new ZalsaRen.Windows.Infrastructure.RelayCommand(_ =>
        {
            // The help service is resolved from the application container when clicked, and the
            // command does nothing if none is registered.
            var help = App.Services.GetService(typeof(ZalsaRen.Windows.Services.IHelpService))
                       as ZalsaRen.Windows.Services.IHelpService;
            help?.OpenTo("forms.class-details");
        });
    }

    /// <summary>Loads the class header (name, code, student counts and total fees).</summary>
    public async Task LoadAsync()
    {
        await UiPause.LetTheWindowPaintAsync();  // let the page draw before the query runs
        try
        {
            // School and year are read on every call, so a reload after a context change queries
            // the new ones.
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId   = _schoolContext.CurrentAcademicYearId;

            var cls = await _classRepo.GetClassByIdAsync(schoolId, ClassId);
            var stats = await _classRepo.GetClassStudentStatsAsync(schoolId, ClassId, yearId);

            // A missing class leaves name and code unchanged, but the counts and fee total are
            // still applied from the statistics.
            if (cls != null)
            {
                ClassName = cls.ClassName;
                // A null code becomes an empty string so bindings and the report target never see
                // null.
                ClassCode = cls.ClassCode ?? string.Empty;
            }
            TotalStudents = stats.TotalStudents;
            TotalBoys     = stats.Boys;
            TotalGirls    = stats.Girls;
            TotalFees     = stats.TotalFees;
        }
        catch (Exception)
        {
            // Swallow — header summary continues to default values.
        }
    }
}
