/*
 * Backs the payroll panel for one employee. LoadAsync starts four queries together: active grades,
 * the pay summary, recent payroll entries and, when a history repository is given, pay-change
 * records. It then writes all results into the bound collections and display properties on the UI
 * thread. Profile editing runs BeginEdit to fill the edit fields, then SaveProfileAsync upserts a
 * new profile and reloads, while CancelEdit only leaves edit mode. Component rows track their own
 * dirty state and raise DirtyChanged, which the parent turns into count and command refreshes.
 * SaveComponentsAsync writes only dirty rows, and DiscardComponentChangesAsync reloads everything.
 */
using System.Globalization;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Controls;

public class EmployeeDetailsPayrollViewModel : ViewModelBase
{
    private readonly IEmployeePayProfileRepository _profileRepo;
    private readonly IPayrollGradeRepository _gradeRepo;
    private readonly IPayrollEntryRepository _entryRepo;
    private readonly ISchoolContext _schoolContext;
    /// <summary>
    /// Optional; when it or its current user is null, Actor passes a null user id.
    /// </summary>
    private readonly ZalsaRen.Windows.Services.IUserSessionService? _session;
    private readonly long _employeeId;
    /// <summary>
    /// Captured from the constructing thread so LoadAsync can push collection updates back to it;
    /// the view model must therefore be created on the UI thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Optional; without it LoadAsync uses an empty list, so PayChanges stays empty.
    /// </summary>
    private readonly IPayrollHistoryRepository? _historyRepo;

    private bool _isBusy;
    private string? _statusMessage;
    private bool _isEditing;
    private bool _hasProfile;
    private string? _gradeName;
    /// <summary>
    /// Shown until a summary loads; a null summary resets it to this dash.
    /// </summary>
    private string _formattedBaseSalary = "—";
    private string? _bankName;
    private string? _bankAccount;
    private PayrollGrade? _selectedGrade;
    /// <summary>
    /// Raw text of the custom base salary, parsed only when previewing or saving.
    /// </summary>
    private string _customBaseTx = string.Empty;
    /// <summary>
    /// The live profile's custom base salary, which an edit starts from.
    /// </summary>
    private long? _customBaseSalary;
    private string _editBankName = string.Empty;
    private string _editBankAccount = string.Empty;
    private string _basePreview = string.Empty;

