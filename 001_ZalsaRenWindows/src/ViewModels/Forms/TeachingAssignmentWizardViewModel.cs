/*
 * A view model drives a three-step modal wizard: choose a catalog subject or define a new one,
 * tick classes, then confirm and save. InitializeAsync must finish first. It loads the school's
 * active subjects, options and classes, plus categories, teachers and existing registrations,
 * builds one row per class, and builds a (class, subject) lookup of registrations. Every change to
 * the subject choice runs RefreshClassFlags, and every selection change re-raises the counts,
 * PlanSummary and command states. ApplyAsync then inserts the subject if it is new and registers
 * it only where it is missing. It builds assignments through the static RegistrationsFor and
 * AssignmentsFor, skips those ExistsAsync already reports, and raises AssignmentsCreated and
 * CloseRequested.
 */
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Drives the Teaching Assignment Wizard. The request is "for a subject, select multiple
/// classes and assign it to the teacher" — so the wizard is ordered that way round: the
/// subject comes first, then the classes.
///
/// <para>Rather than choosing the same subject once per class, one choice registers the
/// subject to every class that is selected.</para>
/// </summary>
public sealed partial class TeachingAssignmentWizardViewModel : ViewModelBase
{
    /// <summary>
    /// The repositories, school context and localization are injected once; the constructor rejects
    /// null for each, so no later member checks them again.
    /// </summary>
    private readonly ISubjectRepository _subjects;
    private readonly ISubjectCategoryRepository _categories;
    private readonly IOptionRepository _options;
    private readonly IClassRepository _classes;
    private readonly ISubjectRegistrationRepository _registrations;
    private readonly ISubjectTeacherRepository _teachers;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    // The opening screen's choice of teacher, in either direction — DefaultTeacher feeds
    // AssignmentsFor (which takes an id) and FullName feeds PlanSummary.
    private long? _defaultTeacherId;

    /// <summary>
    /// Holds only 0, 1 or 2, because the Step setter clamps whatever it is given.
    /// </summary>
    private int _step;
    private bool _createNewSubject;
    private Subject? _selectedCatalogSubject;
    private Option? _selectedOption;
    private SubjectCategory? _selectedCategory;
    private bool _markAsMainTeacher;
    private bool _isBusy;
    private string? _errorMessage;
    private string? _statusMessage;

