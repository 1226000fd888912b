/*
 * Drives a dialog that copies one class's subject registrations, with editable coefficient and
 * total mark, into another class of the same school. LoadAsync must run first: it fills Subjects
 * from the source class and TargetClasses from every other class. Picking a target starts
 * RefreshTargetStateAsync, which flags rows already registered there and re-ticks the rest.
 * CloneAsync then batch-inserts the ticked, unflagged rows. Each row's PropertyChanged is routed
 * to RaiseSelectionChanged so AllSelected, SelectedCountLabel and CanClone stay current, and
 * CloseRequested asks the host to close.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class CloneSubjectsViewModel : ViewModelBase
{
    private readonly ISubjectRegistrationRepository _regRepo;
    private readonly IClassRepository _classRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly ClassesWithOptions _sourceClass;

    public ObservableCollection<CloneSubjectRow> Subjects { get; } = new();
    public ObservableCollection<ClassesWithOptions> TargetClasses { get; } = new();
    public string SourceClassName => _sourceClass.ClassName;

    private ClassesWithOptions? _selectedTargetClass;
    public ClassesWithOptions? SelectedTargetClass
    {
        get => _selectedTargetClass;
        // The refresh runs on every assignment, even of the same class, because SetField's result
        // is ignored. Its task is discarded, so the setter returns before the lookup finishes, and
        // RefreshTargetStateAsync reports its own failures through ErrorMessage.
        set { SetField(ref _selectedTargetClass, value); OnPropertyChanged(nameof(HasTargetClass)); _ = RefreshTargetStateAsync(); }
    }

    public bool HasTargetClass => _selectedTargetClass != null;

    /// <summary>True once the user has cloned at least one subject (drives the caller's
    /// auto-refresh on dialog close).</summary>
    public bool AnyCloned { get; private set; }

    private bool _isBusy;
    private string? _statusMessage;
    private string? _errorMessage;

    /// <summary>
    /// CanClone depends on IsBusy, so it is re-notified here. IsEmpty is not, and is raised only in
    /// LoadAsync's finally block.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { SetField(ref _isBusy, value); OnPropertyChanged(nameof(CanClone)); } }
    public string? StatusMessage { get => _statusMessage; set => SetField(ref _statusMessage, value); }
    public string? ErrorMessage { get => _errorMessage; set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsEmpty => Subjects.Count == 0 && !IsBusy;

    public ICommand CloneCommand { get; }
    public ICommand ToggleSelectAllCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// A row that is ticked but flagged as already in the target never counts, so cloning needs at
    /// least one new subject and a chosen target.
    /// </summary>
    public bool CanClone =>
        !IsBusy && _selectedTargetClass != null && Subjects.Any(s => s.IsSelected && !s.IsAlreadyInTarget);

    public CloneSubjectsViewModel(
        ISubjectRegistrationRepository regRepo,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        ClassesWithOptions sourceClass)
    {
        _regRepo = regRepo ?? throw new ArgumentNullException(nameof(regRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _sourceClass = sourceClass ?? throw new ArgumentNullException(nameof(sourceClass));

        CloneCommand = new AsyncRelayCommand(_ => CloneAsync(), _ => CanClone);
        ToggleSelectAllCommand = new RelayCommand(
            _ => ToggleSelectAll(),
            _ => Selectable.Any());
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        // The help service is resolved from App.Services only when the command runs. If it is not
        // registered, the null-conditional call makes the command do nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.clone-subjects"));

        StatusMessage = _localization.Translate("CloneSubj_Status_Ready", "Ready.");
    }

    /// <summary>
    /// Rows flagged as already in the target are left out, so select-all never ticks them and the
    /// toggle command is disabled when every row is flagged.
    /// </summary>
    private IEnumerable<CloneSubjectRow> Selectable => Subjects.Where(s => !s.IsAlreadyInTarget);

    public bool AllSelected
    {
        get
        {
            var selectable = Selectable.ToList();
            // An empty selectable set yields false. For example, with 3 selectable rows and 2
            // ticked this is false and the toggle ticks all 3; once all 3 are ticked, the toggle
            // unticks them all.
            return selectable.Count > 0 && selectable.All(s => s.IsSelected);
        }
    }

    /// <summary>
    /// The first number counts only ticked, unflagged rows, while the second counts every row
    /// including flagged ones. For example, with 5 subjects, 2 already in the target and the other
    /// 3 ticked, the label reads "3 of 5 selected".
    /// </summary>
    public string SelectedCountLabel =>
        string.Format(_localization.Translate("CloneSubj_Selected_Count", "{0} of {1} selected"),
            Subjects.Count(s => s.IsSelected && !s.IsAlreadyInTarget), Subjects.Count);

    private void ToggleSelectAll()
    {
        var target = !AllSelected;
        foreach (var row in Selectable.ToList()) row.IsSelected = target;
        // Each row change already raises these through OnRowPropertyChanged.
        // InvalidateRequerySuggested then makes WPF re-query every command's CanExecute, including
        // CloneCommand.
        RaiseSelectionChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(CanClone));
        OnPropertyChanged(nameof(SelectedCountLabel));
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Coefficient and total mark edits are ignored here because none of the aggregate
        // properties depend on them.
        if (e.PropertyName is nameof(CloneSubjectRow.IsSelected) or nameof(CloneSubjectRow.IsAlreadyInTarget))
            RaiseSelectionChanged();
    }

    /// <summary>
    /// Loads the source class's current subject registrations (with their effective coefficient and
    /// total mark — global Subject values merged with any per-class override) and every other class in
    /// the school as a possible target.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Both queries start before the await, so they run concurrently. Reading .Result
            // afterwards does not block because WhenAll has already completed both tasks.
            var regTask = _regRepo.GetByClassDetailAsync(schoolId, _sourceClass.ClassId);
            var classesTask = _classRepo.GetAllClassesWithOptionsAsync(schoolId);
            await Task.WhenAll(regTask, classesTask);

            // Old rows are unhooked before Clear so a reload does not leave handlers on discarded
            // rows.
            foreach (var old in Subjects)
                old.PropertyChanged -= OnRowPropertyChanged;
            Subjects.Clear();
            // New rows start ticked with both target flags false. LoadAsync does not call
            // RefreshTargetStateAsync, so flags are computed only when SelectedTargetClass is
            // assigned.
            foreach (var d in regTask.Result)
            {
                var row = new CloneSubjectRow(d);
                row.PropertyChanged += OnRowPropertyChanged;
                Subjects.Add(row);
            }

            TargetClasses.Clear();
            // Clone-to-other-class is intentionally unrestricted — not by option (an A1 class may
            // receive A2 subjects) and not by sibling status (clone-to-sibling is allowed).  Only
            // the source class itself is excluded, defensively.
            foreach (var c in classesTask.Result.Where(c => c.ClassId != _sourceClass.ClassId))
                TargetClasses.Add(c);

            StatusMessage = _localization.Translate("CloneSubj_Status_Ready", "Ready.");
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not load subjects: " + ex.Message;
        }
        finally
        {
            // Runs on both success and failure: busy is cleared, IsEmpty is raised, and the
            // selection-derived properties are re-notified.
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
            RaiseSelectionChanged();
        }
    }

    /// <summary>
    /// Recomputes for every source-subject row whether it is already registered in the current target
    /// class, and whether its option differs from the target's.  An already-registered row is flagged
    /// and force-unchecked so only new ones get cloned; a foreign-option row is flagged for the caption
    /// hint but left selectable.
    /// </summary>
    private async Task RefreshTargetStateAsync()
    {
        // Reading the field once keeps the whole pass on one target even if the selection changes
        // during the await.
        var target = _selectedTargetClass;
        if (target == null)
        {
            // Clearing the target resets both flags but leaves each row's tick as it was.
            foreach (var row in Subjects)
            {
                row.IsAlreadyInTarget = false;
                row.IsForeignOption = false;
            }
            RaiseSelectionChanged();
            return;
        }

        try
        {
            // The target's registered subject ids are fetched once and then checked per row with
            // Contains.
            var registered = await _regRepo.GetRegisteredSubjectIdsByClassAsync(_schoolContext.CurrentSchoolId, target.ClassId);
            if (!ReferenceEquals(target, _selectedTargetClass)) return;
            foreach (var row in Subjects)
            {
                row.IsForeignOption = row.OptionId != target.OptionId;
                // The IsAlreadyInTarget setter unticks flagged rows, and every other row is
                // re-ticked, so choosing a target overwrites manual unticks. For example, with
                // source subjects A, B and C and a target that already has B, B becomes flagged
                // and unticked while A and C are ticked.
                row.IsAlreadyInTarget = registered.Contains(row.SubjectId);
                if (!row.IsAlreadyInTarget)
                    row.IsSelected = true;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not inspect the target class: " + ex.Message;
        }
        finally
        {
            RaiseSelectionChanged();
        }
    }

    /// <summary>
    /// Inserts the selected subjects into the chosen target class, skipping subjects already
    /// registered there.
    /// </summary>
    private async Task CloneAsync()
    {
        var target = _selectedTargetClass;
        if (target == null) return;

        // Snapshots the rows to send, so the skipped count below is measured against exactly this
        // set.
        var rows = Subjects.Where(s => s.IsSelected && !s.IsAlreadyInTarget).ToList();
        if (rows.Count == 0) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Builds one active registration per row, using the row's edited coefficient and total
            // mark and the source row's category. The target supplies only the class id.
            var entities = rows.Select(row => new SubjectRegistration
            {
                SchoolId = schoolId,
                ClassId = target.ClassId,
                SubjectId = row.SubjectId,
                CategoryId = row.CategoryId,
                Coefficient = row.Coefficient,
                TotalMark = row.TotalMark,
                IsActive = true
            }).ToList();

            // The inserted count is the size of the collection the repository returns, and skipped
            // is the remainder. For example, 4 rows sent and 3 returned gives "3 subject(s)
            // cloned, 1 skipped."
            var inserted = (await _regRepo.BatchInsertAsync(schoolId, entities)).Count;
            var skipped = rows.Count - inserted;

            // The compound OR keeps AnyCloned true once any clone in this dialog inserted
            // something, even if a later attempt inserts nothing.
            AnyCloned |= inserted > 0;
            StatusMessage = string.Format(_localization.Translate(
                "CloneSubj_Status_Done", "{0} subject(s) cloned, {1} skipped."), inserted, skipped);

            // At least one subject cloned → close the dialog.
            if (inserted > 0)
                CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The exception text goes to ErrorMessage and the status switches to the localized
            // failure text. AnyCloned is left unchanged.
            ErrorMessage = "Clone failed: " + ex.Message;
            StatusMessage = _localization.Translate("CloneSubj_Status_Failed", "Clone failed.");
        }
        finally
        {
            // Clearing IsBusy re-notifies CanClone. Rows keep their ticks and flags, so if nothing
            // was inserted the dialog stays open with the same selection.
            IsBusy = false;
            RaiseSelectionChanged();
        }
    }
}

/// <summary>A source-class subject registration row with its effective coefficient and total mark
/// (global Subject values merged with any existing per-class override), inline-editable in the clone
/// dialog.</summary>
public sealed class CloneSubjectRow : ViewModelBase
{
    /// <summary>
    /// Coefficient and total mark are copied into the row's fields, so inline edits leave Source
    /// untouched. Rows start ticked.
    /// </summary>
    public CloneSubjectRow(SubjectRegistrationDetailDto source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        _coefficient = source.Coefficient;
        _totalMark = source.TotalMark;
    }

    public SubjectRegistrationDetailDto Source { get; }
    public long SubjectId => Source.SubjectId;
    public string SubjectCode => Source.SubjectCode;
    public string SubjectTitle => Source.SubjectTitle;
    public string? CategoryName => Source.CategoryName;
    public long? CategoryId => Source.CategoryId;
    public long OptionId => Source.OptionId;
    public string OptionCode => Source.OptionCode;
    /// <summary>
    /// Shows the upper-cased first character of the title, for example "biology" gives "B", or "?"
    /// when the title is null, empty or whitespace.
    /// </summary>
    public string Initial => !string.IsNullOrWhiteSpace(SubjectTitle) ? SubjectTitle[0].ToString().ToUpper() : "?";

    private int _coefficient;
    public int Coefficient { get => _coefficient; set => SetField(ref _coefficient, value); }

    private int? _totalMark;
    public int? TotalMark { get => _totalMark; set => SetField(ref _totalMark, value); }

    private bool _isSelected = true;
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    /// <summary>True when this subject is already registered in the currently-selected target class —
    /// refreshed by <see cref="CloneSubjectsViewModel.RefreshTargetStateAsync"/>; a row flagged this way
    /// is force-unchecked.</summary>
    private bool _isAlreadyInTarget;
    public bool IsAlreadyInTarget
    {
        get => _isAlreadyInTarget;
        set
        {
            // Setting this to true also unticks the row, so PropertyChanged fires for both
            // properties. Setting it to false never re-ticks; only RefreshTargetStateAsync does
            // that.
            SetField(ref _isAlreadyInTarget, value);
            if (value)
                IsSelected = false;
        }
    }

    /// <summary>True when this subject's option differs from the currently-selected target class's —
    /// refreshed by <see cref="CloneSubjectsViewModel.RefreshTargetStateAsync"/>; subject options and
    /// classes are loosely coupled, so this never blocks selection.</summary>
    private bool _isForeignOption;
    public bool IsForeignOption { get => _isForeignOption; set => SetField(ref _isForeignOption, value); }
}
