/*
 * Drives a four-step window for creating a class: the user enters the class, picks subjects and
 * fees (optionally pre-filled from an existing class), reviews a plain-language plan, then
 * applies. InitializeAsync must run first to fill the option, class, subject and fee lists for the
 * current school. After that, the copy selectors and the rows' selection events keep the counts
 * and the plan text up to date. Nothing is written until ApplyAsync, which inserts the class and
 * uses the new id to register the selected subjects. It then writes each selected fee for the
 * current academic year and finally raises ClassCreated and CloseRequested.
 */
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.ViewModels.Forms;

// A class is only usable once subjects are registered and fees are set for it.
// This wizard does the whole job in one pass: it creates the class, registers
// the subjects and sets the fees, and nothing is saved before the user applies.

public sealed class ClassSetupWizardViewModel : ViewModelBase
{
    /// <summary>
    /// The repositories and context are set once by the constructor, which rejects any null. Every
    /// read and write below takes the school id from _schoolContext at the moment of the call
    /// rather than keeping a copy.
    /// </summary>
    private readonly IClassRepository _classes;
    private readonly IOptionRepository _options;
    private readonly ISubjectRepository _subjects;
    private readonly ISubjectRegistrationRepository _registrations;
    private readonly IFeeRepository _fees;
    private readonly ISchoolFeeRepository _schoolFees;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    /// <summary>
    /// Holds active options only, ordered by option code. The chosen one supplies Class.OptionId
    /// and the code shown in ClassSummary.
    /// </summary>
    public ObservableRangeCollection<Option> Options { get; } = new();

    /// <summary>
    /// InitializeAsync fills this with the placeholder entry first, then the same ordered list as
    /// SourceClasses.
    /// </summary>
    public ObservableRangeCollection<ClassesWithOptions> NextClasses { get; } = new();

    // Every active class in the school, sorted by class code, to copy
    // subjects or fees from.
    public ObservableRangeCollection<ClassesWithOptions> SourceClasses { get; } = new();

    /// <summary>
    /// Holds one row per active subject in the catalog, sorted by title. Each row's
    /// SelectionChanged handler refreshes the subject totals and the plan.
    /// </summary>
    public ObservableRangeCollection<WizardSubjectRow> Subjects { get; } = new();
    /// <summary>
    /// Holds every fee of the school, sorted by name; unlike subjects, fees are not filtered on an
    /// active flag.
    /// </summary>
    public ObservableRangeCollection<WizardFeeRow> Fees { get; } = new();