    public EmployeeDetailsPayrollViewModel(
        long employeeId,
        IEmployeePayProfileRepository profileRepo,
        IPayrollGradeRepository gradeRepo,
        IPayrollEntryRepository entryRepo,
        ISchoolContext schoolContext,
        ZalsaRen.Windows.Services.IUserSessionService? session = null,
        IPayrollHistoryRepository? historyRepo = null)
    {
        _employeeId    = employeeId;
        _profileRepo   = profileRepo   ?? throw new ArgumentNullException(nameof(profileRepo));
        _gradeRepo     = gradeRepo     ?? throw new ArgumentNullException(nameof(gradeRepo));
        _entryRepo     = entryRepo     ?? throw new ArgumentNullException(nameof(entryRepo));
        _schoolContext = schoolContext  ?? throw new ArgumentNullException(nameof(schoolContext));
        _session       = session;
        _historyRepo   = historyRepo;
        _dispatcher    = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        Grades         = new ObservableRangeCollection<PayrollGrade>();
        Components     = new ObservableRangeCollection<ComponentOverrideRowVm>();
        RecentEntries  = new ObservableRangeCollection<RecentEntryRowVm>();
        PayChanges     = new ObservableRangeCollection<PayChangeRowVm>();

        EditProfileCommand      = new RelayCommand(_ => BeginEdit());
        CancelProfileCommand    = new RelayCommand(_ => CancelEdit());
        // Saving is enabled only while editing and idle; IsBusy's setter requeries commands so the
        // button follows it.
        SaveProfileCommand      = new AsyncRelayCommand(_ => SaveProfileAsync(), _ => IsEditing && !IsBusy);
        RefreshCommand          = new AsyncRelayCommand(_ => LoadAsync());
        // Both component commands need at least one dirty row; RaiseDirtyChanged requeries them
        // whenever a row's dirty flag changes.
        SaveComponentsCommand   = new AsyncRelayCommand(_ => SaveComponentsAsync(),   _ => HasUnsavedComponents && !IsBusy);
        DiscardComponentsCommand = new AsyncRelayCommand(_ => DiscardComponentChangesAsync(), _ => HasUnsavedComponents && !IsBusy);
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Every command's CanExecute depends on IsBusy, so all of them are re-evaluated whenever
        // it flips.
        private set { SetField(ref _isBusy, value); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); OnPropertyChanged(nameof(IsComponentsEmpty)); OnPropertyChanged(nameof(IsHistoryEmpty)); OnPropertyChanged(nameof(IsPayChangesEmpty)); } }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        // IsNotEditing is computed, so it needs its own notification each time the flag changes.
        private set { SetField(ref _isEditing, value); OnPropertyChanged(nameof(IsNotEditing)); }
    }
    public bool IsNotEditing => !IsEditing;

    public bool HasProfile
    {
        get => _hasProfile;
        private set => SetField(ref _hasProfile, value);
    }

    public string? GradeName
    {
        get => _gradeName;
        private set => SetField(ref _gradeName, value);
    }

    public string FormattedBaseSalary
    {
        get => _formattedBaseSalary;
        private set => SetField(ref _formattedBaseSalary, value);
    }

    public string? BankName
    {
        get => _bankName;
        private set => SetField(ref _bankName, value);
    }

    public string? BankAccount
    {
        get => _bankAccount;
        private set => SetField(ref _bankAccount, value);
    }

    public ObservableRangeCollection<PayrollGrade> Grades { get; }
    public PayrollGrade? SelectedGrade
    {
        get => _selectedGrade;
        // Changing the grade or the custom text recalculates BasePreview at once.
        set { SetField(ref _selectedGrade, value); UpdateBasePreview(); }
    }

    public string CustomBaseTx
    {
        get => _customBaseTx;
        set { SetField(ref _customBaseTx, value); UpdateBasePreview(); }
    }

    public string EditBankName
    {
        get => _editBankName;
        set => SetField(ref _editBankName, value);
    }

    public string EditBankAccount
    {
        get => _editBankAccount;
        set => SetField(ref _editBankAccount, value);
    }

    public string BasePreview
    {
        get => _basePreview;
        private set => SetField(ref _basePreview, value);
    }

    public ObservableRangeCollection<ComponentOverrideRowVm> Components { get; }
    public ObservableRangeCollection<RecentEntryRowVm> RecentEntries { get; }
    public ObservableRangeCollection<PayChangeRowVm> PayChanges { get; }

    /// <summary>
    /// These are computed and re-announced by LoadAsync, right after it replaces the matching
    /// collection, and whenever IsBusy changes.
    /// </summary>
    public bool IsComponentsEmpty => !IsBusy && Components.Count == 0;
    public bool IsHistoryEmpty    => !IsBusy && RecentEntries.Count == 0;
    public bool IsPayChangesEmpty => !IsBusy && PayChanges.Count == 0;

    public ICommand EditProfileCommand { get; }
    public ICommand CancelProfileCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SaveComponentsCommand { get; }
    public ICommand DiscardComponentsCommand { get; }

    /// <summary>
    /// Receives DirtyChanged from every row; LoadAsync subscribes it to new rows and detaches it
    /// from old ones.
    /// </summary>
    private void OnComponentDirtyChanged(object? sender, EventArgs e) => RaiseDirtyChanged();

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // All five tasks are started before any is awaited, so the queries run concurrently.
            var gradesTask     = _gradeRepo.GetActiveBySchoolAsync(schoolId);
            var summaryTask    = _profileRepo.GetPaySummaryAsync(schoolId, _employeeId);
            var profileTask    = _profileRepo.GetByEmployeeAsync(schoolId, _employeeId);
            var historyTask    = _entryRepo.GetRecentByEmployeeAsync(schoolId, _employeeId, 12);
            // Without a history repository, a completed empty list takes its place, so WhenAll and
            // the later filter need no special case.
            var changesTask    = _historyRepo == null
                ? Task.FromResult(new System.Collections.Generic.List<ZalsaRen.Library.Models.DTOs.Payroll.PayrollHistoryRowDto>())
                : _historyRepo.GetForEmployeeAsync(schoolId, _employeeId);
            await Task.WhenAll(gradesTask, summaryTask, profileTask, historyTask, changesTask);

            // All tasks have finished after WhenAll, so reading Result here does not block.
            var grades  = gradesTask.Result.ToList();
            var summary = summaryTask.Result;
            var history = historyTask.Result.ToList();
            _customBaseSalary = profileTask.Result?.CustomBaseSalary;
            // A grade deactivated after the employee was put on it is still theirs, so it stays
            // in the list and an edit keeps it.
            if (summary?.GradeId is long gradeId && grades.All(g => g.Id != gradeId)
                && await _gradeRepo.GetByIdAsync(schoolId, gradeId) is { } kept)
                grades.Add(kept);
            // Resolve "changed from grade 5 to grade 7" to names before the dispatcher marshal.
            var gradeNames = grades.ToDictionary(g => g.Id, g => (g.GradeCode + " " + g.GradeName).Trim());
            // Only profile creation and change events become rows; every other event type is
            // dropped.
            var changes = changesTask.Result
                .Where(h => h.EventType == "ProfileChanged" || h.EventType == "ProfileCreated")
                .Select(h => new PayChangeRowVm(h, gradeNames)).ToList();

            // All writes to bound collections happen inside this call, so WPF receives their
            // change notifications on the UI thread.
            await _dispatcher.InvokeAsync(() =>
            {
                // A placeholder with Id 0 always comes first; UpdateBasePreview and
                // SaveProfileAsync read Id 0 as "no grade", so no real grade can use that id.
                Grades.ReplaceAll(new[] { new PayrollGrade { Id = 0, GradeName = "— No grade —", GradeCode = "" } }.Concat(grades));

                // A null summary shows no profile, null grade and bank fields, and a dash for
                // salary.
                HasProfile           = summary?.HasProfile ?? false;
                GradeName            = summary?.GradeName;
                BankName             = summary?.BankName;
                BankAccount          = summary?.BankAccountNumber;
                // N0 groups thousands with no decimals, e.g. 150000 shows as "150,000 XAF" under
                // an English culture.
                FormattedBaseSalary  = summary != null ? $"{summary.BaseSalary:N0} XAF" : "—";

                // Handlers come off the old rows first, so replaced rows no longer fire into this
                // view model.
                foreach (var c in Components) c.DirtyChanged -= OnComponentDirtyChanged;
                var components = (summary?.Components ?? Enumerable.Empty<PayComponentWithOverrideDto>())
                    .Select(c => new ComponentOverrideRowVm(c)).ToList();
                foreach (var c in components) c.DirtyChanged += OnComponentDirtyChanged;
                Components.ReplaceAll(components);
                OnPropertyChanged(nameof(IsComponentsEmpty));
                // New rows start clean, so this clears the unsaved count and disables the save and
                // discard commands.
                RaiseDirtyChanged();

                RecentEntries.ReplaceAll(history.Select(e => new RecentEntryRowVm(e)));
                OnPropertyChanged(nameof(IsHistoryEmpty));
                PayChanges.ReplaceAll(changes);
                OnPropertyChanged(nameof(IsPayChangesEmpty));
            });
        }
        catch (Exception ex)
        {
            // Any failure, including one inside the dispatcher block, ends here as a status
            // message and is not rethrown.
            StatusMessage = $"Failed to load: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    private void BeginEdit()
    {
        var schoolId = _schoolContext.CurrentSchoolId;
        // The summary carries only the grade name, so the match is by name and skips the
        // placeholder. When nothing matches, the first entry is used, which after a load is the
        // no-grade placeholder.
        SelectedGrade   = Grades.FirstOrDefault(g => g.GradeName == GradeName && g.Id != 0)
                          ?? Grades.FirstOrDefault();
        // The custom base starts from the live profile's, so saving without touching it keeps
        // it; clearing the box sends a null custom salary.
        CustomBaseTx    = _customBaseSalary?.ToString() ?? string.Empty;
        EditBankName    = BankName ?? string.Empty;
        EditBankAccount = BankAccount ?? string.Empty;
        UpdateBasePreview();
        IsEditing = true;
    }

    private void CancelEdit() => IsEditing = false;

    private async Task SaveProfileAsync()
    {
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            long? customBase = null;
            // Commas and spaces are stripped first, so "250,000" and "250 000" both give 250000;
            // text that still fails to parse counts as no custom base.
            if (!string.IsNullOrWhiteSpace(CustomBaseTx) &&
                long.TryParse(CustomBaseTx.Replace(",", "").Replace(" ", ""), out var parsed))
                customBase = parsed;

            // A whole new profile is built on each save, active and effective from today, using
            // only the edit fields and not the loaded summary.
            var profile = new EmployeePayProfile
            {
                SchoolId           = schoolId,
                EmployeeId         = _employeeId,
                GradeId            = SelectedGrade?.Id == 0 ? null : SelectedGrade?.Id,
                CustomBaseSalary   = customBase,
                BankName           = string.IsNullOrWhiteSpace(EditBankName) ? null : EditBankName.Trim(),
                BankAccountNumber  = string.IsNullOrWhiteSpace(EditBankAccount) ? null : EditBankAccount.Trim(),
                EffectiveFrom      = DateTime.Today,
                IsActive           = true,
            };

            // Actor records the session user's id, or null when there is none.
            await _profileRepo.UpsertAsync(schoolId, profile, Actor);
            IsEditing = false;
            StatusMessage = "Profile saved.";
            // Reloading refreshes the read-only fields from what the repository now holds.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    private PayrollActor Actor => PayrollActor.Desktop(_session?.CurrentUser?.Id);

    private void UpdateBasePreview()
    {
        // The placeholder or a null selection gives no grade salary.
        long? gradeSalary = SelectedGrade?.Id == 0 ? null : SelectedGrade?.BaseSalary;
        // A parsable custom value beats the grade: with grade base 200000 and text "180,000", the
        // preview reads "180,000 XAF (custom)". Unparsable text falls back to the grade figure or
        // to a dash.
        if (!string.IsNullOrWhiteSpace(CustomBaseTx) &&
            long.TryParse(CustomBaseTx.Replace(",", "").Replace(" ", ""), out var custom))
        {
            BasePreview = $"{custom:N0} XAF (custom)";
        }
        else if (gradeSalary.HasValue)
        {
            BasePreview = $"{gradeSalary.Value:N0} XAF (from grade)";
        }
        else
        {
            BasePreview = "—";
        }
    }

    private async Task SaveComponentsAsync()
    {
        // Only rows changed since the last load or save are written.
        var dirty = Components.Where(c => c.IsDirty).ToList();
        if (dirty.Count == 0) return;

        // Never save a half-typed number; keep the form open with a clear reason.
        var invalid = dirty.Where(c => !c.IsOverrideValid).ToList();
        // The whole batch is checked before any write, so one bad row blocks every save in it.
        if (invalid.Count > 0)
        {
            StatusMessage = invalid.Count == 1
                ? $"{invalid[0].ComponentName}: '{invalid[0].OverrideTx}' is not a number. Nothing was saved."
                : $"{invalid.Count} components have a value that is not a number. Nothing was saved.";
            return;
        }

        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Writes run off the UI thread and one at a time in row order. If one throws, the
            // earlier ones are already stored, but every row keeps its dirty flag.
            await Task.Run(async () =>
            {
                foreach (var c in dirty)
                {
                    await _profileRepo.UpsertComponentOverrideAsync(schoolId,
                        new EmployeeComponentOverride
                        {
                            Id = c.OverrideId ?? 0,
                            SchoolId = schoolId,
                            EmployeeId = _employeeId,
                            ComponentId = c.ComponentId,
                            OverrideValue = c.ParsedOverride,
                            IsEnabled = c.IsEnabled,
                        },
                        Actor);
                }
            });
            // Flags are cleared only after every write succeeds; each clear raises DirtyChanged,
            // which already refreshes counts per row.
            foreach (var c in dirty) c.IsDirty = false;
            RaiseDirtyChanged();
            StatusMessage = dirty.Count == 1 ? $"{dirty[0].ComponentName} saved." : $"{dirty.Count} components saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    private async Task DiscardComponentChangesAsync()
    {
        // Discarding is just a reload, which rebuilds every row from stored data and drops all
        // edits.
        await LoadAsync();
        StatusMessage = "Changes discarded.";
    }

    /// <summary>
    /// Both are computed on demand and announced only through RaiseDirtyChanged.
    /// </summary>
    public bool HasUnsavedComponents => Components.Any(c => c.IsDirty);
    public int UnsavedComponentCount => Components.Count(c => c.IsDirty);

    private void RaiseDirtyChanged()
    {
        OnPropertyChanged(nameof(HasUnsavedComponents));
        OnPropertyChanged(nameof(UnsavedComponentCount));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// One earning or deduction with an on/off switch and custom amount text; any edit marks the
    /// row dirty, and the parent listens through DirtyChanged.
    /// </summary>
    public class ComponentOverrideRowVm : ViewModelBase
    {
        private bool _isEnabled;
        private string? _overrideTx;
        private bool _isDirty;

        public ComponentOverrideRowVm(PayComponentWithOverrideDto c)
        {
            ComponentId     = c.ComponentId;
            ComponentCode   = c.ComponentCode;
            ComponentName   = c.ComponentName;
            ComponentType   = c.ComponentType;
            CalculationMethod = c.CalculationMethod;
            DefaultValue    = c.DefaultValue;
            OverrideId      = c.OverrideId;
            _isEnabled      = c.IsEnabled;
            // Backing fields are set directly so building the row does not mark it dirty. A
            // percentage uses the current culture, so 12.5 may become "12,5", and ParsedOverride
            // reads that back as 12.5; a fixed amount uses the invariant culture.
            _overrideTx     = c.OverrideValue.HasValue ? c.OverrideValue.Value.ToString("G", c.CalculationMethod == "Fixed" ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture) : string.Empty;
        }

        public long ComponentId { get; }
        public string ComponentCode { get; }
        public string ComponentName { get; }
        public string ComponentType { get; }
        public string CalculationMethod { get; }
        public double DefaultValue { get; }
        public long? OverrideId { get; }

        /// <summary>Raised when the row itself notices it changed, so the page can count unsaved rows.</summary>
        public event EventHandler? DirtyChanged;

        public bool IsEnabled
        {
            get => _isEnabled;
            // IsDirty is set on every assignment, even when the value did not change.
            set { SetField(ref _isEnabled, value); IsDirty = true; }
        }

        public string? OverrideTx
        {
            get => _overrideTx;
            // The preview, validity and override flags all derive from this text, so each is
            // re-announced on every edit.
            set { SetField(ref _overrideTx, value); IsDirty = true; OnPropertyChanged(nameof(EffectivePreview)); OnPropertyChanged(nameof(IsOverrideValid)); OnPropertyChanged(nameof(HasOverride)); }
        }

        public bool IsDirty
        {
            get => _isDirty;
            // Fires on every set, including the reset to false after a save.
            set { SetField(ref _isDirty, value); DirtyChanged?.Invoke(this, EventArgs.Empty); }
        }

        // Empty field = "use the default, no custom number". Garbage = say so, do not save.
        public bool IsOverrideValid => string.IsNullOrWhiteSpace(OverrideTx) || ParsedOverride.HasValue;

        /// <summary>
        /// True only for text that parses; blank and invalid text both count as no override.
        /// </summary>
        public bool HasOverride => ParsedOverride.HasValue;

        /// <summary>
        /// Parsed in the invariant culture. For a percentage commas become dots, so "7,5" and "7.5"
        /// both give 7.5; for a fixed amount commas group thousands, so "25,000" gives 25000.
        /// </summary>
        public double? ParsedOverride =>
            !string.IsNullOrWhiteSpace(OverrideTx) && double.TryParse(OverrideTx.Replace(",", CalculationMethod == "Fixed" ? "" : "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                ? v : null;

        /// <summary>What this employee would actually get right now.</summary>
        public string EffectivePreview
        {
            get
            {
                // Blank text falls back to DefaultValue; any method other than "Fixed" shows as a
                // percentage, e.g. an override of 5 becomes "5%".
                var amount = ParsedOverride ?? DefaultValue;
                return CalculationMethod == "Fixed" ? $"{amount:N0} XAF" : $"{amount:G}%";
            }
        }

        /// <summary>
        /// Same split as EffectivePreview, but fixed amounts carry no currency suffix.
        /// </summary>
        public string DefaultPreview =>
            CalculationMethod == "Fixed" ? $"{DefaultValue:N0}" : $"{DefaultValue:G}%";

        /// <summary>
        /// Deductions get one colour string and every other component type the other.
        /// </summary>
        public string TypeColor => ComponentType == "Deduction" ? "#D32F2F" : "#388E3C";
    }

    /// <summary>
    /// Read-only display row for one history record, with grade ids turned into names where
    /// possible.
    /// </summary>
    public class PayChangeRowVm
    {
        public PayChangeRowVm(ZalsaRen.Library.Models.DTOs.Payroll.PayrollHistoryRowDto row, System.Collections.Generic.IReadOnlyDictionary<long, string> gradeNames)
        {
            // Converted to local time, then shown as day, abbreviated month, year and 24-hour
            // time.
            When  = row.ChangedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm");
            // Creation records without a field read "Put on the payroll"; those with a field go
            // through the switch like changes do. Component rows take the note as their label when
            // there is one, and unknown fields show their raw name.
            What  = row.EventType == "ProfileCreated" && row.Field == null ? "Put on the payroll"
                    : row.Field switch
                    {
                        "BaseSalary"        => "Base salary",
                        "GradeId"           => "Pay grade",
                        "BankName"          => "Bank",
                        "BankAccountNumber" => "Account number",
                        "IsActive"          => "On the payroll",
                        "Component"         => string.IsNullOrWhiteSpace(row.Notes) ? "Earning or deduction" : row.Notes!,
                        _                   => row.Field ?? string.Empty,
                    };
            From  = Describe(row.Field, row.OldValue, gradeNames);
            To    = Describe(row.Field, row.NewValue, gradeNames);
            By    = string.IsNullOrWhiteSpace(row.ChangedByName) ? "Not recorded" : row.ChangedByName!;
            Where = row.Source;
            IsNew = row.EventType == "ProfileCreated";
        }

        /// <summary>
        /// Blank values show as a dash. Grade ids become names only when the id is among the active
        /// grades LoadAsync loaded, so an inactive grade shows its raw id. IsActive reads "Yes"
        /// only for the exact text "True".
        /// </summary>
        private static string Describe(string? field, string? value, System.Collections.Generic.IReadOnlyDictionary<long, string> gradeNames)
        {
            if (string.IsNullOrWhiteSpace(value)) return "—";
            switch (field)
            {
                case "BaseSalary":
                    return long.TryParse(value, out var money) ? $"{money:N0} XAF" : value;
                case "GradeId":
                    return long.TryParse(value, out var gid) && gradeNames.TryGetValue(gid, out var gn) ? gn : value;
                case "IsActive":
                    return value == bool.TrueString ? "Yes" : "No";
                case "Component":
                    // Parsed as an invariant float and shown with N0, so "12500.4" reads "12,500
                    // XAF"; text that does not parse is shown unchanged.
                    return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? $"{d:N0} XAF" : value;
                default:
                    return value;
            }
        }

        public string When { get; }
        public string What { get; }
        public string From { get; }
        public string To { get; }
        public string By { get; }
        public string Where { get; }
        public bool IsNew { get; }
    }

    /// <summary>
    /// Snapshot of one payslip for the recent list; any status other than Approved or Paid gets the
    /// fallback colour string.
    /// </summary>
    public class RecentEntryRowVm
    {
        public RecentEntryRowVm(PayrollEntryDetailDto e)
        {
            PeriodName    = e.PeriodName ?? string.Empty;
            NetSalary     = e.NetSalary;
            GrossEarnings = e.GrossEarnings;
            TotalDeductions = e.TotalDeductions;
            Status        = e.Status;
            FormattedNet  = $"{e.NetSalary:N0} XAF";
            StatusColor   = e.Status switch
            {
                "Approved" => "#1976D2",
                "Paid"     => "#388E3C",
                _          => "#607D8B",
            };
        }

        public string PeriodName { get; }
        public long NetSalary { get; }
        public long GrossEarnings { get; }
        public long TotalDeductions { get; }
        public string Status { get; }
        public string FormattedNet { get; }
        public string StatusColor { get; }
    }
}