    /// <summary>
    /// A null teacher name becomes an empty string. Each command's CanExecute predicate reads a
    /// computed property, and RaiseStepChanged is what makes the buttons re-read it.
    /// </summary>
    public TeachingAssignmentWizardViewModel(
        long? employeeId,
        string teacherName,
        ISubjectRepository subjects,
        ISubjectCategoryRepository categories,
        IOptionRepository options,
        IClassRepository classes,
        ISubjectRegistrationRepository registrations,
        ISubjectTeacherRepository teachers,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        // The pattern maps null, 0 and negative ids to null, so 0 gives null and 15 stays 15; the
        // default teacher then starts as that preset employee.
        PresetEmployeeId = employeeId is > 0 ? employeeId : null;
        TeacherName = teacherName ?? string.Empty;
        _defaultTeacherId = PresetEmployeeId;
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _categories = categories ?? throw new ArgumentNullException(nameof(categories));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
        _teachers = teachers ?? throw new ArgumentNullException(nameof(teachers));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        // Next and Back only shift Step by one. The clamp keeps the value in range, and CanGoNext
        // and CanGoBack decide when the buttons are enabled.
        NextCommand = new RelayCommand(_ => Step++, _ => CanGoNext);
        BackCommand = new RelayCommand(_ => Step--, _ => CanGoBack);
        // ApplyAsync also re-checks CanApply itself, so a stale enabled button cannot start a
        // save.
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => CanApply);
        // Dismissing raises CloseRequested with false; only a completed save in ApplyAsync raises
        // it with true.
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
        SelectAllClassesCommand = new RelayCommand(_ => SetAllClassesSelected(true));
        DeselectAllClassesCommand = new RelayCommand(_ => SetAllClassesSelected(false));
        // The help service is resolved from App.Services at click time; if none is registered, the
        // null-conditional call makes the click do nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.teaching-assignment-wizard"));
    }

    /// <summary>
    /// Raised once the assignments are saved, so the teaching list can refresh behind the modal.
    /// </summary>
    public event EventHandler? AssignmentsCreated;

    /// <summary>
    /// Set by the host when the wizard has finished or been dismissed, so the modal can close.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// The employee the wizard was opened against, or <c>null</c> for an open search. Kept 0→null,
    /// matching the registration form's <c>PresetEmployeeId</c> rule.
    /// </summary>
    public long? PresetEmployeeId { get; }

    /// <summary>
    /// The class the assignment is being started from, when there is one. Selected up front,
    /// but not locked.
    /// </summary>
    public long? PreselectClassId { get; init; }

    /// <summary>
    /// Display text for the given teacher.
    /// </summary>
    public string TeacherName { get; }

    /// <summary>Whether the teacher picker should be shown for this wizard instance.</summary>
    public bool CanChooseTeacher => !IsTeacherPreset;

    /// <summary>
    /// The teacher the opening screen assigns the chosen classes to, or <c>null</c> to leave
    /// that to the per-class list.
    /// </summary>
    public EmployeeWithUserDto? DefaultTeacher
    {
        // The getter resolves the stored id against Teachers, so it returns null until
        // InitializeAsync fills that list. ApplyAsync passes the stored _defaultTeacherId, not
        // this getter's result, on to AssignmentsFor.
        get => Teachers.FirstOrDefault(t => t.EmployeeId == _defaultTeacherId);
        set
        {
            // Clearing the selection stores null, which leaves each row's own TeacherId as the
            // only source of a teacher in AssignmentsFor.
            _defaultTeacherId = value?.EmployeeId;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasTeacher));
            OnPropertyChanged(nameof(AssignedCount));
            OnPropertyChanged(nameof(PlanSummary));
            RaiseStepChanged();
        }
    }

    /// <summary>
    /// Counts ticked rows that will receive a teacher, either their own or the default one, and is
    /// worked out again on every read.
    /// </summary>
    public int AssignedCount => Classes.Count(c => c.IsSelected && (c.TeacherId ?? _defaultTeacherId) is not null);

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SelectAllClassesCommand { get; }
    public ICommand DeselectAllClassesCommand { get; }
    public ICommand OpenHelpCommand { get; }

    /// <summary>0 = subject, 1 = classes, 2 = confirm.</summary>
    public int Step
    {
        get => _step;
        private set
        {
            // A value of 3 is stored as 2. If the clamped value equals the current step,
            // SetFieldChanged reports no change and none of the notifications below fire.
            if (!SetFieldChanged(ref _step, Math.Clamp(value, 0, 2)))
                return;

            // The step flags and PlanSummary are computed from _step, so they have to be raised by
            // hand for the visible panel and the confirm text to follow.
            OnPropertyChanged(nameof(IsSubjectStep));
            OnPropertyChanged(nameof(IsClassStep));
            OnPropertyChanged(nameof(IsConfirmStep));
            OnPropertyChanged(nameof(PlanSummary));
            RaiseStepChanged();
        }
    }

    public bool IsSubjectStep => _step == 0;
    public bool IsClassStep => _step == 1;
    public bool IsConfirmStep => _step == 2;

    /// <summary>
    /// Step 0 needs a subject, step 1 needs at least one ticked class, and step 2 never moves on;
    /// on step 1 with no class ticked this gives false.
    /// </summary>
    public bool CanGoNext => !IsBusy && _step < 2 && (_step != 0 || HasSubject)
        && (_step != 1 || SelectedClassCount > 0);
    public bool CanGoBack => !IsBusy && _step > 0;
    /// <summary>
    /// Apply is only available on the confirm step, and it repeats the subject and class checks in
    /// case either changed after moving on.
    /// </summary>
    public bool CanApply => !IsBusy && IsConfirmStep && HasSubject && SelectedClassCount > 0;

    /// <summary>
    /// CanGoNext, CanGoBack and CanApply are raised for bindings, then WPF's CommandManager is
    /// asked to re-query command states so the buttons enable or disable to match.
    /// </summary>
    private void RaiseStepChanged()
    {
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanApply));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Whether the wizard creates a new subject rather than picking one from the
    /// catalog.</summary>
    public bool CreateNewSubject
    {
        get => _createNewSubject;
        set
        {
            // Switching mode changes both the subject id and the option that RefreshClassFlags
            // uses, so every row's badges are recomputed.
            if (!SetFieldChanged(ref _createNewSubject, value))
                return;
            OnPropertyChanged(nameof(UseExistingSubject));
            RefreshClassFlags();
            RaiseStepChanged();
        }
    }

    /// <summary>
    /// Setting this goes through CreateNewSubject, so the change logic and notifications live in
    /// one place.
    /// </summary>
    public bool UseExistingSubject
    {
        get => !_createNewSubject;
        set => CreateNewSubject = !value;
    }

    public string SubjectSearch
    {
        get => _subjectSearch;
        set
        {
            // A null search becomes empty, which shows the whole catalog; the filter reruns on
            // every set, even when the text did not change.
            SetField(ref _subjectSearch, value ?? string.Empty);
            ApplyCatalogFilter();
        }
    }

    public Subject? SelectedCatalogSubject
    {
        get => _selectedCatalogSubject;
        set
        {
            // A different pick changes which registrations and which option apply, so the class
            // flags are refreshed before the summary and command states.
            if (!SetFieldChanged(ref _selectedCatalogSubject, value))
                return;
            RefreshClassFlags();
            OnPropertyChanged(nameof(SubjectSummary));
            RaiseStepChanged();
        }
    }

    public Option? SelectedOption
    {
        get => _selectedOption;
        set
        {
            // The option is read by ChosenOptionId only in create mode, but the flags are
            // refreshed either way.
            if (!SetFieldChanged(ref _selectedOption, value))
                return;
            RefreshClassFlags();
            OnPropertyChanged(nameof(SubjectSummary));
            RaiseStepChanged();
        }
    }

    public SubjectCategory? SelectedCategory
    {
        get => _selectedCategory;
        // The category does not affect HasSubject or the summary, so nothing else is raised here.
        set => SetField(ref _selectedCategory, value);
    }

    public string NewSubjectCode
    {
        get => _newSubjectCode;
        set
        {
            // Code and title feed HasSubject, so the step commands are re-evaluated on every
            // keystroke.
            SetField(ref _newSubjectCode, value ?? string.Empty);
            OnPropertyChanged(nameof(SubjectSummary));
            RaiseStepChanged();
        }
    }

    public string NewSubjectTitle
    {
        get => _newSubjectTitle;
        set
        {
            SetField(ref _newSubjectTitle, value ?? string.Empty);
            OnPropertyChanged(nameof(SubjectSummary));
            RaiseStepChanged();
        }
    }

    public string NewGceCode
    {
        get => _newGceCode;
        set => SetField(ref _newGceCode, value ?? string.Empty);
    }

    /// <summary>
    /// Coefficient, total mark and GCE code are read only on save, for the new subject and its
    /// registration defaults.
    /// </summary>
    public int NewCoefficient
    {
        get => _newCoefficient;
        set => SetField(ref _newCoefficient, value);
    }

    public int NewTotalMark
    {
        get => _newTotalMark;
        set => SetField(ref _newTotalMark, value);
    }

    /// <summary>Whether enough has been chosen or entered to name a subject: a catalog pick,
    /// or a new subject's code, title and option.</summary>
    public bool HasSubject
    {
        get
        {
            // A catalog pick is enough here. In create mode, the category and GCE code stay
            // optional while code, title and option are required.
            if (!_createNewSubject)
                return _selectedCatalogSubject is not null;
            return !string.IsNullOrWhiteSpace(_newSubjectCode)
                && !string.IsNullOrWhiteSpace(_newSubjectTitle)
                && _selectedOption is not null;
        }
    }

    /// <summary>
    /// Null while nothing is chosen, which turns off the foreign-option flag in RefreshClassFlags.
    /// </summary>
    private long? ChosenOptionId => _createNewSubject ? _selectedOption?.Id : _selectedCatalogSubject?.OptionId;

    public string SubjectSummary
    {
        get
        {
            if (!HasSubject)
                return string.Empty;
            // The null-forgiving operators rely on the HasSubject check above. For example, code "
            // MTH ", title "Maths" and option code "A" give "MTH - Maths (A)".
            return _createNewSubject
                ? $"{_newSubjectCode.Trim()} - {_newSubjectTitle.Trim()} ({_selectedOption!.OptionCode})"
                : $"{_selectedCatalogSubject!.SubjectCode} - {_selectedCatalogSubject.SubjectTitle}";
        }
    }

    private void ApplyCatalogFilter()
    {
        // The source is _catalog, already limited to active subjects and sorted by title, so the
        // filtered list keeps that order; whitespace-only search text applies no filter.
        IEnumerable<Subject> src = _catalog;
        if (!string.IsNullOrWhiteSpace(_subjectSearch))
        {
            // Matches either title or code, ignoring case, so "bio" finds a subject titled
            // "Biology".
            src = src.Where(s =>
                s.SubjectTitle.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase) ||
                s.SubjectCode.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase));
        }

        CatalogSubjects.ReplaceAll(src.ToList());
    }

    /// <summary>
    /// Recounted on each read over every row, so it always matches the current ticks.
    /// </summary>
    public int SelectedClassCount => Classes.Count(c => c.IsSelected);

    /// <summary>Selected classes that already hold the chosen subject.</summary>
    public int AlreadyRegisteredCount => Classes.Count(c => c.IsSelected && c.AlreadyRegistered);

    /// <summary>Selected classes whose option is not this subject's option.</summary>
    public int ForeignOptionCount => Classes.Count(c => c.IsSelected && c.IsForeignOption);

    public bool MarkAsMainTeacher
    {
        get => _markAsMainTeacher;
        // Only the plan text depends on this flag; on save it is copied onto every assignment
        // made.
        set { SetField(ref _markAsMainTeacher, value); OnPropertyChanged(nameof(PlanSummary)); }
    }

    private void SetAllClassesSelected(bool selected)
    {
        // Every row is set first, then the totals are raised once at the end.
        foreach (var row in Classes)
        {
            row.IsSelected = selected;
        }

        RaiseClassSelectionChanged();
    }

    /// <summary>
    /// The counts and the plan are all derived from the rows, and CanGoNext and CanApply depend on
    /// SelectedClassCount, so the step commands are refreshed too.
    /// </summary>
    private void RaiseClassSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedClassCount));
        OnPropertyChanged(nameof(AlreadyRegisteredCount));
        OnPropertyChanged(nameof(ForeignOptionCount));
        OnPropertyChanged(nameof(PlanSummary));
        RaiseStepChanged();
    }

    /// <summary>
    /// Works out, for each class, whether the chosen subject is already there. Runs against
    /// what the school holds, not against the previous state of the selection, so ticking and
    /// unticking a class leaves the badges right. Classes outside the subject's option get
    /// flagged as well.
    /// </summary>
    private void RefreshClassFlags()
    {
        // A new subject has no id yet, so 0 is used, and no row can match an existing
        // registration; every selected class will then get a new one. A catalog mode with nothing
        // picked also gives 0.
        long subjectId = _createNewSubject ? 0 : _selectedCatalogSubject?.Id ?? 0;
        long? optionId = ChosenOptionId;

        foreach (var row in Classes)
        {
            // With class 7 and subject 12 stored under registration 40, the row gets 40;
            // RegistrationsFor then skips that class and AssignmentsFor reuses 40.
            row.ExistingRegistrationId = subjectId > 0 && _existingRegistrations.TryGetValue((row.ClassId, subjectId), out long regId)
                ? regId
                : null;
            // Rows are flagged only when an option is known and the class's option differs from
            // it.
            row.IsForeignOption = optionId.HasValue && row.OptionId != optionId.Value;
        }

        RaiseClassSelectionChanged();
    }

    public string PlanSummary
    {
        get
        {
            // The plan stays empty until a subject is named and at least one class is ticked.
            if (!HasSubject || SelectedClassCount == 0)
                return string.Empty;

            var lines = new List<string>();

            if (_createNewSubject)
                lines.Add(string.Format(_localization.Translate("TeachWizard_Plan_CreateSubject", "Create the subject {0}."), SubjectSummary));

            // With 5 classes ticked and 2 already holding the subject, this gives "Register it to
            // 3 class(es)." followed by the line about the 2 that are kept.
            int toRegister = SelectedClassCount - AlreadyRegisteredCount;
            if (toRegister > 0)
                lines.Add(string.Format(_localization.Translate("TeachWizard_Plan_Register", "Register it to {0} class(es)."), toRegister));

            if (AlreadyRegisteredCount > 0)
                lines.Add(string.Format(_localization.Translate("TeachWizard_Plan_Reuse", "{0} class(es) already have it; their existing registration is kept."), AlreadyRegisteredCount));

            int alreadyAssigned = Classes.Count(c => c.AlreadyHasTeacher);
            // Which teacher sentence appears depends on the rows' AlreadyHasTeacher count; the
            // all-classes sentence names the default teacher, or the given TeacherName when no
            // default is resolved.
            if (AssignedCount == 0)
                lines.Add(_localization.Translate("TeachWizard_Plan_NoTeacher", "No teacher is named yet, so nobody is assigned. The subject can be given a teacher later."));
            else if (alreadyAssigned == 0)
                lines.Add(string.Format(_localization.Translate("TeachWizard_Plan_Assign", "Assign {0} to all {1} class(es)."), DefaultTeacher?.FullName ?? TeacherName, SelectedClassCount));
            else
                lines.Add(string.Format(_localization.Translate("TeachWizard_Plan_AssignMixed", "Assign a teacher to {0} of the {1} class(es); {2} name their own."), AssignedCount, SelectedClassCount, alreadyAssigned));

            if (_markAsMainTeacher)
                lines.Add(_localization.Translate("TeachWizard_Plan_MainTeacher", "Mark them as the main teacher for each one."));

            if (ForeignOptionCount > 0)
                lines.Add(string.Format(_localization.Translate("TeachWizard_Plan_ForeignOption", "{0} of the classes are outside the subject's own option."), ForeignOptionCount));

            // Each Translate call passes a key and English fallback text, and the chosen lines are
            // joined one per line.
            return string.Join(Environment.NewLine, lines);
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Raising the step state here disables navigation and Apply for the whole of a load or
        // save.
        private set { SetField(ref _isBusy, value); RaiseStepChanged(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is computed, so it is raised together with the message.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public string? StatusMessage
    {
        get => _statusMessage;
        private set { SetField(ref _statusMessage, value); OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);

    /// <summary>The whole catalog, kept so the search box can filter it client-side.</summary>
    private List<Subject> _catalog = new();

    /// <summary>
    /// Built in InitializeAsync from every stored registration; it is read only by
    /// RefreshClassFlags.
    /// </summary>
    private Dictionary<(long ClassId, long SubjectId), long> _existingRegistrations = new();

    public ObservableRangeCollection<EmployeeWithUserDto> Teachers { get; } = new();

    public ObservableRangeCollection<Subject> CatalogSubjects { get; } = new();

    private string _subjectSearch = string.Empty;

    public ObservableRangeCollection<Option> Options { get; } = new();
    public ObservableRangeCollection<SubjectCategory> Categories { get; } = new();
    public ObservableRangeCollection<WizardClassRow> Classes { get; } = new();

    private string _newSubjectCode = string.Empty;
    private string _newSubjectTitle = string.Empty;
    private string _newGceCode = string.Empty;
    /// <summary>
    /// A new subject starts with coefficient 2 and total mark 20 until the user edits them.
    /// </summary>
    private int _newCoefficient = 2;
    private int _newTotalMark = 20;

    /// <summary>
    /// Must be awaited before the wizard is used; IsBusy stays true throughout, so the commands
    /// remain disabled. After the await, the collections are filled on the caller's synchronization
    /// context.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            // The fetches run one after another inside a single Task.Run. Inactive subjects,
            // options and classes are dropped, while categories, registrations and teachers are
            // kept as returned.
            var (catalog, options, categories, classes, regs, teachers) = await Task.Run(async () =>
            {
                var allSubjects = await _subjects.GetSubjectsAsync(schoolId);
                var catalog = allSubjects.Where(s => s.IsActive).ToList();
                var allOptions = await _options.GetOptionsAsync(schoolId);
                var options = allOptions.Where(o => o.IsActive).ToList();
                var categories = (await _categories.GetCategoriesAsync(schoolId)).ToList();
                var allClasses = await _classes.GetAllClassesWithOptionsAsync(schoolId);
                var classes = allClasses.Where(c => c.IsActive).ToList();
                var regs = await _registrations.GetAllDetailAsync(schoolId);
                var teachers = await _teachers.GetEmployeesAsync(schoolId);
                return (catalog, options, categories, classes, regs, teachers);
            });

            // Sorted once by title, so every later search result comes back in that order.
            _catalog = catalog.OrderBy(s => s.SubjectTitle, StringComparer.OrdinalIgnoreCase).ToList();

            // Grouping first keeps only the first id for a repeated (class, subject) pair, so
            // ToDictionary cannot throw on duplicates.
            _existingRegistrations = regs
                .GroupBy(r => (r.ClassId, r.SubjectId))
                .ToDictionary(g => g.Key, g => g.First().Id);

            Options.ReplaceAll(options.OrderBy(o => o.OptionCode, StringComparer.OrdinalIgnoreCase).ToList());
            Categories.ReplaceAll(categories);
            // Teachers is filled before DefaultTeacher is raised, so a preset employee id can
            // resolve to a listed teacher.
            Teachers.ReplaceAll(teachers.OrderBy(t => t.FullName, StringComparer.CurrentCultureIgnoreCase).ToList());
            OnPropertyChanged(nameof(DefaultTeacher));
            Classes.ReplaceAll(classes
                .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase)
                .Select(c =>
                {
                    var row = new WizardClassRow(c);
                    // Each row's SelectionChanged re-raises the totals, so ticking one box updates
                    // the counts, the plan and the command states.
                    row.SelectionChanged += (_, _) => RaiseClassSelectionChanged();
                    return row;
                })
                .ToList());

            // The preselected class is ticked only if it is among the active classes loaded;
            // otherwise it is ignored without any message.
            if (PreselectClassId is { } preselect)
            {
                var row = Classes.FirstOrDefault(c => c.ClassId == preselect);
                if (row is not null)
                    row.IsSelected = true;
            }

            // Filtering and flagging run only after every collection is filled, since the flags
            // read both Classes and _existingRegistrations.
            ApplyCatalogFilter();
            RefreshClassFlags();

            // Nothing to pick from yet — the school has no catalog, so start there.
            if (_catalog.Count == 0)
                CreateNewSubject = true;
        }
        catch (Exception ex)
        {
            // A load failure shows the exception's message and leaves the lists as far as they
            // were filled; the finally block still clears IsBusy.
            ErrorMessage = string.Format(_localization.Translate("TeachWizard_Error_Load", "Could not load the school's subjects: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called only after CanApply has passed, which makes the catalog pick non-null. Catalog mode
    /// copies that subject's category, coefficient and total mark, and create mode takes the form
    /// values, with no category when none is chosen or its id is not positive.
    /// </summary>
    private Defaults SubjectDefaults()
    {
        if (!_createNewSubject)
            return new Defaults(_selectedCatalogSubject!.CategoryId, _selectedCatalogSubject.Coefficient, _selectedCatalogSubject.TotalMark);

        return new Defaults(
            _selectedCategory is { Id: > 0 } c ? c.Id : null,
            _newCoefficient,
            _newTotalMark);
    }

    /// <summary>
    /// The registrations still to be made: one per selected class that does not already hold
    /// the subject. Reusing an existing one keeps that class's configured mark intact and
    /// keeps its identity, so re-running the wizard cannot strip a class of its subject.
    /// </summary>
    public static List<SubjectRegistration> RegistrationsFor(
        long schoolId, long subjectId, Defaults defaults, IEnumerable<WizardClassRow> chosen)
    {
        // Only rows with no ExistingRegistrationId get a registration. For example, 4 chosen
        // classes with 1 already registered give 3 active registrations that share the same
        // defaults; no chosen rows give an empty list.
        return chosen.Where(c => c.ExistingRegistrationId is null)
            .Select(c => new SubjectRegistration
            {
                SchoolId = schoolId,
                ClassId = c.ClassId,
                SubjectId = subjectId,
                CategoryId = defaults.CategoryId,
                Coefficient = defaults.Coefficient,
                TotalMark = defaults.TotalMark,
                IsActive = true,
            })
            .ToList();
    }

    /// <summary>
    /// The teaching assignments to make for the selected classes against the classes'
    /// resulting registrations. Classes with no teacher named anywhere get no row — an
    /// assignment needs a person, and this is not the place for placeholder teachers.
    /// </summary>
    public static List<SubjectTeacher> AssignmentsFor(
        long schoolId,
        long academicYearId,
        long? defaultEmployeeId,
        bool isMainTeacher,
        IEnumerable<WizardClassRow> chosen,
        IReadOnlyDictionary<long, long> newRegistrationIdByClass)
    {
        // For each chosen class, the registration is the existing one or else the newly inserted
        // one for that class id; a class with neither is skipped.
        var result = new List<SubjectTeacher>();

        foreach (var c in chosen)
        {
            long? registrationId = c.ExistingRegistrationId ?? (
                newRegistrationIdByClass.TryGetValue(c.ClassId, out long r) ? r : null);

            if (registrationId is null)
                continue;

            // The row's own TeacherId wins over the default. With TeacherId 9 and default 3 the
            // assignment uses 9; with both null the class gets no assignment.
            long? employeeId = c.TeacherId ?? defaultEmployeeId;
            if (employeeId is null)
                continue;

            result.Add(new SubjectTeacher
            {
                SchoolId = schoolId,
                AcademicYearId = academicYearId,
                ClassId = c.ClassId,
                SubjectRegistrationId = registrationId.Value,
                EmployeeId = employeeId.Value,
                IsMainTeacher = isMainTeacher,
            });
        }

        return result;
    }

    private async Task ApplyAsync()
    {
        // Repeats the command guard because the save can be reached while the button state is
        // stale.
        if (!CanApply)
            return;

        // The busy flag goes up before any work, and old messages are cleared so a previous result
        // or error does not linger.
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;
            // The selected rows are captured once, so ticks changed during the awaits below do not
            // alter which classes are saved.
            var chosen = Classes.Where(c => c.IsSelected).ToList();

            long subjectId;
            if (_createNewSubject)
            {
                var code = _newSubjectCode.Trim();
                // The trimmed code is checked against the school's catalog. On a match only the
                // error is shown and nothing is saved, and the finally block still clears IsBusy.
                if (await _subjects.SubjectCodeExistsAsync(schoolId, code))
                {
                    ErrorMessage = string.Format(
                        _localization.Translate("TeachWizard_Error_DuplicateCode", "A subject with the code {0} is already in this school's catalog."),
                        code);
                    return;
                }

                // The returned id becomes the subject id for the registrations. HasSubject
                // guaranteed an option, and blank GCE text is stored as null.
                subjectId = await _subjects.InsertSubjectAsync(schoolId, new Subject
                {
                    SchoolId = schoolId,
                    OptionId = _selectedOption!.Id,
                    CategoryId = _selectedCategory is { Id: > 0 } c ? c.Id : null,
                    SubjectCode = code,
                    SubjectTitle = _newSubjectTitle.Trim(),
                    GceCode = string.IsNullOrWhiteSpace(_newGceCode) ? null : _newGceCode.Trim(),
                    Coefficient = _newCoefficient,
                    TotalMark = _newTotalMark,
                    IsActive = true,
                });
            }
            else
            {
                subjectId = _selectedCatalogSubject!.Id;
            }

            var defaults = SubjectDefaults();
            var registrations = RegistrationsFor(schoolId, subjectId, defaults, chosen);

            // When every chosen class already holds the subject, the batch call is skipped and no
            // registrations are added.
            var inserted = registrations.Count == 0
                ? new List<SubjectRegistration>()
                : await _registrations.BatchInsertAsync(schoolId, registrations);

            // Maps each class to its new registration id from what BatchInsertAsync returned, for
            // AssignmentsFor to use where no existing registration applies.
            var produced = inserted.ToDictionary(r => r.ClassId, r => r.Id);

            var assignments = AssignmentsFor(
                schoolId, yearId, _defaultTeacherId, _markAsMainTeacher, chosen, produced);

            // InsertAsync has no duplicate guard — skip the exact repeats rather than erroring
            // or saying the teaching was "done" when not one row was saved.
            int assigned = 0;
            int alreadyAssigned = 0;
            foreach (var assignment in assignments)
            {
                // Each assignment is checked and inserted one at a time; a pair of registration
                // and employee that already exists is counted instead of inserted.
                if (await _teachers.ExistsAsync(schoolId, assignment.SubjectRegistrationId, assignment.EmployeeId))
                    alreadyAssigned++;
                else
                {
                    await _teachers.InsertAsync(schoolId, assignment);
                    assigned++;
                }
            }

            // The registered figure is the number of new registrations, not the ticked classes.
            // With 5 ticked, 2 already registered and 5 assignments of which 1 existed, this reads
            // "3 class(es) registered, 4 teaching assignment(s) made. 1 were already theirs."
            StatusMessage = assignments.Count == 0
                ? string.Format(_localization.Translate("TeachWizard_Result_NoTeacher", "{0} class(es) registered. No teacher assigned yet."), inserted.Count)
                : string.Format(_localization.Translate("TeachWizard_Result", "{0} class(es) registered, {1} teaching assignment(s) made."), inserted.Count, assigned);

            if (alreadyAssigned > 0)
                StatusMessage += " " + string.Format(_localization.Translate("TeachWizard_Result_AlreadyAssigned", "{0} were already theirs."), alreadyAssigned);

            // The list is told to refresh before the modal is asked to close with true. Any
            // exception instead reaches the catch, so the wizard stays open showing the message.
            AssignmentsCreated?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_localization.Translate("TeachWizard_Error_Apply", "Could not finish the assignment: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The registration defaults taken from the chosen or the new subject.</summary>
    public sealed record Defaults(long? CategoryId, int Coefficient, int? TotalMark);
}
