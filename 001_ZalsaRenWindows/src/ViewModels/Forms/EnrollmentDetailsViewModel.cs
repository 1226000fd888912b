/*
 * Runs a class-enrolment wizard: picking a class loads its pupils, registered subjects and
 * assessments in the background, and the user then moves through three tick-list steps before
 * finishing. Finishing either inserts one enrolment row for each ticked pupil, subject and
 * assessment, or, in drop mode, previews, confirms and removes the matching enrolments, remembers
 * the removal batch for undo, and offers exemptions where marks block a removal. A second panel
 * lists every enrolled pupil for the current year, filtered by search text or class, and each row
 * lazily loads its courses grouped by exam and session so single courses can be dropped.
 * Repository work runs off the UI thread, and every change to the bound collections is marshalled
 * back through the dispatcher captured at construction. Busy, loading and enrolling flags,
 * together with the current step, decide which panel is visible and which commands can run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// EnrollmentDetailsViewModel — multi-step wizard: Students → Subjects → Exams → Done.
/// Also shows already-enrolled students, filterable by class.
/// </summary>
public class EnrollmentDetailsViewModel : ViewModelBase
{
    /// <summary>
    /// Raised with empty arguments after an enrolment, a wizard drop, an undo or a per-course drop,
    /// so that whoever owns this view model can reload data that depends on enrolments.
    /// </summary>
    public event EventHandler? DataRefreshRequested;
    private readonly IClassRepository _classRepo;
    private readonly IStudentRepository _studentRepo;
    private readonly ICourseEnrollmentRepository _enrollmentRepo;
    private readonly ISubjectRegistrationRepository _subjectRegRepo;
    private readonly ISubjectTeacherRepository _teacherRepo;
    private readonly IExamRegistrationRepository _examRegRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ICourseEnrolmentDropService? _drops;
    private readonly ISubjectExemptionRepository? _exemptions;
    private readonly IUserSessionService? _session;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Captured from the constructing thread, so this view model must be built on the UI thread for
    /// the InvokeAsync calls below to update bound collections there.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// When it matches an active class after LoadAsync, that class is preselected, which also
    /// starts loading its data.
    /// </summary>
    private readonly long? _initialClassId;

    /// <summary>
    /// Holds every pupil of the selected class. FilteredStudents holds a subset of these same
    /// instances, so a tick survives a search that hides and later shows the row again.
    /// </summary>
    private readonly List<SelectableStudentVm> _allStudents = new();
    /// <summary>
    /// Holds the full enrolled list for the year. FilteredEnrolled is rebuilt from it whenever the
    /// search text or the class filter changes.
    /// </summary>
    private readonly List<EnrolledStudentVm> _allEnrolled = new();

    // ── Classes dropdown ───────────────────────────────────────────────────────
    public ObservableCollection<ClassesWithOptions> Classes { get; } = new();

    private ClassesWithOptions? _selectedClass;
    public ClassesWithOptions? SelectedClass
    {
        get => _selectedClass;
        set
        {
            // The result of SetField is ignored, so choosing the same class again still reloads
            // its data and resets the wizard to the first step.
            SetField(ref _selectedClass, value);
            OnPropertyChanged(nameof(HasSelectedClass));
            // The loading flag is raised here, before the background load starts, so the step
            // panels are hidden at once. LoadClassDataAsync clears it when it finishes or bails
            // out.
            IsLoadingClass = value is not null;
            NotifyStepVisibility();
            // Task.Run keeps the repository calls off the UI thread. The load marshals its own
            // collection updates back through _dispatcher.
            _ = Task.Run(LoadClassDataAsync);
        }
    }

    public bool HasSelectedClass => SelectedClass is not null;

    // ── Wizard step ────────────────────────────────────────────────────────────
    public const int StepStudents = 1;
    /// <summary>
    /// Steps are numbered 1 to 4 so that GoNext and GoBack can move through them with ++ and --.
    /// </summary>
    public const int StepSubjects = 2;
    public const int StepExams = 3;
    public const int StepDone = 4;

    private int _step = StepStudents;
    public int Step
    {
        get => _step;
        private set
        {
            // Every derived step flag is notified here because none of them has its own backing
            // field, and bindings would otherwise keep stale values.
            SetField(ref _step, value);
            OnPropertyChanged(nameof(IsStudentStep));
            OnPropertyChanged(nameof(IsSubjectStep));
            OnPropertyChanged(nameof(IsExamStep));
            OnPropertyChanged(nameof(IsDone));
            OnPropertyChanged(nameof(Step2Reached));
            OnPropertyChanged(nameof(Step3Reached));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(IsLastStep));
            NotifyStepVisibility();
        }
    }

    public bool IsStudentStep => Step == StepStudents;
    public bool IsSubjectStep => Step == StepSubjects;
    public bool IsExamStep    => Step == StepExams;
    public bool IsDone        => Step == StepDone;
    /// <summary>
    /// With four steps, Step2Reached is true on steps 2 and 3 and Step3Reached only on step 3. Both
    /// turn false on the done step, as does CanGoBack, so the wizard cannot step back out of a
    /// finished run.
    /// </summary>
    public bool Step2Reached  => Step >= StepSubjects && !IsDone;
    public bool Step3Reached  => Step >= StepExams    && !IsDone;
    public bool CanGoBack     => Step > StepStudents  && !IsDone;
    public bool IsLastStep    => Step == StepExams;

    // ── View-state booleans (bound from XAML) ──────────────────────────────────
    public bool ShowNoClass        => !HasSelectedClass && !IsEnrolling;
    /// <summary>
    /// These flags keep the panels mutually exclusive: while enrolling only the progress panel
    /// shows; with no class only the empty prompt shows; while a class loads only the spinner
    /// shows; otherwise exactly one step panel shows, or none once the done step is reached.
    /// </summary>
    public bool ShowStudentStep    => HasSelectedClass && !IsEnrolling && !IsLoadingClass && Step == StepStudents;
    public bool ShowSubjectStep    => HasSelectedClass && !IsEnrolling && !IsLoadingClass && Step == StepSubjects;
    public bool ShowExamStep       => HasSelectedClass && !IsEnrolling && !IsLoadingClass && Step == StepExams;
    public bool ShowWizardBar      => HasSelectedClass && !IsEnrolling && !IsLoadingClass && !IsDone;
    public bool ShowProgress       => IsEnrolling;
    public bool ShowClassLoading => IsLoadingClass && !IsEnrolling;

    private bool _isLoadingClass;
    public bool IsLoadingClass
    {
        get => _isLoadingClass;
        private set
        {
            // SetFieldChanged reports whether the value actually changed, so visibility is
            // recomputed only on a real change.
            if (!SetFieldChanged(ref _isLoadingClass, value)) return;
            NotifyStepVisibility();
        }
    }

    // ── Student list (filtered by search) ─────────────────────────────────────
    public ObservableCollection<SelectableStudentVm> FilteredStudents { get; } = new();

    // ── Exam list ──────────────────────────────────────────────────────────────
    public ObservableCollection<SelectableExamVm> RegisteredExams { get; } = new();

    // ── Subject list ───────────────────────────────────────────────────────────
    public ObservableCollection<SubjectWithTeacherVm> RegisteredSubjects { get; } = new();

    // ── Enrolled student list ──────────────────────────────────────────────────
    public ObservableCollection<EnrolledStudentVm> FilteredEnrolled { get; } = new();

    // ── Enrolled search ────────────────────────────────────────────────────────
    private string _studentSearch = string.Empty;
    public string StudentSearch
    {
        get => _studentSearch;
        // Each keystroke rebuilds FilteredStudents. Ticks are kept because the item view models
        // are reused, not recreated.
        set { SetField(ref _studentSearch, value); ApplyStudentFilter(); }
    }

    private string _enrolledSearch = string.Empty;
    public string EnrolledSearch
    {
        get => _enrolledSearch;
        // Changing either the text or the class filter reruns ApplyEnrolledFilter, which applies
        // both criteria together.
        set { SetField(ref _enrolledSearch, value); ApplyEnrolledFilter(); }
    }

    // ── Class filter on the enrolled table ─────────────────────────────────────
    public ObservableCollection<ClassFilterOption> EnrolledClassFilters { get; } = new();

    private ClassFilterOption? _enrolledClassFilter;
    public ClassFilterOption? EnrolledClassFilter
    {
        get => _enrolledClassFilter;
        set { SetField(ref _enrolledClassFilter, value); ApplyEnrolledFilter(); }
    }

    // "Search is expanded" hides the class filter so the search box
    // gets the full row width. Toggled from the header button.
    private bool _isSearchExpanded;
    public bool IsSearchExpanded
    {
        get => _isSearchExpanded;
        // IsClassFilterVisible is computed from this field and has no setter, so it must be
        // notified by hand whenever the field changes.
        private set { SetField(ref _isSearchExpanded, value); OnPropertyChanged(nameof(IsClassFilterVisible)); }
    }
    public bool IsClassFilterVisible => !_isSearchExpanded;

    /// <summary>Toggle the inline search box. When closing, the filter
    /// text is wiped so the table snaps back to the unfiltered view.</summary>
    public void ToggleSearch()
    {
        if (_isSearchExpanded)
        {
            // Setting EnrolledSearch runs ApplyEnrolledFilter, so the table is unfiltered again by
            // the time the box closes.
            EnrolledSearch   = string.Empty;
            IsSearchExpanded = false;
        }
        else
        {
            EnrolledClassFilter = null;     // exclusive — clear class filter while typing
            IsSearchExpanded    = true;
        }
    }

    // ── Loading / status ───────────────────────────────────────────────────────
    private bool _isBusy;
    /// <summary>
    /// IsBusy gates the Finish, Undo and Preview commands, and makes DropCoursesAsync return early.
    /// It also hides the empty-list messages while a load is in progress.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }

    private bool _isEnrolledLoading;
    public bool IsEnrolledLoading
    {
        get => _isEnrolledLoading;
        private set => SetField(ref _isEnrolledLoading, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    private bool   _hasError;
    private string _errorMessage  = string.Empty;
    private string _resultSummary = string.Empty;
    private string _resultDetail  = string.Empty;

    public bool   HasError      { get => _hasError;      private set => SetField(ref _hasError, value); }
    public string ErrorMessage  { get => _errorMessage;  private set => SetField(ref _errorMessage, value); }
    public string ResultSummary { get => _resultSummary; private set => SetField(ref _resultSummary, value); }
    public string ResultDetail  { get => _resultDetail;  private set => SetField(ref _resultDetail, value); }

    // ── Empty-state booleans ──────────────────────────────────────────────────
    public bool StudentsIsEmpty  => FilteredStudents.Count == 0 && !IsBusy;
    /// <summary>
    /// Each empty flag is false while a load is running, so "no items" does not flash before the
    /// data arrives. Nothing notifies these flags when IsBusy changes; they are refreshed only
    /// where OnPropertyChanged is called for them explicitly.
    /// </summary>
    public bool ExamsIsEmpty     => RegisteredExams.Count == 0 && !IsBusy;
    public bool SubjectsIsEmpty  => RegisteredSubjects.Count == 0 && !IsBusy;
    public bool EnrolledIsEmpty  => FilteredEnrolled.Count == 0 && !IsEnrolledLoading;

    // ── Card header counts + selection summary ─────────────────────────────────
    public int SelectedStudentCount => _allStudents.Count(s => s.IsSelected);
    /// <summary>
    /// SelectedStudentCount counts ticks across _allStudents, including pupils hidden by the
    /// search. The subject and exam counts use their full lists, which have no search.
    /// </summary>
    public int SelectedSubjectCount => RegisteredSubjects.Count(s => s.IsSelected);
    public int SelectedExamCount    => RegisteredExams.Count(e => e.IsSelected);

    /// <summary>
    /// The numerator counts every ticked pupil of the class, while the denominator counts only the
    /// visible rows. With 10 pupils all ticked and a search showing 3, the header therefore reads
    /// "(10/3)".
    /// </summary>
    public string StudentsHeaderText =>
        $"{_localization.Translate("EnrollmentDetails_Students_Header", "Students")} ({SelectedStudentCount}/{FilteredStudents.Count})";
    public string SubjectsHeaderText =>
        $"{_localization.Translate("EnrollmentDetails_Subjects_Header", "Subjects")} ({SelectedSubjectCount}/{RegisteredSubjects.Count})";
    public string ExamsHeaderText =>
        $"{_localization.Translate("EnrollmentDetails_Exams_Header", "Assessments")} ({SelectedExamCount}/{RegisteredExams.Count})";
    public string EnrolledHeaderText =>
        $"{_localization.Translate("EnrollmentDetails_Enrolled_Header", "Enrolled students")} ({FilteredEnrolled.Count})";

    public string SelectionSummary
    {
        get
        {
            // The summary is the product of the three counts: 30 pupils × 5 subjects × 2
            // assessments gives 300. If any count is zero the product is 0, and the summary is
            // blank.
            var added = SelectedStudentCount * SelectedSubjectCount * SelectedExamCount;
            if (added == 0) return string.Empty;
            // Placeholders are replaced with string.Replace rather than string.Format, so a
            // translated text containing other braces passes through unchanged.
            return _localization.Translate("EnrollmentDetails_Selection_Summary",
                "{0} students × {1} subjects × {2} assessments = {3} enrolments")
                .Replace("{0}", SelectedStudentCount.ToString())
                .Replace("{1}", SelectedSubjectCount.ToString())
                .Replace("{2}", SelectedExamCount.ToString())
                .Replace("{3}", added.ToString());
        }
    }

    /// <summary>
    /// Each "all selected" flag is false for an empty list. It looks only at visible students, so
    /// the select-all toggle acts on the current search results.
    /// </summary>
    public bool AllStudentsSelected  => FilteredStudents.Count > 0 && FilteredStudents.All(s => s.IsSelected);
    public bool AllSubjectsSelected  => RegisteredSubjects.Count > 0 && RegisteredSubjects.All(s => s.IsSelected);
    public bool AllExamsSelected     => RegisteredExams.Count > 0 && RegisteredExams.All(e => e.IsSelected);

    // ── Commands ───────────────────────────────────────────────────────────────
    public ICommand OpenHelpCommand { get; }
    public ICommand NextCommand      { get; }
    public ICommand BackCommand      { get; }
    public ICommand FinishCommand    { get; }
    public ICommand EnrolMoreCommand { get; }
    public ICommand ManageExamsCommand { get; }
    public ICommand RegisterSubjectCommand { get; }
    public ICommand SelectAllStudentsCommand { get; }
    public ICommand SelectAllSubjectsCommand { get; }
    public ICommand SelectAllExamsCommand { get; }
    public ICommand ToggleSearchCommand { get; }
    public ICommand PreviewMarksheetsCommand { get; }
    public ICommand UndoDropCommand     { get; }

    // ── Ctor ───────────────────────────────────────────────────────────────────
    public EnrollmentDetailsViewModel(
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        long? initialClassId = null,
        IStudentRepository? studentRepo = null,
        ICourseEnrollmentRepository? enrollmentRepo = null,
        ISubjectRegistrationRepository? subjectRegRepo = null,
        ISubjectTeacherRepository? teacherRepo = null,
        IExamRegistrationRepository? examRegRepo = null,
        ICourseEnrolmentDropService? drops = null,
        ISubjectExemptionRepository? exemptions = null,
        IUserSessionService? session = null)
    {
        // The three context services are required and throw on null. The first four repositories
        // after initialClassId default to null in the signature but are also required. The drop
        // service, exemptions repository and session may be null, which disables drop, exemption
        // and permission-based features.
        _classRepo       = classRepo       ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext    = schoolContext    ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization    = localization    ?? throw new ArgumentNullException(nameof(localization));
        _initialClassId  = initialClassId;

        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
        _teacherRepo = teacherRepo ?? throw new ArgumentNullException(nameof(teacherRepo));
        _examRegRepo = examRegRepo ?? throw new ArgumentNullException(nameof(examRegRepo));
        _drops       = drops;
        _exemptions  = exemptions;
        _session     = session;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // Next is enabled only when CanGoNext holds for the current step, so the user cannot
        // advance without at least one tick.
        NextCommand      = new RelayCommand(_ => GoNext(), _ => CanGoNext());
        BackCommand      = new RelayCommand(_ => GoBack(),  _ => CanGoBack);
        // Finish is enabled only on the assessments step, and CanGoNext there needs ticks in all
        // three lists. Whether it enrols or drops depends on Mode.
        FinishCommand    = new AsyncRelayCommand(_ => FinishAsync(),
            _ => !IsBusy && IsLastStep && CanGoNext());
        // Undo is enabled only while a drop batch id is held, and that id is cleared by the next
        // drop with nothing removed, by an undo, or by a mode change.
        UndoDropCommand  = new AsyncRelayCommand(_ => UndoLastDropAsync(),
            _ => !IsBusy && !string.IsNullOrEmpty(_lastDropBatch));
        // Going back to the first step keeps the class, the lists and the current ticks, so a
        // follow-up run starts from the previous choices.
        EnrolMoreCommand = new RelayCommand(_ => { ClearError(); Step = StepStudents; });
        ToggleSearchCommand = new RelayCommand(_ => ToggleSearch());
        PreviewMarksheetsCommand = new AsyncRelayCommand(_ => PreviewMarksheetsAsync(),
            _ => !IsBusy && SelectedClass is not null);
        ManageExamsCommand   = new RelayCommand(_ => OpenManageExams(), _ => SelectedClass is not null);
        RegisterSubjectCommand = new RelayCommand(_ => OpenRegisterSubject(), _ => SelectedClass is not null);
        // Select-all inverts based on the current state: if every visible pupil is ticked it
        // unticks them all, otherwise it ticks them all. Each setter also raises the item's own
        // event; the final notify covers the case of no rows.
        SelectAllStudentsCommand = new RelayCommand(_ =>
        {
            var allSelected = AllStudentsSelected;
            foreach (var s in FilteredStudents) s.IsSelected = !allSelected;
            NotifyStudentSelection();
        });
        SelectAllSubjectsCommand = new RelayCommand(_ =>
        {
            var allSelected = AllSubjectsSelected;
            foreach (var s in RegisteredSubjects) s.IsSelected = !allSelected;
            NotifySubjectSelection();
        });
        SelectAllExamsCommand = new RelayCommand(_ =>
        {
            var allSelected = AllExamsSelected;
            foreach (var e in RegisteredExams) e.IsSelected = !allSelected;
            NotifyExamSelection();
        });
        // Live-refresh every visible column header when the user flips
        // language — otherwise the section header still reads in the
        // old language until something else triggers a binding update.
        _localization.LanguageChanged += (_, _) =>
        {
                OnPropertyChanged(nameof(StudentsHeaderText));
                OnPropertyChanged(nameof(ExamsHeaderText));
                OnPropertyChanged(nameof(SubjectsHeaderText));
                OnPropertyChanged(nameof(EnrolledHeaderText));
                OnPropertyChanged(nameof(SelectionSummary));
                // The class-filter list is rebuilt so that the translated "All classes" option
                // picks up the new language.
                RebuildClassFilters();
        };
        // The help service is looked up when the command runs. If it is not registered, the
        // command does nothing.
        OpenHelpCommand  = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.enrollment"));
    }

    // ── Load ──────────────────────────────────────────────────────────────────
    public async Task LoadAsync()
    {
        // Before the school context is initialised this returns at once, without touching IsBusy
        // or any list.
        if (!_schoolContext.IsInitialized) return;
        IsBusy = true;
        ClearError();
        StatusMessage = _localization.Translate("EnrollmentDetails_Status_Loading", "Loading...");

        try
        {
            // 1. Load active classes for dropdown
            var schoolId = _schoolContext.CurrentSchoolId;
            // Only active classes reach the dropdown, so an initial class id that points at an
            // inactive class leaves the selection empty.
            var classes  = await _classRepo.GetAllClassesWithOptionsAsync(schoolId);
            await _dispatcher.InvokeAsync(() =>
            {
                Classes.Clear();
                foreach (var c in classes.Where(c => c.IsActive)) Classes.Add(c);
                if (_initialClassId.HasValue)
                    SelectedClass = Classes.FirstOrDefault(c => c.ClassId == _initialClassId.Value);
            });

            // 2. Load enrolled summary (lightweight query)
            await RefreshEnrolledAsync();
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally
        {
            // The status is reset to ready even after a failure, and the error is shown separately
            // through HasError.
            IsBusy        = false;
            StatusMessage = _localization.Translate("EnrollmentDetails_Status_Ready", "Ready.");
        }
    }

    private async Task LoadClassDataAsync()
    {
        // These early exits still clear IsLoadingClass, which the SelectedClass setter raised, so
        // the spinner cannot stay on.
        if (SelectedClass is null) { IsLoadingClass = false; return; }
        if (!_schoolContext.IsInitialized) { IsLoadingClass = false; return; }

        IsBusy = true;
        ClearError();
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;
            var cls      = SelectedClass;
            var classId  = cls.ClassId;

            // 1. Students enrolled to class + also registered for this academic year
            var students = (await _studentRepo.GetStudentsByClassAsync(schoolId, classId, yearId)).ToList();

            // 2. Exams registered for this class
            var exams = await _examRegRepo.GetExamPickerItemsAsync(schoolId, classId);

            // 3. Subjects registered for this class
            var subjects = await _subjectRegRepo.GetByClassDetailAsync(schoolId, classId);

            var current = true;
            await _dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(SelectedClass, cls)) { current = false; return; }
                _allStudents.Clear();
                foreach (var s in students.OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Loaded pupils and assessments start ticked, and subjects start ticked
                    // through their own default, so by default the wizard enrols the whole class
                    // in everything registered.
                    var vm = new SelectableStudentVm(s) { IsSelected = true };
                    vm.PropertyChanged += OnStudentSelectionChanged;
                    _allStudents.Add(vm);
                }
                ApplyStudentFilter();

                RegisteredExams.Clear();
                // Picker items without an exam id are skipped, because enrolment rows need an id.
                foreach (var e in exams.Where(e => e.ExamId.HasValue))
                {
                    var vm = new SelectableExamVm(e.ExamId!.Value, e.DisplayName) { IsSelected = true };
                    vm.PropertyChanged += OnExamSelectionChanged;
                    RegisteredExams.Add(vm);
                }

                RegisteredSubjects.Clear();
                foreach (var s in subjects.OrderBy(s => s.SubjectTitle, StringComparer.CurrentCultureIgnoreCase))
                {
                    var vm = new SubjectWithTeacherVm(s);
                    vm.PropertyChanged += OnSubjectSelectionChanged;
                    RegisteredSubjects.Add(vm);
                }

                // The step is reset after every reload, so switching class always restarts the
                // wizard at the pupils step.
                Step = StepStudents;
                // The empty flags and selection counters are raised explicitly because clearing
                // and refilling the collections does not notify these computed properties.
                OnPropertyChanged(nameof(StudentsIsEmpty));
                OnPropertyChanged(nameof(ExamsIsEmpty));
                OnPropertyChanged(nameof(SubjectsIsEmpty));
                NotifyStudentSelection();
                NotifySubjectSelection();
                NotifyExamSelection();
            });

            // Teacher names are fetched after the lists are shown and are not awaited, so the
            // subject list appears first and names fill in as they arrive.
            if (current) _ = LoadTeachersAsync(schoolId, subjects);
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally
        {
            IsBusy           = false;
            IsLoadingClass   = false;
        }
    }

    private async Task LoadTeachersAsync(long schoolId, List<SubjectRegistrationDetailDto> subjects)
    {
        // Subjects are handled one at a time, and an exception for one subject is ignored so the
        // others still get their teacher names.
        foreach (var subj in subjects)
        {
            try
            {
                var teachers = await _teacherRepo.GetByRegistrationIdAsync(schoolId, subj.Id);
                // Only the first returned teacher's name is shown. If no teacher is returned, the
                // row is left unchanged.
                var names = teachers.FirstOrDefault()?.FullName ?? string.Empty;
                if (!string.IsNullOrEmpty(names))
                {
                    // The row is found by SubjectId in the list as it stands when the teacher
                    // result arrives. A row that has since been replaced by a reload gets no name.
                    var row = RegisteredSubjects.FirstOrDefault(r => r.SubjectId == subj.SubjectId);
                    if (row is not null)
                        await _dispatcher.InvokeAsync(() => row.TeacherName = names);
                }
            }
            catch { }
        }
    }

    // ── Step navigation ───────────────────────────────────────────────────────
    private bool CanGoNext() => Step switch
    {
        StepStudents => SelectedStudentCount > 0,
        StepSubjects => SelectedSubjectCount > 0,
        StepExams    => SelectedStudentCount > 0 && SelectedSubjectCount > 0 && SelectedExamCount > 0,
        _            => false
    };

    /// <summary>
    /// Step++ stops at the assessments step. The done step is reached only through ShowResult or a
    /// completed drop.
    /// </summary>
    private void GoNext()
    {
        if (!CanGoNext()) return;
        if (Step < StepExams) Step++;
    }

    private void GoBack()
    {
        if (!CanGoBack) return;
        Step--;
    }

    // ── Selection change wiring ───────────────────────────────────────────────
    private void OnStudentSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only tick changes matter here. Other item property changes are ignored so counters are
        // not recomputed needlessly.
        if (e.PropertyName == nameof(SelectableStudentVm.IsSelected)) NotifyStudentSelection();
    }
    private void OnSubjectSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SubjectWithTeacherVm.IsSelected)) NotifySubjectSelection();
    }
    private void OnExamSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectableExamVm.IsSelected)) NotifyExamSelection();
    }
    private void NotifyStudentSelection()
    {
        OnPropertyChanged(nameof(AllStudentsSelected));
        OnPropertyChanged(nameof(SelectedStudentCount));
        OnPropertyChanged(nameof(StudentsHeaderText));
        OnPropertyChanged(nameof(SelectionSummary));
    }
    private void NotifySubjectSelection()
    {
        OnPropertyChanged(nameof(AllSubjectsSelected));
        OnPropertyChanged(nameof(SelectedSubjectCount));
        OnPropertyChanged(nameof(SubjectsHeaderText));
        OnPropertyChanged(nameof(SelectionSummary));
    }
    private void NotifyExamSelection()
    {
        OnPropertyChanged(nameof(AllExamsSelected));
        OnPropertyChanged(nameof(SelectedExamCount));
        OnPropertyChanged(nameof(ExamsHeaderText));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    // ── Student filter ─────────────────────────────────────────────────────────
    private void ApplyStudentFilter()
    {
        FilteredStudents.Clear();
        // The query is trimmed and matched case-insensitively against the name or the pupil code.
        // An empty query lists everyone.
        var q = _studentSearch.Trim();
        foreach (var s in _allStudents)
            if (string.IsNullOrEmpty(q)
                || s.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase))
                FilteredStudents.Add(s);
        OnPropertyChanged(nameof(StudentsIsEmpty));
        // The selection notifications run after a filter change because AllStudentsSelected and
        // the header denominator depend on the visible rows.
        NotifyStudentSelection();
    }

    // ── Already-enrolled loader ────────────────────────────────────────────────
    public async Task RefreshEnrolledAsync()
    {
        if (!_schoolContext.IsInitialized) return;
        // This uses its own loading flag, separate from IsBusy, so the enrolled panel can refresh
        // while a wizard operation is running.
        IsEnrolledLoading = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;
            var rows = await _enrollmentRepo.GetEnrolledStudentSummariesAsync(schoolId, yearId);
            await _dispatcher.InvokeAsync(() =>
            {
                // The (student, class) pairs that were expanded are recorded before the rebuild.
                // Matching new rows are expanded again, which lazily reloads their courses.
                var expanded = _allEnrolled.Where(e => e.IsExpanded)
                                          .Select(e => (e.StudentId, e.ClassId))
                                          .ToHashSet();
                _allEnrolled.Clear();
                foreach (var dto in rows)
                {
                    // Each row receives this view model's course loader and drop callbacks, so its
                    // expand and drop actions run through LoadCoursesAsync and DropCoursesAsync.
                    var vm = new EnrolledStudentVm(dto, LoadCoursesAsync, DropCoursesAsync);
                    if (expanded.Contains((vm.StudentId, vm.ClassId))) vm.IsExpanded = true;
                    _allEnrolled.Add(vm);
                }
                // The class filters are rebuilt before filtering so that a class which has
                // disappeared from the list no longer filters the table.
                RebuildClassFilters();
                ApplyEnrolledFilter();
            });
        }
        catch (Exception) { /* swallow — enrolled panel is informational */ }
        finally
        {
            IsEnrolledLoading = false;
            OnPropertyChanged(nameof(EnrolledIsEmpty));
        }
    }

    /// <summary>
    /// Rebuild the class-filter dropdown from the current set of
    /// enrolled students. Distinct classes that actually appear in the
    /// enrolled list — no point offering a class if nobody from it
    /// is enrolled this year.
    /// </summary>
    private void RebuildClassFilters()
    {
        // The current filter is remembered by ClassId so the choice survives the rebuild. Null
        // means "All classes", which is matched again by the option whose ClassId is null.
        var keep = EnrolledClassFilter?.ClassId;
        EnrolledClassFilters.Clear();
        EnrolledClassFilters.Add(new ClassFilterOption(null, _localization.Translate("EnrollmentDetails_Filter_AllClasses", "All classes")));
        foreach (var c in _allEnrolled
            .GroupBy(e => (e.ClassId, e.ClassCode, e.ClassName))
            .OrderBy(g => g.Key.ClassCode, StringComparer.CurrentCultureIgnoreCase))
        {
            EnrolledClassFilters.Add(new ClassFilterOption(
                c.Key.ClassId,
                ClassLabel.Format(c.Key.ClassCode, c.Key.ClassName)));
        }
        // The backing field is assigned directly, bypassing the setter, so the filter is not
        // applied against a half-rebuilt list. If the kept class no longer appears, the filter
        // becomes null, which ApplyEnrolledFilter treats as no class filter.
        _enrolledClassFilter = EnrolledClassFilters.FirstOrDefault(f => f.ClassId == keep);
        OnPropertyChanged(nameof(EnrolledClassFilter));
    }

    private void ApplyEnrolledFilter()
    {
        FilteredEnrolled.Clear();
        var q = _enrolledSearch.Trim();
        var cf = EnrolledClassFilter?.ClassId;
        foreach (var e in _allEnrolled)
        {
            // The class filter is applied first, then the text, which also matches the class code.
            // So with a class filter set, typing a different class code matches nothing.
            if (cf is not null && e.ClassId != cf.Value) continue;
            if (string.IsNullOrEmpty(q)
                || e.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.ClassCode.Contains(q, StringComparison.OrdinalIgnoreCase))
                FilteredEnrolled.Add(e);
        }
        OnPropertyChanged(nameof(EnrolledIsEmpty));
        OnPropertyChanged(nameof(EnrolledHeaderText));
    }

    /// <summary>
    /// Query role for the lazy-expand callback wired into every
    /// <see cref="EnrolledStudentVm"/>. Fetches the flat detail rows
    /// and groups them by exam + session for the grouped-by-exam
    /// display.
    /// </summary>
    private async Task<List<ExamGroupVm>> LoadCoursesAsync(EnrolledStudentVm student)
    {
        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId   = _schoolContext.CurrentAcademicYearId;
        var rows = await _enrollmentRepo.GetEnrolledDetailAsync(schoolId, yearId, student.ClassId, student.StudentId);
        // Rows with the same exam name and session name form one group. Two exams that share a
        // name and session would therefore be merged into a single group.
        return rows.Select(d => new SelectableEnrolledCourseVm(d))
                   .GroupBy(c => (c.ExamName, c.SessionName))
                   .Select(g => new ExamGroupVm(g.Key.ExamName, g.Key.SessionName, g))
                   .ToList();
    }

    /// <summary>
    /// Hard delete of the EnrollmentIds the caller has ticked.
    /// </summary>
    private async Task DropCoursesAsync(IReadOnlyList<long> enrollmentIds)
    {
        if (enrollmentIds.Count == 0) return;
        // This returns without a message while another operation is running, so a drop clicked
        // during an enrolment is ignored.
        if (IsBusy || !_schoolContext.IsInitialized) return;

        IsBusy = true;
        StatusMessage = _localization.Translate("EnrollmentDetails_Status_Dropping", "Dropping courses...");
        ClearError();
        try
        {
            // These ids are deleted directly, with no preview, no marks check and no undo batch,
            // unlike the wizard's drop path.
            await _enrollmentRepo.BatchDeleteAsync(
                _schoolContext.CurrentSchoolId,
                enrollmentIds.ToList());
            StatusMessage = _localization.Translate("EnrollmentDetails_Status_Ready", "Ready.");
            DataRefreshRequested?.Invoke(this, EventArgs.Empty);
            // The enrolled list is rebuilt afterwards, so the affected row gets a fresh view model
            // and its courses reload if it was expanded.
            await RefreshEnrolledAsync();
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally { IsBusy = false; }
    }

    // ── Enrol ─────────────────────────────────────────────────────────────────
    private async Task EnrollAsync()
    {
        if (SelectedClass is null || !_schoolContext.IsInitialized) return;

        // Ticked pupils are taken from the whole class, so pupils hidden by the current search are
        // enrolled too.
        var studs   = _allStudents.Where(s => s.IsSelected).ToList();
        var exams   = RegisteredExams.Where(e => e.IsSelected).ToList();
        var subjs   = RegisteredSubjects.Where(s => s.IsSelected).ToList();

        if (studs.Count == 0 || exams.Count == 0 || subjs.Count == 0) return;

        IsBusy = true;
        StatusMessage = _localization.Translate("EnrollmentDetails_Status_Enrolling", "Enrolling...");
        ClearError();

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;
            var classId  = SelectedClass.ClassId;

            // Subject totals come from SubjectWithTeacherVm.TotalMark, which is already 20 when
            // the registration has no positive total.
            var rows = Rows(schoolId, yearId, classId, studs, subjs, exams);

            SetProgress(0, rows.Count);
            IsEnrolling = true;
            // Progress<int> posts its callbacks to the context it was created on, so SetProgress
            // runs on the UI thread even though the insert runs under Task.Run.
            var progress = new Progress<int>(done => SetProgress(done, rows.Count));
            // If no rows were built, the insert is skipped and zero is reported as added.
            int added = rows.Count > 0
                ? await Task.Run(() => _enrollmentRepo.BatchInsertAsync(schoolId, rows, progress))
                : 0;
            IsEnrolling = false;

            // Anything not inserted is reported as already existing: with 300 rows built and 280
            // added, the detail line reads that 20 were already enrolled.
            ShowResult(added, rows.Count - added);
            StatusMessage = _localization.Translate("EnrollmentDetails_Status_Done", "Enrollment complete.");
            DataRefreshRequested?.Invoke(this, EventArgs.Empty);      // notify main VM
            await RefreshEnrolledAsync();
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally { IsEnrolling = false; IsBusy = false; }
    }

    // Every ticked student is enrolled for every ticked subject, at that
    // subject's total, once per ticked exam.
    internal static List<CourseEnrollment> Rows(
        long schoolId,
        long yearId,
        long classId,
        IReadOnlyList<SelectableStudentVm> students,
        IReadOnlyList<SubjectWithTeacherVm> subjects,
        IReadOnlyList<SelectableExamVm> exams) =>
        CourseEnrolmentRows.For(
            schoolId,
            yearId,
            classId,
            students.Select(s => s.StudentId).ToArray(),
            subjects.Select(s => new EnrolmentSubject(s.SubjectId, s.TotalMark)).ToArray(),
            exams.Select(e => e.ExamId).ToArray());

    // ── Print mark sheet (blank score sheets for the class) ───────────────────
    private async Task PreviewMarksheetsAsync()
    {
        // The marksheet preview needs only a class. It does not depend on the wizard step or on
        // any ticks.
        if (SelectedClass is null || !_schoolContext.IsInitialized) return;

        IsBusy = true;
        StatusMessage = _localization.Translate("Marksheet_Building", "Building report…");
        ClearError();

        try
        {
            var classId = SelectedClass.ClassId;

            // The sheets are built off the UI thread. An empty result means no subject in the
            // class has an enrolled assessment, and the status message explains that instead of
            // opening a preview.
            var sheets = await Task.Run(() => StudentMarkReports.ClassSheetsAsync(App.Services, classId));
            if (sheets.Count == 0)
            {
                StatusMessage = _localization.Translate("EnrollmentDetails_Marksheet_Nothing",
                    "No marksheet to print yet: no subject in this class has an assessment enrolled.");
                return;
            }

            // A null class code is passed as an empty string.
            await StudentMarkReports.PreviewMarksheetsAsync(App.Services, SelectedClass.ClassName, SelectedClass.ClassCode ?? "", sheets);
            StatusMessage = _localization.Translate("EnrollmentDetails_Status_Ready", "Ready.");
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally { IsBusy = false; }
    }

    // ── Drop / Enrol mode toggle ──────────────────────────────────────────────
    public enum WizardMode { Enrol, Drop }

    private WizardMode _mode = WizardMode.Enrol;
    public WizardMode Mode
    {
        get => _mode;
        set
        {
            if (!SetFieldChanged(ref _mode, value)) return;
            // Switching mode forgets the last drop batch, so Undo cannot act on a batch from
            // before the switch. FinishLabel and the mode flags are notified so the button text
            // changes.
            _lastDropBatch = null;
            OnPropertyChanged(nameof(IsDropping));
            OnPropertyChanged(nameof(IsEnrolMode));
            OnPropertyChanged(nameof(IsDropMode));
            OnPropertyChanged(nameof(FinishLabel));
            OnPropertyChanged(nameof(CanUndoDrop));
        }
    }

    public bool IsDropping => Mode == WizardMode.Drop;
    // Both radio buttons bind two-way. When the user flips one on, its partner
    // fires PropertyChanged with the false value - without this guard it
    // resets Mode straight back to Enrol, always winning over the handler
    // that checks IsDropMode.
    public bool IsEnrolMode { get => Mode == WizardMode.Enrol; set { if (value) Mode = WizardMode.Enrol; } }
    public bool IsDropMode  { get => Mode == WizardMode.Drop;  set { if (value) Mode = WizardMode.Drop; } }

    /// <summary>Dropping needs the drop service and the course-enrolment permission, the same as enrolling.</summary>
    public bool CanDrop => _drops is not null && (_session?.HasPermission("MANAGE_COURSE_ENROLLMENT") ?? false);
    public string FinishLabel => IsDropping
        ? _localization.Translate("EnrollmentDetails_Btn_DropThese", "Drop these")
        : _localization.Translate("EnrollmentDetails_Btn_Finish", "Finish");

    /// <summary>Held only until the next drop or mode change, so an old "Undo"
    /// cannot put back enrolments that were made since.</summary>
    private string? _lastDropBatch;
    public bool CanUndoDrop => !string.IsNullOrEmpty(_lastDropBatch);

    /// <summary>
    /// One Finish command serves both modes. Mode alone decides whether the ticked combinations are
    /// inserted or removed.
    /// </summary>
    private Task FinishAsync() => IsDropping ? DropAsync() : EnrollAsync();

    private async Task DropAsync()
    {
        // Without the permission or the drop service this returns silently. The Finish button
        // stays enabled, because its can-execute does not check CanDrop.
        if (!CanDrop || SelectedClass is null || _drops is null) return;

        var request = new EnrolmentDropRequest(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId,
            SelectedClass.ClassId,
            FilteredStudents.Where(x => x.IsSelected).Select(x => x.StudentId).ToArray(),
            RegisteredSubjects.Where(x => x.IsSelected).Select(x => x.SubjectId).ToArray(),
            RegisteredExams.Where(x => x.IsSelected).Select(x => x.ExamId).ToArray());

        IsBusy = true;
        ClearError();
        try
        {
            var preview = await _drops.PreviewAsync(request);
            // The preview separates droppable enrolments from ones blocked by existing marks. When
            // it finds neither, nothing is confirmed or changed.
            if (!preview.AnythingToDo && !preview.AnythingBlocked)
            {
                StatusMessage = _localization.Translate("EnrollmentDetails_Drop_NothingMatched", "Nothing matched what you ticked. Nothing was removed.");
                return;
            }

            // The confirm text depends on the preview: with 12 droppable and 3 marked it names
            // both counts, and with no marked ones it only says how many will go and that they can
            // be put back. Any answer other than Yes stops here.
            if (MessageBox.Show(
                preview.AnythingBlocked
                    ? string.Format(_localization.Translate("EnrollmentDetails_Drop_ConfirmSome", "{0} enrolment(s) will be removed. {1} will be left alone because they already have marks.\n\nRemove them?"), preview.Droppable, preview.Marked)
                    : string.Format(_localization.Translate("EnrollmentDetails_Drop_Confirm", "{0} enrolment(s) will be removed. You can put them back afterwards.\n\nRemove them?"), preview.Droppable),
                _localization.Translate("EnrollmentDetails_Drop_ConfirmTitle", "Remove these enrolments?"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // When only blocked enrolments matched, this block is skipped: nothing is removed, the
            // step does not change, and the exemption offer below still runs.
            if (preview.AnythingToDo)
            {
                var outcome = await _drops.DropAsync(request, _session?.CurrentUser?.Id);
                // A batch id is kept only if something was actually removed, so Undo stays
                // disabled after a drop that removed nothing.
                _lastDropBatch = outcome.Dropped > 0 ? outcome.BatchId : null;
                ResultSummary = string.Format(_localization.Translate("EnrollmentDetails_Drop_Done", "{0} enrolment(s) removed"), outcome.Dropped);
                ResultDetail  = outcome.LeftBecauseMarked > 0
                    ? string.Format(_localization.Translate("EnrollmentDetails_Drop_LeftMarked", "{0} were left because they already have marks."), outcome.LeftBecauseMarked)
                    : string.Empty;
                Step = StepDone;
                OnPropertyChanged(nameof(CanUndoDrop));
            }

            // Marks keep an enrolment off the list. Offer, rather than assume,
            // to record that those pupils do not take the subject at all.
            if (preview.AnythingBlocked) await OfferToExcuseAsync(request, preview);

            DataRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally { IsBusy = false; }
    }

    private async Task OfferToExcuseAsync(EnrolmentDropRequest request, EnrolmentDropPreview preview)
    {
        // With no exemptions repository, pupils blocked by marks are simply left enrolled, and no
        // prompt appears.
        if (_exemptions is null) return;
        var ask = MessageBox.Show(
            string.Format(_localization.Translate("EnrollmentDetails_Drop_ExcuseBody", "{0} enrolment(s) were kept because they have marks. Instead of removing them, you can record that those pupils do not take the subject. The marks stay, and the teacher stops being asked for the ones that are missing.\n\nRecord that?"), preview.Marked),
            _localization.Translate("EnrollmentDetails_Drop_ExcuseTitle", "Mark them as not taking the subject?"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes) return;

        // One exemption is written per (pupil, subject) pair that has marks, each awaited in turn.
        // If one throws, the error reaches DropAsync's handler and the exemptions already written
        // stay.
        foreach (var (studentId, subjectId) in preview.MarkedStudentSubjects)
            await _exemptions.ExemptAsync(request.SchoolId, request.AcademicYearId, request.ClassId,
                subjectId, studentId, null, _session?.CurrentUser?.Id);

        StatusMessage = string.Format(
            _localization.Translate("EnrollmentDetails_Drop_Excused", "{0} pupil(s) marked as not taking the subject."),
            preview.MarkedStudentSubjects.Count);
    }

    private async Task UndoLastDropAsync()
    {
        // This uses the batch id from the most recent drop. The id is cleared only after a
        // successful restore, so a failed restore can be retried.
        if (_drops is null || string.IsNullOrEmpty(_lastDropBatch)) return;
        IsBusy = true;
        try
        {
            // The enrolled panel is not refreshed directly here. Other screens learn of the change
            // only through DataRefreshRequested.
            var restored = await _drops.RestoreAsync(_schoolContext.CurrentSchoolId, _lastDropBatch, _session?.CurrentUser?.Id);
            ResultSummary = string.Format(_localization.Translate("EnrollmentDetails_Drop_UndoneTitle", "{0} enrolment(s) put back"), restored);
            ResultDetail  = string.Empty;
            _lastDropBatch = null;
            OnPropertyChanged(nameof(CanUndoDrop));
            DataRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally { IsBusy = false; }
    }

    // ── Result display ────────────────────────────────────────────────────────
    private void ShowResult(int added, int existing)
    {
        // "existing" is the number of built rows that were not inserted. The detail line is blank
        // when it is zero.
        ResultSummary = _localization.Translate("EnrollmentDetails_Result_Added",
            "{0} enrolments added").Replace("{0}", added.ToString());
        ResultDetail  = existing > 0
            ? _localization.Translate("EnrollmentDetails_Result_Existing",
                "{0} were already enrolled and were left as they were.").Replace("{0}", existing.ToString())
            : string.Empty;
        Step = StepDone;
    }

    // ── Manage Exams / Register Subject (open other windows) ──────────────────
    private void OpenManageExams()
    {
        if (SelectedClass is null) return;
        // The window is modal, and the class data is reloaded after it closes whether or not
        // anything was changed.
        new ManageExamsWindow(SelectedClass.ClassId, SelectedClass.ClassName)
            { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
        _ = Task.Run(LoadClassDataAsync);
    }

    private void OpenRegisterSubject()
    {
        if (SelectedClass is null) return;
        // The services this view model does not hold are resolved from App.Services at the time
        // the window opens.
        var vm = new SubjectRegistrationViewModel(
            _schoolContext, _localization,
            _subjectRegRepo, _teacherRepo, _classRepo,
            App.Services.GetService<IOptionRepository>()!,
            App.Services.GetService<ISubjectRepository>()!,
            App.Services.GetService<ISubjectCategoryRepository>()!,
            SelectedClass);
        var win = new SubjectRegistrationWindow(vm)
            { Owner = System.Windows.Application.Current?.MainWindow };
        // The class data reloads each time the registration view model reports a saved subject, so
        // new subjects show up in the wizard list.
        vm.SubjectSaved += (_, _) => { _ = Task.Run(LoadClassDataAsync); };
        win.ShowDialog();
    }

    // ── Helpers ────────────────────────────────────────────────────────────────
    private void ClearError() { HasError = false; ErrorMessage = string.Empty; }
    /// <summary>
    /// An empty message clears the error flag rather than showing an empty error.
    /// </summary>
    private void SetError(string msg) { ErrorMessage = msg; HasError = !string.IsNullOrEmpty(msg); }
    private void SetProgress(int done, int total)
    {
        _enrolDone  = done;
        _enrolTotal = total;
        OnPropertyChanged(nameof(EnrolPercent));
        OnPropertyChanged(nameof(EnrolPercentText));
        OnPropertyChanged(nameof(EnrolCountText));
    }

    private int _enrolDone, _enrolTotal;
    /// <summary>
    /// The percentage is capped at 100 and is 0 while the total is 0. For example, 150 done out of
    /// 300 gives 50, and "50%" in EnrolPercentText.
    /// </summary>
    public double EnrolPercent => _enrolTotal > 0 ? Math.Min(100, _enrolDone * 100.0 / _enrolTotal) : 0;
    public string EnrolPercentText => $"{EnrolPercent:0}%";
    /// <summary>
    /// Counts use the N0 format, so in an en-US culture 1234 shows as "1,234".
    /// </summary>
    public string EnrolCountText =>
        _localization.Translate("EnrollmentDetails_Progress_Count", "{0} of {1} enrolments")
            .Replace("{0}", _enrolDone.ToString("N0")).Replace("{1}", _enrolTotal.ToString("N0"));

    private bool _isEnrolling;
    public bool IsEnrolling
    {
        get => _isEnrolling;
        private set
        {
            // The setter notifies on every assignment, even an unchanged one, so the visibility
            // flags and CanChangeClass always follow the enrolling state.
            SetField(ref _isEnrolling, value);
            NotifyStepVisibility();
        }
    }

    private void NotifyStepVisibility()
    {
        OnPropertyChanged(nameof(ShowNoClass));
        OnPropertyChanged(nameof(ShowStudentStep));
        OnPropertyChanged(nameof(ShowSubjectStep));
        OnPropertyChanged(nameof(ShowExamStep));
        OnPropertyChanged(nameof(ShowWizardBar));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(ShowClassLoading));
        OnPropertyChanged(nameof(CanChangeClass));
    }

    /// <summary>
    /// The class picker is locked only while rows are being inserted, so the selection cannot
    /// change under a running enrolment.
    /// </summary>
    public bool CanChangeClass => !IsEnrolling;


    // ── Inner VMs ──────────────────────────────────────────────────────────────
    public sealed record ClassFilterOption(long? ClassId, string Display)
    {
        /// <summary>
        /// ToString returns the display text, so a ComboBox with no item template shows the label.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Wraps one pupil for the tick list. It also exposes the avatar initials and brush used by the
    /// other list item view models.
    /// </summary>
    public class SelectableStudentVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long   StudentId   { get; }
        public string StudentCode { get; }
        public string FullName    { get; }
        public string Initials    { get; }
        public SolidColorBrush AccentBrush { get; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even an unchanged one, so a
        /// select-all pass notifies every row.
        /// </summary>
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(nameof(IsSelected)); } }
        private bool _isSelected;

        public SelectableStudentVm(Student s)
        {
            StudentId   = s.Id;
            StudentCode = s.StudentCode;
            FullName    = s.FullName;
            Initials    = InitialsOf(s.FullName);
            AccentBrush = BrushFor(s.FullName);
        }

        // Avatar palette — picked by a hash of the seed text.
        private static readonly string[] _palette =
        {
            "#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#00BCD4", "#F44336", "#3F51B5", "#009688"
        };
        /// <summary>
        /// Two or more words give their first letters, so "maths test" becomes "MT". A single word
        /// gives its first two characters, so "Quiz" becomes "QU". A one-character name is returned
        /// upper-cased, and an empty one stays empty.
        /// </summary>
        internal static string InitialsOf(string name)
        {
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2
                ? $"{parts[0][0]}{parts[1][0]}".ToUpper()
                : (name.Length >= 2 ? name[..2].ToUpper() : name.ToUpper());
        }
        internal static SolidColorBrush BrushFor(string seed)
        {
            // The palette entry is chosen from the seed's hash modulo the palette length. String
            // hashes in .NET are randomised per process, so a name keeps its colour within a run
            // but may get another after a restart.
            var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(_palette[Math.Abs(seed.GetHashCode()) % _palette.Length]);
            return new SolidColorBrush(color);
        }
    }

    public class SelectableExamVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long   ExamId       { get; }
        public string ExamName     { get; }
        public string Initials     { get; }
        public SolidColorBrush AccentBrush { get; }

        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(nameof(IsSelected)); } }
        private bool _isSelected;

        /// <summary>
        /// Exam avatars reuse the pupil helpers, seeded with the exam name.
        /// </summary>
        public SelectableExamVm(long examId, string examName)
        {
            ExamId     = examId;
            ExamName   = examName;
            Initials   = SelectableStudentVm.InitialsOf(examName);
            AccentBrush = SelectableStudentVm.BrushFor(examName);
        }
    }

    public class SubjectWithTeacherVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long   SubjectRegistrationId { get; }
        public long   SubjectId             { get; }
        public string SubjectTitle          { get; }
        public string SubjectCode           { get; }
        public int    Coefficient           { get; }
        public SolidColorBrush AccentBrush  { get; }
        public double TotalMark             { get; }

        public string TeacherName { get => _teacherName; set { _teacherName = value; Notify(nameof(TeacherName)); } }
        private string _teacherName = string.Empty;

        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(nameof(IsSelected)); } }
        /// <summary>
        /// Subjects start ticked through this field's default, whereas pupils and exams are ticked
        /// by the loader.
        /// </summary>
        private bool _isSelected = true;

        public SubjectWithTeacherVm(SubjectRegistrationDetailDto dto)
        {
            SubjectRegistrationId = dto.Id;
            SubjectId             = dto.SubjectId;
            SubjectTitle          = dto.SubjectTitle;
            SubjectCode           = dto.SubjectCode;
            Coefficient           = dto.Coefficient;
            // A missing or non-positive total falls back to 20, so a total of 0 becomes 20 and 40
            // stays 40. This value feeds every enrolment row built for the subject.
            TotalMark             = dto.TotalMark is null or <= 0 ? 20 : dto.TotalMark.Value;
            AccentBrush           = SelectableStudentVm.BrushFor(dto.SubjectCode);
        }
    }

    /// <summary>
    /// One row from the by-student detail — one (subject, session)
    /// combination. Tickable individually so partial drops are possible.
    /// </summary>
    public class SelectableEnrolledCourseVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// EnrollmentId is the value EnrolledStudentVm.DropCommand collects from ticked rows and
        /// passes to the delete.
        /// </summary>
        public long   EnrollmentId  { get; }
        public long   SubjectId     { get; }
        public long   ExamId        { get; }
        public string SubjectTitle  { get; }
        public string ExamName      { get; }
        public string SessionName   { get; }
        public string TeacherName   { get; }

        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(nameof(IsSelected)); } }
        private bool _isSelected;

        public SelectableEnrolledCourseVm(CourseEnrollmentDetailDto dto)
        {
            EnrollmentId = dto.Id;
            SubjectId    = dto.SubjectId;
            ExamId       = dto.ExamId;
            SubjectTitle = dto.SubjectTitle;
            ExamName     = dto.ExamName;
            SessionName  = dto.SessionName;
            TeacherName  = dto.TeacherName;
        }
    }

    /// <summary>Expander bucket — one per distinct (exam, session) pair
    /// the student has. Header shows exam name + session subtitle.</summary>
    public class ExamGroupVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public string ExamName    { get; }
        public string SessionName { get; }
        public ObservableCollection<SelectableEnrolledCourseVm> Courses { get; }

        /// <summary>
        /// Combined header shown on the expander. Session name is
        /// appended only when one was actually registered — otherwise
        /// we don't show a stray " — " suffix.
        /// </summary>
        public string Header => string.IsNullOrEmpty(SessionName)
            ? ExamName
            : $"{ExamName} — {SessionName}";

        /// <summary>
        /// Groups start expanded, so opening the student shows
        /// the courses straight away.
        /// </summary>
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; Notify(nameof(IsExpanded)); } }
        private bool _isExpanded = true;

        public ExamGroupVm(string examName, string sessionName, IEnumerable<SelectableEnrolledCourseVm> courses)
        {
            ExamName    = examName;
            SessionName = sessionName;
            // The courses are copied into a new collection owned by this group.
            Courses     = new ObservableCollection<SelectableEnrolledCourseVm>(courses);
        }
    }

    /// <summary>
    /// One row of the enrolled panel. It loads its courses only on first expansion, through the
    /// loader callback, and sends ticked enrolment ids to the drop callback.
    /// </summary>
    public class EnrolledStudentVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long     StudentId    { get; }
        public long     ClassId      { get; }
        public string   ClassCode    { get; }
        public string   ClassName    { get; }
        public string   StudentCode  { get; }
        public string   FullName     { get; }
        public string   Initials     { get; }
        public SolidColorBrush AccentBrush { get; }
        /// <summary>
        /// SubjectCount comes from the summary row and is not recomputed from the loaded courses.
        /// </summary>
        public int      SubjectCount { get; }

        /// <summary>
        /// Grouped courses for lazy-expand. Populated by
        /// <see cref="LoadAsync"/> on first expand click. Rows are
        /// flat <see cref="SelectableEnrolledCourseVm"/> instances so
        /// each course can be ticked independently when
        /// we drop — partial drops leave the rest of the grouping
        /// intact.
        /// </summary>
        public ObservableCollection<ExamGroupVm> Courses { get; } = new();


        private readonly Func<EnrolledStudentVm, Task<List<ExamGroupVm>>> _loadCourses;
        private readonly Func<IReadOnlyList<long>, Task> _drop;
        /// <summary>
        /// This becomes true only after a successful load, so a failed load is attempted again the
        /// next time the row is expanded.
        /// </summary>
        private bool _loaded;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // An unchanged value returns early, so expanding an already open row does not
                // start a second load.
                if (_isExpanded == value) return;
                _isExpanded = value;
                Notify(nameof(IsExpanded));
                // The load is not awaited, so the setter returns at once and IsLoading covers the
                // wait.
                if (value && !_loaded) { _ = LoadAsync(); }
            }
        }
        private bool _isExpanded;

        public bool IsLoading { get => _isLoading; private set { _isLoading = value; Notify(nameof(IsLoading)); } }
        private bool _isLoading;

        public bool HasSelection { get => _hasSelection; private set { _hasSelection = value; Notify(nameof(HasSelection)); } }
        private bool _hasSelection;

        public System.Windows.Input.ICommand DropCommand { get; }

        public EnrolledStudentVm(
            EnrolledStudentSummaryDto dto,
            Func<EnrolledStudentVm, Task<List<ExamGroupVm>>> loadCourses,
            Func<IReadOnlyList<long>, Task> drop)
        {
            StudentId    = dto.StudentId;
            ClassId      = dto.ClassId;
            ClassCode    = dto.ClassCode;
            ClassName    = dto.ClassName;
            StudentCode  = dto.StudentCode;
            FullName     = dto.FullName;
            SubjectCount = dto.SubjectCount;
            Initials     = SelectableStudentVm.InitialsOf(dto.FullName);
            AccentBrush  = SelectableStudentVm.BrushFor(dto.FullName);
            _loadCourses = loadCourses;
            _drop        = drop;
            // The drop gathers the ids of ticked courses across all groups. It is enabled only
            // while HasSelection is true, and HasSelection starts false until a course is ticked.
            DropCommand  = new AsyncRelayCommand(
                _ => _drop(Courses.SelectMany(g => g.Courses).Where(c => c.IsSelected).Select(c => c.EnrollmentId).ToArray()),
                _ => HasSelection);
        }

        private async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                var groups = await _loadCourses(this);
                // The courses are replaced only after the loader returns, so a failed load leaves
                // the previous contents in place.
                Courses.Clear();
                foreach (var g in groups)
                {
                    // Wire the per-course selection handler so tick states
                    // propagate up to HasSelection and enable the drop button.
                    foreach (var c in g.Courses)
                        c.PropertyChanged += OnCourseSelectionChanged;
                    Courses.Add(g);
                }
                _loaded = true;
            }
            catch (Exception) { /* swallow — inline VM, user can retry by toggle */ }
            finally { IsLoading = false; }
        }

        private void OnCourseSelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SelectableEnrolledCourseVm.IsSelected)) return;
            // HasSelection is recomputed over every loaded course on each tick change, so
            // unticking the last course disables the drop again.
            HasSelection = Courses.SelectMany(g => g.Courses).Any(c => c.IsSelected);
        }
    }
}