    public ClassSetupWizardViewModel(
        IClassRepository classes,
        IOptionRepository options,
        ISubjectRepository subjects,
        ISubjectRegistrationRepository registrations,
        IFeeRepository fees,
        ISchoolFeeRepository schoolFees,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
        _fees = fees ?? throw new ArgumentNullException(nameof(fees));
        _schoolFees = schoolFees ?? throw new ArgumentNullException(nameof(schoolFees));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        // Step clamps to 0..3, so these plain increments cannot leave the range. The CanGoNext and
        // CanGoBack guards stop them at the ends and keep the user on the class step until
        // HasClass holds.
        NextCommand = new RelayCommand(_ => Step++, _ => CanGoNext);
        BackCommand = new RelayCommand(_ => Step--, _ => CanGoBack);
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => CanApply);
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));

        // SetAll refreshes both the subject and the fee totals, whichever list it changed.
        SelectAllSubjectsCommand = new RelayCommand(_ => SetAll(Subjects, true));
        DeselectAllSubjectsCommand = new RelayCommand(_ => SetAll(Subjects, false));
        SelectAllFeesCommand = new RelayCommand(_ => SetAll(Fees, true));
        DeselectAllFeesCommand = new RelayCommand(_ => SetAll(Fees, false));

        // The help service is looked up each time the command runs; if none is registered, the
        // null-conditional call makes the command do nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.class-setup-wizard"));
    }

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SelectAllSubjectsCommand { get; }
    public ICommand DeselectAllSubjectsCommand { get; }
    public ICommand SelectAllFeesCommand { get; }
    public ICommand DeselectAllFeesCommand { get; }

    // Opens the help page of the class setup wizard.
    public ICommand OpenHelpCommand { get; }

    // ------------------------------------------------------------------
    // The steps. 0 = the class, 1 = subjects, 2 = fees, 3 = the confirmation.
    // ------------------------------------------------------------------
    private int _step;

    public int Step
    {
        get => _step;
        private set
        {
            // The value is clamped before it is compared: Step++ at step 3 gives 4, which clamps
            // back to 3, equals the current value, and returns before any notification is raised.
            if (!SetFieldChanged(ref _step, Math.Clamp(value, 0, 3))) return;

            // The step flags and PlanSummary are all computed from _step, so each needs its own
            // notification. Re-reading PlanSummary here means the confirmation page shows current
            // values on arrival.
            OnPropertyChanged(nameof(IsClassStep));
            OnPropertyChanged(nameof(IsSubjectStep));
            OnPropertyChanged(nameof(IsFeeStep));
            OnPropertyChanged(nameof(IsConfirmStep));
            OnPropertyChanged(nameof(PlanSummary));
            RaiseStepChanged();
        }
    }

    public bool IsClassStep => _step == 0;
    public bool IsSubjectStep => _step == 1;
    public bool IsFeeStep => _step == 2;
    public bool IsConfirmStep => _step == 3;

    /// <summary>
    /// Example: on step 0 with an empty class code, HasClass is false and Next stays disabled. From
    /// step 1 on, only the busy state and the upper bound of 3 matter.
    /// </summary>
    public bool CanGoNext => !IsBusy && _step < 3 && (_step != 0 || HasClass);
    public bool CanGoBack => !IsBusy && _step > 0;
    /// <summary>
    /// Apply is allowed only on the confirmation step and rechecks HasClass there.
    /// </summary>
    public bool CanApply => !IsBusy && IsConfirmStep && HasClass;

    private void RaiseStepChanged()
    {
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanApply));
        // Asks WPF to re-evaluate every command's CanExecute, so button states follow the new
        // step, busy flag or class fields.
        CommandManager.InvalidateRequerySuggested();
    }

    // ------------------------------------------------------------------
    // Step 1 - The class itself.
    // ------------------------------------------------------------------
    private string _classCode = string.Empty;
    private string _className = string.Empty;
    private Option _selectedOption;

    public string ClassCode
    {
        get => _classCode;
        set
        {
            // A null from the binding is stored as empty, so HasClass and the trims never see
            // null. ClassSummary and the navigation guards are raised even when the value did not
            // change.
            SetField(ref _classCode, value ?? string.Empty);
            OnPropertyChanged(nameof(ClassSummary));
            RaiseStepChanged();
        }
    }

    public string ClassName
    {
        get => _className;
        set
        {
            SetField(ref _className, value ?? string.Empty);
            OnPropertyChanged(nameof(ClassSummary));
            RaiseStepChanged();
        }
    }

    public Option SelectedOption
    {
        get => _selectedOption;
        set
        {
            SetField(ref _selectedOption, value);
            OnPropertyChanged(nameof(ClassSummary));
            RaiseStepChanged();
        }
    }

    private ClassesWithOptions _selectedNextClass;

    // The first choice (ClassId 0) is the translated "no further class",
    // which leaves Class.NextClassId null.
    public ClassesWithOptions SelectedNextClass
    {
        get => _selectedNextClass;
        set => SetField(ref _selectedNextClass, value);
    }

    /// <summary>
    /// The code is judged after trimming: "  6A  " becomes "6A", length 2, and passes, while an
    /// eleven-character trimmed code fails and blocks both Next and Apply. The name only needs one
    /// non-space character, and an option must be chosen.
    /// </summary>
    public bool HasClass =>
        !string.IsNullOrWhiteSpace(_classCode)
        && _classCode.Trim().Length <= 10
        && !string.IsNullOrWhiteSpace(_className)
        && _selectedOption is not null;

    /// <summary>
    /// Stays empty until the class is valid; otherwise it reads, for example, "6A - Sixth A (SCI)",
    /// built from the trimmed code and name plus the option code. It feeds the plan and the result
    /// message.
    /// </summary>
    public string ClassSummary => HasClass
        ? $"{_classCode.Trim()} - {_className.Trim()} ({_selectedOption.OptionCode})"
        : string.Empty;

    // ------------------------------------------------------------------
    // Step 2 - Subjects. Copying from another class first, then hand tweaks:
    // picking a class pre-fills the rows, it does not lock them.
    // ------------------------------------------------------------------
    private ClassesWithOptions _subjectSource;

    public ClassesWithOptions SubjectSource
    {
        get => _subjectSource;
        set
        {
            // Choosing the same class again does nothing. A new choice starts a copy that is not
            // awaited, so the setter returns at once and the rows fill in when the read completes.
            if (!SetFieldChanged(ref _subjectSource, value)) return;
            CopySubjectsFromAsync(value);
        }
    }

    private ClassesWithOptions _feeSource;

    public ClassesWithOptions FeeSource
    {
        get => _feeSource;
        set
        {
            if (!SetFieldChanged(ref _feeSource, value)) return;
            CopyFeesFromAsync(value);
        }
    }

    private async Task CopySubjectsFromAsync(ClassesWithOptions source)
    {
        using var busy = Busy.Begin();

        // A cleared selection (null) leaves the rows as they are.
        if (source is null) return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // The read runs on a worker thread, and the await returns control to the calling
            // thread before the template changes the rows.
            var copied = await Task.Run(() => _registrations.GetByClassDetailAsync(schoolId, source.ClassId));
            ApplySubjectTemplate(Subjects, copied);
            RaiseSubjectsChanged();
        }
        catch (Exception ex)
        {
            // A failed read leaves the current rows untouched and only sets the error text.
            ErrorMessage = string.Format(
                _localization.Translate("ClassWizard_Error_CopySubjects", "Could not read that class's subjects: {0}"), ex.Message);
        }
    }

    private async Task CopyFeesFromAsync(ClassesWithOptions source)
    {
        using var busy = Busy.Begin();

        if (source is null) return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            // Fees are copied only from the source class's settings for the current academic year.
            // A class whose fees are set only in other years therefore matches nothing, and every
            // fee row ends up deselected.
            var copied = await Task.Run(() => _schoolFees.GetByClassAsync(schoolId, source.ClassId, yearId));
            ApplyFeeTemplate(Fees, copied);
            RaiseFeesChanged();
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("ClassWizard_Error_CopyFees", "Could not read that class's fees: {0}"), ex.Message);
        }
    }

    // PURE, no I/O: pre-fill the editable rows from a class's existing
    // subjects/fees, matched by id. A matched row takes the copied values;
    // every other row is deselected.
    public static void ApplySubjectTemplate(
        IEnumerable<WizardSubjectRow> rows, IEnumerable<SubjectRegistrationDetailDto> source)
    {
        // Inactive registrations are dropped, and if a subject appears more than once the first
        // entry wins. For example, two active rows for SubjectId 7 with coefficients 2 then 3 give
        // the wizard row a coefficient of 2.
        var byId = source.Where(r => r.IsActive)
                         .GroupBy(r => r.SubjectId)
                         .ToDictionary(g => g.Key, g => g.First());

        foreach (var row in rows)
        {
            if (byId.TryGetValue(row.SubjectId, out var match))
            {
                row.IsSelected = true;
                row.Coefficient = match.Coefficient;
                row.TotalMark = match.TotalMark;
            }
            else
            {
                // An unmatched row is only deselected: its coefficient and total mark keep
                // whatever values they had, and those values count again if the user ticks the
                // row.
                row.IsSelected = false;
            }
        }
    }

    public static void ApplyFeeTemplate(IEnumerable<WizardFeeRow> rows, IEnumerable<SchoolFee> source)
    {
        // There is no active filter here: every fee set for the source class is considered, and
        // the first one is kept when a FeeId repeats.
        var byId = source.GroupBy(f => f.FeeId).ToDictionary(g => g.Key, g => g.First());

        foreach (var row in rows)
        {
            if (byId.TryGetValue(row.FeeId, out var match))
            {
                row.IsSelected = true;
                row.Amount = match.FeeAmount;
                row.IsCompulsory = match.IsCompulsory;
            }
            else
            {
                row.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Both totals are recomputed on every read, and only selected rows count, so a deselected
    /// row's coefficient never enters the plan.
    /// </summary>
    public int SelectedSubjectCount => Subjects.Count(s => s.IsSelected);
    public int TotalCoefficient => Subjects.Where(s => s.IsSelected).Sum(s => s.Coefficient);

    private void RaiseSubjectsChanged()
    {
        OnPropertyChanged(nameof(SelectedSubjectCount));
        OnPropertyChanged(nameof(TotalCoefficient));
        OnPropertyChanged(nameof(PlanSummary));
    }

    public int SelectedFeeCount => Fees.Count(f => f.IsSelected);
    /// <summary>
    /// Only fees that are both selected and compulsory are summed: selected fees of 500
    /// (compulsory), 300 (compulsory) and 200 (optional) give 800.
    /// </summary>
    public long CompulsoryTotal => Fees.Where(f => f.IsSelected && f.IsCompulsory).Sum(f => f.Amount);

    private void RaiseFeesChanged()
    {
        OnPropertyChanged(nameof(SelectedFeeCount));
        OnPropertyChanged(nameof(CompulsoryTotal));
        OnPropertyChanged(nameof(PlanSummary));
    }

    /// <summary>
    /// Works for either row list through IWizardSelectableRow, and raises both sets of totals so
    /// one method serves both lists.
    /// </summary>
    private void SetAll<T>(IEnumerable<T> rows, bool selected) where T : IWizardSelectableRow
    {
        foreach (var row in rows) row.IsSelected = selected;
        RaiseSubjectsChanged();
        RaiseFeesChanged();
    }

    // ------------------------------------------------------------------
    // Step 4 - What is about to be done. Plain sentences, all translated.
    // ------------------------------------------------------------------
    public string PlanSummary
    {
        get
        {
            // With no valid class the confirmation page shows nothing, and CanApply keeps Apply
            // disabled for the same reason.
            if (!HasClass) return string.Empty;

            var lines = new List<string>
            {
                string.Format(_localization.Translate("ClassWizard_Plan_CreateClass", "Create the class {0}."), ClassSummary)
            };

            // Selecting no subjects or no fees is allowed; the plan says so instead of blocking
            // Apply.
            if (SelectedSubjectCount > 0)
                lines.Add(string.Format(_localization.Translate("ClassWizard_Plan_Subjects", "Register {0} subject(s) against it, {1} coefficient in all."), SelectedSubjectCount, TotalCoefficient));
            else
                lines.Add(_localization.Translate("ClassWizard_Plan_NoSubjects", "No subjects: no mark can be entered for this class until some are registered."));

            if (SelectedFeeCount > 0)
                lines.Add(string.Format(_localization.Translate("ClassWizard_Plan_Fees", "Set {0} fee(s), {1} of it compulsory."), SelectedFeeCount, CompulsoryTotal));
            else
                lines.Add(_localization.Translate("ClassWizard_Plan_NoFees", "No fees: nothing can be collected for this class until some are set."));

            // Each sentence goes on its own line, ordered class, subjects, fees, the same order in
            // which ApplyAsync writes them.
            return string.Join(Environment.NewLine, lines);
        }
    }

    // ------------------------------------------------------------------
    // Shell integration.
    // ------------------------------------------------------------------
    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        // Every busy change re-raises the navigation guards, so Next, Back and Apply are disabled
        // while loading or saving.
        private set { SetField(ref _isBusy, value); RaiseStepChanged(); }
    }

    private string _errorMessage;

    public string ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from this text, so setting it to null or empty hides the error.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    // What earlier apply attempts already wrote, so a retry after a failure continues from there.
    private long? _createdClassId;
    private int? _registeredCount;
    private readonly HashSet<long> _writtenFeeIds = new();

    private string _statusMessage;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// Raised only after every write in ApplyAsync has succeeded, and before CloseRequested.
    /// CloseRequested carries true after a successful apply and false from the close command.
    /// </summary>
    public event EventHandler ClassCreated;
    public event EventHandler<bool> CloseRequested;

    // ------------------------------------------------------------------
    // Loading: the catalogs the wizard picks from.
    // ------------------------------------------------------------------
    public async Task InitializeAsync()
    {
        // The busy flag disables navigation and Apply until the catalogs are in place, and the
        // finally block clears it even if loading fails.
        IsBusy = true;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // The four reads run one after another on a worker thread and come back as a tuple.
            // The collections are filled only after the await, on the calling thread, and none of
            // them is touched if any read throws.
            var data = await Task.Run(async () =>
            {
                var options = (await _options.GetOptionsAsync(schoolId)).Where(o => o.IsActive).ToList();
                var catalog = (await _subjects.GetSubjectsAsync(schoolId)).Where(s => s.IsActive).ToList();
                var classes = (await _classes.GetAllClassesWithOptionsAsync(schoolId)).Where(c => c.IsActive).ToList();
                var fees = await _fees.GetFeesBySchoolAsync(schoolId);
                return (options, catalog, classes, fees);
            });

            Options.ReplaceAll(data.options.OrderBy(o => o.OptionCode, StringComparer.OrdinalIgnoreCase).ToList());

            // Sorted by class code so a class is easy to find in the lists.
            var ordered = data.classes
                .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Inactive classes never appear here, so they can be neither a copy source nor a next
            // class.
            SourceClasses.ReplaceAll(ordered);

            // "Next class" offers every existing class plus an empty,
            // translated "no further class" choice for the last class up.
            NextClasses.ReplaceAll(new[]
            {
                new ClassesWithOptions { ClassId = 0, ClassName = _localization.Translate("ClassWizard_NextClass_None", "no further class") }
            }.Concat(ordered).ToList());
            // The placeholder with ClassId 0 comes first, so the default next class is none.
            // ApplyAsync turns a ClassId of 0 or below, or no selection at all, into a null
            // NextClassId.
            SelectedNextClass = NextClasses.FirstOrDefault();

            Subjects.ReplaceAll(data.catalog.OrderBy(s => s.SubjectTitle, StringComparer.OrdinalIgnoreCase).Select(s =>
            {
                var row = new WizardSubjectRow(s);
                // Each row reports its own selection toggles, which keeps the counts and the plan
                // current without the view model re-scanning on every click.
                row.SelectionChanged += (_, _) => RaiseSubjectsChanged();
                return row;
            }).ToList());

            Fees.ReplaceAll(data.fees.OrderBy(f => f.FeeName, StringComparer.OrdinalIgnoreCase).Select(f =>
            {
                var row = new WizardFeeRow(f);
                row.SelectionChanged += (_, _) => RaiseFeesChanged();
                return row;
            }).ToList());

            // Raised once after both lists are replaced, so the totals and the plan reflect the
            // freshly loaded rows.
            RaiseSubjectsChanged();
            RaiseFeesChanged();
        }
        catch (Exception ex)
        {
            // On failure the lists keep whatever they held before, and only the error text is set.
            ErrorMessage = string.Format(
                _localization.Translate("ClassWizard_Error_Load", "Could not load the school's catalogs: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------
    // Apply: ONE pass, in order - the class first (its id is needed by
    // everything below), then the subjects registered against it, then the
    // fees set for it.
    // ------------------------------------------------------------------

    // PURE conversions - the wizard's own rows to the rows the repositories
    // write, with one SchoolId on every row.
    public static List<SubjectRegistration> RegistrationsFor(
        long schoolId, long classId, IEnumerable<WizardSubjectRow> rows)
    {
        // Only selected rows are converted. Every registration is written as active, with the
        // row's category, coefficient and total mark.
        return rows.Where(r => r.IsSelected)
                   .Select(r => new SubjectRegistration
                   {
                       SchoolId = schoolId,
                       ClassId = classId,
                       SubjectId = r.SubjectId,
                       CategoryId = r.CategoryId,
                       Coefficient = r.Coefficient,
                       TotalMark = r.TotalMark,
                       IsActive = true
                   })
                   .ToList();
    }

    public static List<SchoolFee> SchoolFeesFor(
        long schoolId, long academicYearId, long classId, IEnumerable<WizardFeeRow> rows)
    {
        // Every fee row is tied to the given academic year; ApplyAsync passes the current year, so
        // the fees apply to that year only.
        return rows.Where(r => r.IsSelected)
                   .Select(r => new SchoolFee
                   {
                       SchoolId = schoolId,
                       AcademicYearId = academicYearId,
                       ClassId = classId,
                       FeeId = r.FeeId,
                       FeeAmount = r.Amount,
                       IsCompulsory = r.IsCompulsory
                   })
                   .ToList();
    }

    private async Task ApplyAsync()
    {
        // Returns early if the command runs after the step, the busy state or the class fields
        // have made Apply unavailable.
        if (!CanApply) return;

        IsBusy = true;
        // Old error and status texts are cleared so that the message shown belongs to this
        // attempt.
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            // The class goes in first because its new id is written into every registration and
            // fee. The code and name are trimmed exactly as HasClass judged them.
            var classId = _createdClassId ??= await _classes.InsertClassAsync(schoolId, new Class
            {
                SchoolId = schoolId,
                OptionId = _selectedOption.Id,
                ClassCode = _classCode.Trim(),
                ClassName = _className.Trim(),
                NextClassId = _selectedNextClass is { ClassId: > 0 } next ? next.ClassId : null,
                IsActive = true
            });

            if (_registeredCount is null)
            {
                var registrations = RegistrationsFor(schoolId, classId, Subjects);
                // An empty selection skips the batch call. The reported subject count comes from the
                // list the batch insert returns, not from the number requested.
                var registered = registrations.Count == 0
                    ? new List<SubjectRegistration>()
                    : await _registrations.BatchInsertAsync(schoolId, registrations);
                _registeredCount = registered.Count;
            }

            var fees = SchoolFeesFor(schoolId, yearId, classId, Fees);

            // Fees are written one call at a time and counted as each succeeds. If a call throws,
            // the remaining fees are not written and the catch shows the error.
            foreach (var fee in fees)
            {
                if (_writtenFeeIds.Contains(fee.FeeId)) continue;
                await _schoolFees.InsertSchoolFeeAsync(schoolId, fee);
                _writtenFeeIds.Add(fee.FeeId);
            }
            var written = _writtenFeeIds.Count;

            // Uses ClassSummary, which still describes the inserted class because the class fields
            // have not changed during the apply.
            StatusMessage = string.Format(
                _localization.Translate("ClassWizard_Result", "{0} created with {1} subject(s) and {2} fee(s)."),
                ClassSummary, _registeredCount, written);

            ClassCreated?.Invoke(this, EventArgs.Empty);
            // Passing true tells the host that the wizard is closing after a successful apply.
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            // The message carries the exception text from whichever write failed, and neither
            // event is raised.
            ErrorMessage = string.Format(
                _localization.Translate("ClassWizard_Error_Apply", "Could not finish setting the class up: {0}"), ex.Message);
        }
        finally
        {
            // Cleared in every case so the buttons come back after either outcome.
            IsBusy = false;
        }
    }
}
