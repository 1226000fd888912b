/*
 * View model behind the home dashboard page. Each time the page is shown it starts the school-wide
 * counts, the student statistics, the per-class chart data, the user list and the notice feed at
 * the same time. Results arrive off the UI path, so every write to a bound property or to Notices
 * goes through the dispatcher captured at construction. The gender donut is built from the student
 * totals, and the enrolment chart from the per-class data. The shortcut commands switch the shell
 * to a module and are enabled only when the session holds a permission in that module.
 */
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace ZalsaRen.Windows.ViewModels.Pages
{
    /// <summary>
    /// Implements INavigable so the navigation service can drive loading: nothing is fetched in the
    /// constructor, only in OnNavigatedToAsync.
    /// </summary>
    public class HomePageViewModel : ViewModelBase, INavigable
    {
        // Repositories for reference data (counts, stats, charts)
        private readonly IClassRepository _classRepo;
        private readonly IOptionRepository _optionRepo;
        private readonly IDepartmentRepository _departmentRepo;
        private readonly IStudentRepository _studentRepo;
        private readonly ISubjectRepository _subjectRepo;
        private readonly IUserRepository _userRepo;
        private readonly IPostRepository _postRepo;
        private readonly ILocalizationService _localization;
        private readonly ISchoolContext _schoolContext;
        private readonly INavigationService _navigationService;
        private readonly IUserSessionService _session;
        private readonly MainWindowViewModel _shell;
        /// <summary>
        /// Dispatcher of the thread that built this instance; after background awaits, LoadAsync
        /// and LoadNoticesAsync push their results through it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        // ---------------------------
        // School info
        // ---------------------------
        public string SchoolName => _schoolContext.IsInitialized
            ? _schoolContext.CurrentSchoolName
            : string.Empty;

        /// <summary>
        /// Both values are read from the school context on every get and are empty until the
        /// context is initialized; nothing in this class raises a change notification for them.
        /// </summary>
        public string SchoolAddress => _schoolContext.IsInitialized
            ? _schoolContext.CurrentSchoolAddress
            : string.Empty;

        // ---------------------------
        // Stat cards data
        // ---------------------------
        private int _totalStudents;
        /// <summary>
        /// All stat properties have private setters and are written only inside LoadAsync's
        /// dispatcher block, so the page shows the previous values until a load completes.
        /// </summary>
        public int TotalStudents { get => _totalStudents; private set => SetField(ref _totalStudents, value); }

        private int _totalBoys;
        public int TotalBoys { get => _totalBoys; private set => SetField(ref _totalBoys, value); }

        private int _totalGirls;
        public int TotalGirls { get => _totalGirls; private set => SetField(ref _totalGirls, value); }

        private double _boysRatio;
        /// <summary>
        /// Boys and girls ratios are fractions from 0 to 1 of TotalStudents; with 120 boys and 80
        /// girls they are 0.6 and 0.4, and both are 0 when there are no students.
        /// </summary>
        public double BoysRatio { get => _boysRatio; private set => SetField(ref _boysRatio, value); }

        private double _girlsRatio;
        public double GirlsRatio { get => _girlsRatio; private set => SetField(ref _girlsRatio, value); }

        private int _classesCount;
        public int ClassesCount { get => _classesCount; private set => SetField(ref _classesCount, value); }

        private int _optionsCount;
        public int OptionsCount { get => _optionsCount; private set => SetField(ref _optionsCount, value); }

        private int _departmentsCount;
        public int DepartmentsCount { get => _departmentsCount; private set => SetField(ref _departmentsCount, value); }

        private int _subjectsCount;
        public int SubjectsCount { get => _subjectsCount; private set => SetField(ref _subjectsCount, value); }

        private int _totalUsers;
        public int TotalUsers { get => _totalUsers; private set => SetField(ref _totalUsers, value); }

        private int _maleUsers;
        public int MaleUsers { get => _maleUsers; private set => SetField(ref _maleUsers, value); }

        private int _femaleUsers;
        public int FemaleUsers { get => _femaleUsers; private set => SetField(ref _femaleUsers, value); }

        private double _maleRatio;
        /// <summary>
        /// Fraction of all users whose gender is exactly "Male" (any case). Users with another or
        /// empty gender still count in TotalUsers, so with 10 users, 6 male and 3 female, MaleRatio
        /// is 0.6 and the female share is 0.3, not 0.4.
        /// </summary>
        public double MaleRatio { get => _maleRatio; private set => SetField(ref _maleRatio, value); }

        // ---------------------------
        // Chart
        // ---------------------------
        private ISeries[] _chartSeries = Array.Empty<ISeries>();
        /// <summary>
        /// Chart arrays start empty rather than null, and BuildChart resets them to empty, so
        /// bindings never receive null.
        /// </summary>
        public ISeries[] ChartSeries { get => _chartSeries; private set => SetField(ref _chartSeries, value); }

        private Axis[] _chartXAxes = Array.Empty<Axis>();
        public Axis[] ChartXAxes { get => _chartXAxes; private set => SetField(ref _chartXAxes, value); }

        private Axis[] _chartYAxes = Array.Empty<Axis>();
        public Axis[] ChartYAxes { get => _chartYAxes; private set => SetField(ref _chartYAxes, value); }

        private ISeries[] _genderDonutSeries = Array.Empty<ISeries>();
        public ISeries[] GenderDonutSeries { get => _genderDonutSeries; private set => SetField(ref _genderDonutSeries, value); }

        // ---------------------------
        // Student enrollment tiles (new vs continuing)
        // ---------------------------
        private int _newStudents;
        public int NewStudents { get => _newStudents; private set => SetField(ref _newStudents, value); }

        private int _oldStudents;
        public int OldStudents { get => _oldStudents; private set => SetField(ref _oldStudents, value); }

        private double _newStudentsRatio;
        /// <summary>
        /// Computed from the new and continuing counts, not from TotalStudents; 30 new and 90
        /// continuing give 0.25.
        /// </summary>
        public double NewStudentsRatio { get => _newStudentsRatio; private set => SetField(ref _newStudentsRatio, value); }

        // ---------------------------
        // Notices
        // ---------------------------
        public ObservableCollection<NoticeCardViewModel> Notices { get; } = new();

        /// <summary>Total notices fetched (the page may narrow this down).</summary>
        public const int NoticeLimit = 6;

        // ---------------------------
        // Commands
        // ---------------------------
        public ICommand NewStudentCommand { get; }
        /// <summary>
        /// These shortcut commands evaluate CanAccess at query time; LoadAsync and the notice
        /// loading flag call CommandManager.InvalidateRequerySuggested so WPF asks again after
        /// permissions or state may have changed.
        /// </summary>
        public ICommand CollectFeesCommand { get; }
        public ICommand MarkEntryCommand { get; }
        public ICommand ReportsCommand { get; }

        /// <summary>
        /// Disabled while IsNoticesLoading is true, so this command cannot start a second fetch
        /// while one is running; OnNavigatedToAsync calls LoadNoticesAsync directly without this
        /// check.
        /// </summary>
        public ICommand RefreshNoticesCommand { get; }
        /// <summary>
        /// Has no can-execute predicate; the command parameter must be a NoticeCardViewModel, and
        /// any other value makes OpenNotice return without doing anything.
        /// </summary>
        public ICommand OpenNoticeCommand { get; }
        public ICommand OpenPostsCommand { get; }

        // ---------------------------
        // Notices loading state
        // ---------------------------
        private bool _isNoticesLoading;
        /// <summary>True while the notices fetch is in progress.</summary>
        public bool IsNoticesLoading
        {
            get => _isNoticesLoading;
            private set
            {
                // HasNoNotices depends on this flag, so it is raised here too, and the requery
                // lets RefreshNoticesCommand pick up its new enabled state.
                SetField(ref _isNoticesLoading, value);
                OnPropertyChanged(nameof(HasNoNotices));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>True when the feed has finished loading and there are no notices to show.</summary>
        public bool HasNoNotices => Notices.Count == 0 && !_isNoticesLoading;

        // ---------------------------
        // Constructor
        // ---------------------------
        public HomePageViewModel(
            IClassRepository classRepo,
            IOptionRepository optionRepo,
            IDepartmentRepository departmentRepo,
            IStudentRepository studentRepo,
            ISubjectRepository subjectRepo,
            IUserRepository userRepo,
            IPostRepository postRepo,
            ILocalizationService localization,
            ISchoolContext schoolContext,
            INavigationService navigationService,
            IUserSessionService session,
            MainWindowViewModel shell)
        {
            // Every dependency is checked once here, so the rest of the class uses the fields
            // without null checks.
            _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _optionRepo = optionRepo ?? throw new ArgumentNullException(nameof(optionRepo));
            _departmentRepo = departmentRepo ?? throw new ArgumentNullException(nameof(departmentRepo));
            _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
            _subjectRepo = subjectRepo ?? throw new ArgumentNullException(nameof(subjectRepo));
            _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
            _postRepo = postRepo ?? throw new ArgumentNullException(nameof(postRepo));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _shell = shell ?? throw new ArgumentNullException(nameof(shell));
            // CurrentDispatcher belongs to the calling thread, so the view model must be created
            // on the UI thread for the later Invoke calls to reach the bound controls.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // New Student → open Registration wizard
            NewStudentCommand = new RelayCommand(_ => _shell.SelectModuleByPageName("Registration"),
                _ => CanAccess("Registration"));

            // Collect Fees → open Finance module
            CollectFeesCommand = new RelayCommand(_ => _shell.SelectModuleByPageName("Finance"),
                _ => CanAccess("Finance"));

            // Mark Entry → open Academics module (gradesheet / tabulation)
            MarkEntryCommand = new RelayCommand(_ => _shell.SelectModuleByPageName("Academics"),
                _ => CanAccess("Academics"));

            // Reports → open the Academic Report module (result & reports)
            ReportsCommand = new RelayCommand(_ => _shell.SelectModuleByPageName("AcademicReport"),
                _ => CanAccess("AcademicReport"));

            // Refresh notices
            RefreshNoticesCommand = new AsyncRelayCommand(
                _ => LoadNoticesAsync(),
                _ => !IsNoticesLoading);

            // Open a single notice in the reader window
            OpenNoticeCommand = new RelayCommand(param => OpenNotice(param as NoticeCardViewModel), null);

            // Jump to "Manage Posts" (Management module) to publish a new notice
            OpenPostsCommand = new RelayCommand(_ => _shell.SelectModuleByPageName("Management"),
                _ => CanAccess("Management"));

            // Re-translate notice badges / labels when the UI language changes
            _localization.LanguageChanged += (_, _) =>
            {
                // Only cards already in the list are retranslated; cards added by a later load are
                // built with the localization service and the language current at that time.
                foreach (var notice in Notices)
                    notice.Retranslate();
            };
        }

        // ---------------------------
        // Notice ordering
        // ---------------------------
        /// <summary>
        /// Orders posts for the notice feed: important ones first, then by
        /// publish time, newest first (falling back to creation time), then by id.
        /// </summary>
        internal static IEnumerable<Post> InNoticeOrder(IEnumerable<Post> posts) =>
            posts.OrderByDescending(p => p.IsImportant)
                 .ThenByDescending(p => p.PublishedAtUtc ?? p.CreatedAtUtc ?? DateTime.MinValue)
                 .ThenByDescending(p => p.Id);

        // ---------------------------
        // Notices
        // ---------------------------
        private async Task LoadNoticesAsync()
        {
            // Returning here leaves the loading flag and the current notice list untouched.
            if (!_schoolContext.IsInitialized)
                return;

            // Set before the try block so the finally block always clears it, whether the fetch
            // succeeds or throws.
            IsNoticesLoading = true;

            try
            {
                // Read before Task.Run so the background call uses the school current when loading
                // began.
                var schoolId = _schoolContext.CurrentSchoolId;

                // Pull the latest few — the page narrows this further to suit its layout.
                var posts = await Task.Run(() => _postRepo.GetSchoolPostsAsync(schoolId, NoticeLimit));

                // The list is cleared and refilled in one dispatcher call, sorted locally by
                // InNoticeOrder rather than by the repository's order. An important post published
                // yesterday comes before an ordinary one published today, and a post with neither
                // date sorts last within its importance group.
                _dispatcher.Invoke(() =>
                {
                    Notices.Clear();
                    foreach (var post in InNoticeOrder(posts))
                        Notices.Add(new NoticeCardViewModel(post, _localization));
                });
            }
            catch (Exception)
            {
                // Notices are supplementary — failure should not break the page
            }
            finally
            {
                // Runs on success, after a swallowed failure, and after an empty result. A failure
                // leaves the old list in place unless it happened after Clear, in which case the
                // list may be empty or partly filled.
                IsNoticesLoading = false;
                OnPropertyChanged(nameof(HasNoNotices));
            }
        }

        /// <summary>
        /// Static, because it needs only the card. ShowDialog makes the reader modal to the main
        /// window, so the command returns only after the reader is closed; Owner is null when no
        /// application is running.
        /// </summary>
        private static void OpenNotice(NoticeCardViewModel? notice)
        {
            if (notice is null)
                return;

            var window = new PostReaderWindow(notice)
            {
                Owner = Application.Current?.MainWindow
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Any single permission in the module enables its shortcut. The module names passed here
        /// are the same strings handed to SelectModuleByPageName.
        /// </summary>
        private bool CanAccess(string moduleName) =>
            _session.HasAnyPermissionInModule(moduleName);

        /// <summary>
        /// Whether the current user may see school-wide figures (students / staff counts, gender stats).
        /// </summary>
        public bool CanSeeSchoolFigures => _session.HasPermission("VIEW_SCHOOL_STATISTICS");

        // ---------------------------
        // INavigable
        // ---------------------------
        public async Task OnNavigatedToAsync(object? parameter)
        {
            // Re-load everything fresh each time the page is displayed
            await Task.WhenAll(LoadAsync(), LoadNoticesAsync());
        }

        /// <summary>
        /// Nothing is released on leaving; the figures stay as they are until the next
        /// OnNavigatedToAsync reloads them.
        /// </summary>
        public Task OnNavigatedFromAsync() => Task.CompletedTask;


        // ---------------------------
        // Data load
        // ---------------------------
        private async Task LoadAsync()
        {
            // Without an initialized school context the previous figures and charts are kept
            // unchanged.
            if (!_schoolContext.IsInitialized) return;

            var schoolId = _schoolContext.CurrentSchoolId;
            // The academic year applies only to the student statistics and the per-class chart;
            // class, option, department, subject and user counts cover the whole school.
            var yearId = _schoolContext.CurrentAcademicYearId;

            // All seven queries start before any await so they run concurrently. If any one
            // faults, WhenAll throws, no property is updated, and the exception surfaces through
            // OnNavigatedToAsync, unlike the notice load, which swallows errors.
            var classesTask = _classRepo.GetAllClassesWithOptionsAsync(schoolId);
            var optionsTask = _optionRepo.GetOptionsAsync(schoolId);
            var deptsTask = _departmentRepo.GetDepartmentsAsync(schoolId);
            var statsTask = _studentRepo.GetStudentSummaryStatsAsync(schoolId, yearId);
            var chartTask = _studentRepo.GetStudentGenderCountsPerClassAsync(schoolId, yearId);
            var subjectsTask = _subjectRepo.GetSubjectsAsync(schoolId);
            var usersTask = _userRepo.GetUsersForSchoolAsync(schoolId);
            await Task.WhenAll(classesTask, optionsTask, deptsTask, statsTask, chartTask, subjectsTask, usersTask);

            // Result does not block here because WhenAll has already completed every task; a null
            // result from a repository becomes an empty list and therefore a count of 0.
            var classes = classesTask.Result?.ToList() ?? [];
            var options = optionsTask.Result?.ToList() ?? [];
            var depts = deptsTask.Result?.ToList() ?? [];
            var stats = statsTask.Result;
            var chartData = chartTask.Result?.ToList() ?? [];
            var subjects = subjectsTask.Result?.ToList() ?? [];
            var users = usersTask.Result?.ToList() ?? [];

            // All bound values are written in one dispatcher call, so the page never shows counts
            // from this load mixed with charts from an earlier one.
            _dispatcher.Invoke(() =>
            {
                ClassesCount = classes.Count;
                OptionsCount = options.Count;
                DepartmentsCount = depts.Count;
                SubjectsCount = subjects.Count;

                // TotalStudents is the sum of boys and girls from the stats. These three must be
                // set before BuildGenderDonut below, which reads the properties rather than stats.
                TotalStudents = stats.Boys + stats.Girls;
                TotalBoys = stats.Boys;
                TotalGirls = stats.Girls;
                // Guarded against division by zero; 120 boys and 80 girls give TotalStudents 200
                // and BoysRatio 0.6.
                BoysRatio = TotalStudents > 0 ? (double)stats.Boys / TotalStudents : 0;
                GirlsRatio = TotalStudents > 0 ? (double)stats.Girls / TotalStudents : 0;

                NewStudents = stats.NewStudents;
                OldStudents = stats.OldStudents;
                var enrolled = stats.NewStudents + stats.OldStudents;
                // The new-versus-continuing total is computed separately, so it can differ from
                // TotalStudents if the stats count differently.
                NewStudentsRatio = enrolled > 0 ? (double)stats.NewStudents / enrolled : 0;

                // Rebuild pie series using fresh stats + localized labels
                BuildGenderDonut();

                // Exact, case-insensitive comparison; values such as "M" or an empty gender match
                // neither count.
                var males = users.Count(u =>
                    string.Equals(u.Gender, "Male", StringComparison.OrdinalIgnoreCase));
                var females = users.Count(u =>
                    string.Equals(u.Gender, "Female", StringComparison.OrdinalIgnoreCase));
                TotalUsers = users.Count;
                MaleUsers = males;
                FemaleUsers = females;
                MaleRatio = TotalUsers > 0 ? (double)males / TotalUsers : 0;

                // The chart is rebuilt on every load and uses the language resources current at
                // that moment.
                BuildChart(chartData);
                // Lets WPF re-evaluate the permission-based can-execute of the shortcut commands
                // once the page has data.
                CommandManager.InvalidateRequerySuggested();
            });
        }

        // ---------------------------
        // Chart builder
        // ---------------------------
        private void BuildChart(List<ClassGenderCountDto> data)
        {
            // Empty or null data clears the series and both axes, so no chart from an earlier load
            // or school remains visible.
            if (data == null || data.Count == 0)
            {
                ChartSeries = Array.Empty<ISeries>();
                ChartXAxes = Array.Empty<Axis>();
                ChartYAxes = Array.Empty<Axis>();
                return;
            }

            // The same colours appear as literals in BuildGenderDonut; change both places together
            // to keep the line chart and the donut consistent.
            var boysColor = SKColor.Parse("#2196F3");
            var girlsColor = SKColor.Parse("#E91E63");

            // The three series and the X labels are all projected from the same data list, so
            // index i in each refers to the same class, and the repository's order sets the
            // left-to-right order of classes.
            ChartSeries =
            [
                // Total (columns)
                new ColumnSeries<int>
                {
                    // L looks the key up in the application's resources and uses the English
                    // fallback when there is no application, the key is missing, or the resource
                    // is not a string.
                    Name = L("Home_Legend_Total", "Total"),
                    Values = data.Select(d => d.Total).ToArray(),
                    Fill = new SolidColorPaint(SKColor.Parse("#1565C0")),
                    Stroke = null,
                    MaxBarWidth = 38,
                    Rx = 10,
                    Ry = 10,
                    EasingFunction = LiveChartsCore.EasingFunctions.BounceOut
                },

                // Boys (line)
                new LineSeries<int>
                {
                    Name = L("Home_Legend_Boys", "Boys"),
                    Values = data.Select(d => d.Boys).ToArray(),
                    Stroke = new SolidColorPaint(boysColor) { StrokeThickness = 3 },
                    Fill = null,
                    GeometrySize = 9,
                    GeometryStroke = new SolidColorPaint(boysColor) { StrokeThickness = 3 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.6
                },

                // Girls (line)
                new LineSeries<int>
                {
                    Name = L("Home_Legend_Girls", "Girls"),
                    Values = data.Select(d => d.Girls).ToArray(),
                    Stroke = new SolidColorPaint(girlsColor) { StrokeThickness = 3 },
                    Fill = null,
                    GeometrySize = 9,
                    GeometryStroke = new SolidColorPaint(girlsColor) { StrokeThickness = 3 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.6
                }
            ];

            ChartXAxes =
            [
                new Axis
                {
                    // Class codes label the columns in the same order as the values above.
                    Labels = data.Select(d => d.ClassCode).ToArray(),
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    TextSize = 11,
                }
            ];

            ChartYAxes =
            [
                new Axis
                {
                    // MinLimit 0 keeps the Y axis anchored at zero so column heights stay
                    // proportional to the counts.
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    TextSize = 11,
                    MinLimit = 0
                }
            ];
        }

        // ---------------------------
        // Gender donut chart builder
        // ---------------------------
        private void BuildGenderDonut()
        {
            // With no students the donut is cleared rather than drawn with two zero-sized slices.
            if (TotalStudents == 0)
            {
                GenderDonutSeries = Array.Empty<ISeries>();
                return;
            }

            GenderDonutSeries =
            [
                new PieSeries<int>
                {
                    // Each slice holds a single value, so the ring shows boys against girls;
                    // InnerRadius cuts out the centre to form the donut.
                    Name = L("Home_Legend_Boys", "Boys"),
                    Values = [TotalBoys],
                    Fill = new SolidColorPaint(SKColor.Parse("#2196F3")),
                    InnerRadius = 35
                },
                new PieSeries<int>
                {
                    Name = L("Home_Legend_Girls", "Girls"),
                    Values = [TotalGirls],
                    Fill = new SolidColorPaint(SKColor.Parse("#E91E63")),
                    InnerRadius = 35
                }
            ];
        }

        // ---------------------------
        // Localization helper
        // ---------------------------
        private static string L(string key, string fallback) =>
            System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
    }
}
