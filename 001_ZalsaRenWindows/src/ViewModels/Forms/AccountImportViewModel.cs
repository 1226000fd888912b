/*
 * Drives the dialog that imports accounts from the standard chart. LoadAsync reads the catalogue
 * and the school's existing codes and names through Task.Run, then builds one group per
 * account-type sheet with each row classed as new or taken. Rows, groups and this view model form
 * a three-level tree: a row's tick calls its group's NotifySelection, which refreshes the group's
 * counts and then the parent's totals and command state. ImportAsync gathers the ticked rows, runs
 * the import in the background with progress reported back, and shows a summary. It raises
 * Imported only when at least one account went in.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.AccountImport;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Lets the user pick accounts from the standard chart of accounts to import.
/// Accounts the school already has are shown but not offered.
/// </summary>
public sealed class AccountImportViewModel : ViewModelBase
{
    private readonly IAccountImportService _import;
    private readonly ILocalizationService _localization;
    private readonly ISchoolContext _schoolContext;

    /// <summary>
    /// Starts true so the dialog shows its loading state and all commands stay disabled until
    /// LoadAsync finishes.
    /// </summary>
    private bool _isBusy = true;
    private string _status = string.Empty;
    private bool _hasError;
    private bool _isImporting;
    private int _importDone;
    private int _importTotal;

    public ObservableCollection<AccountTypeGroupViewModel> Groups { get; } = new();

    public AccountImportViewModel(
        IAccountImportService import, ILocalizationService localization,
        ISchoolContext schoolContext)
    {
        _import = import ?? throw new ArgumentNullException(nameof(import));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        // Import needs at least one tick and no load or import in progress; select-all and
        // select-none are likewise off while busy.
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync(),
            _ => SelectedCount > 0 && !IsBusy);
        SelectAllCommand = new RelayCommand(_ => SetAll(true), _ => !IsBusy);
        SelectNoneCommand = new RelayCommand(_ => SetAll(false), _ => !IsBusy);

        // Set through the fields rather than the properties, so construction raises no change
        // notifications or command re-query.
        _isBusy = true;
        _status = localization.Translate(
            "AccountImport_Loading", "Reading the standard chart…");
    }

    /// <summary>Raised after a successful import so the page can reload its list.</summary>
    public event EventHandler? Imported;

    public ICommand ImportCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetField(ref _isBusy, value);
            OnPropertyChanged(nameof(IsChoosing));
            // IsChoosing depends on this flag, and every command predicate reads IsBusy, so both
            // are refreshed here.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    /// <summary>True while an import is running.</summary>
    public bool IsImporting
    {
        get => _isImporting;
        private set
        {
            SetField(ref _isImporting, value);
            OnPropertyChanged(nameof(IsChoosing));
        }
    }

    /// <summary>
    /// True only when neither a load nor an import is running.
    /// </summary>
    public bool IsChoosing => !_isBusy && !_isImporting;

    /// <summary>
    /// How far the import has got, in per cent. Zero while there is no total to
    /// count against.
    /// </summary>
    public double ImportPercent
    {
        // Example: 7 done of 20 gives 35; Min caps the value at 100 if done passes total, and a
        // total of 0 yields 0 instead of dividing by zero.
        get => _importTotal > 0 ? Math.Min(100, _importDone * 100.0 / _importTotal) : 0;
    }

    public string ImportPercentText => $"{ImportPercent:0}%";

    /// <summary>
    /// The placeholders are filled with plain Replace, not string.Format, so a translation only
    /// needs {0} and {1} as literal text; N0 groups digits in the current culture, so 1200 shows as
    /// "1,200" in English.
    /// </summary>
    public string ImportCountText =>
        _localization.Translate("AccountImport_Progress", "{0} of {1} accounts")
            .Replace("{0}", _importDone.ToString("N0"))
            .Replace("{1}", _importTotal.ToString("N0"));

    /// <summary>
    /// The only writer of the two progress fields; it raises all three derived values together,
    /// since none of them has its own setter.
    /// </summary>
    private void SetImportProgress(int done, int total)
    {
        _importDone = done;
        _importTotal = total;
        OnPropertyChanged(nameof(ImportPercent));
        OnPropertyChanged(nameof(ImportPercentText));
        OnPropertyChanged(nameof(ImportCountText));
    }

    /// <summary>
    /// Summed from the groups each time it is read, so bindings see a new value only after
    /// NotifySelection raises it.
    /// </summary>
    public int SelectedCount => Groups.Sum(g => g.SelectedCount);
    public int AvailableCount => Groups.Sum(g => g.AvailableCount);
    public int ExistingCount => Groups.Sum(g => g.ExistingCount);

    public string SelectionSummary =>
        _localization.Translate("AccountImport_Selected", "{0} of {1} accounts selected")
            .Replace("{0}", $"{SelectedCount}")
            .Replace("{1}", $"{AvailableCount}");

    /// <summary>
    /// Empty when nothing is already on the books, so no sentence shows at all.
    /// </summary>
    public string ExistingSummary =>
        ExistingCount > 0
            ? _localization.Translate("AccountImport_AlreadyHave",
                "{0} are already on your books and cannot be imported again.")
                .Replace("{0}", $"{ExistingCount}")
            : string.Empty;

    /// <summary>
    /// End of the notification chain from rows and groups: refreshes the selection totals and
    /// re-queries commands so ImportCommand follows SelectedCount.
    /// </summary>
    internal void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Captured when groups are built and again when an import starts; rows take their displayed
    /// name from NameFor with this flag.
    /// </summary>
    private bool IsFrench => _localization.CurrentLanguage == Language.Francais;

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        Status = _localization.Translate("AccountImport_Loading", "Reading the standard chart…");

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Both reads go through Task.Run so the catalogue parse and the existing-account query
            // run on the thread pool.
            var sheets = await Task.Run(_import.LoadCatalog);
            var (existingCodes, existingNames) = await Task.Run(() => _import.GetExistingAsync(schoolId));

            // Clearing first lets LoadAsync run again without duplicating groups; each row's state
            // is fixed here from the existing codes and names as they stood at load time.
            Groups.Clear();
            foreach (var sheet in sheets)
                Groups.Add(new AccountTypeGroupViewModel(
                    sheet, existingCodes, existingNames, IsFrench, _localization, this));

            Status = string.Empty;
            // AvailableCount and ExistingCount change only when the groups are rebuilt, so they
            // are raised here and not in NotifySelection.
            OnPropertyChanged(nameof(AvailableCount));
            OnPropertyChanged(nameof(ExistingCount));
            OnPropertyChanged(nameof(ExistingSummary));
            NotifySelection();
        }
        catch (Exception ex)
        {
            HasError = true;
            // On failure the status carries the translated message followed by the exception text,
            // and HasError marks it as an error.
            Status = _localization.Translate(
                         "AccountImport_LoadFailed", "The standard chart of accounts could not be read.") +
                     " " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each group sets its rows quietly and then notifies for itself; the final call refreshes the
    /// dialog totals once more.
    /// </summary>
    private void SetAll(bool selected)
    {
        foreach (var group in Groups)
            group.SetAll(selected);
        NotifySelection();
    }

    private async Task ImportAsync()
    {
        // Each selection pairs the group's account type with the catalogue row; rows that cannot
        // be imported can never be ticked, so existing accounts never reach the import.
        List<AccountImportSelection> chosen = Groups
            .SelectMany(g => g.Accounts.Where(a => a.IsSelected)
                .Select(a => new AccountImportSelection(g.AccountType, a.Row)))
            .ToList();

        if (chosen.Count == 0)
            return;

        // Progress is reset to 0 of the chosen count before the flags change, so the bar starts
        // empty instead of showing an earlier run's figure.
        SetImportProgress(0, chosen.Count);
        IsImporting = true;
        IsBusy = true;
        HasError = false;
        Status = _localization.Translate("AccountImport_Importing", "Importing…");

        try
        {
            // Progress<T> captures the calling thread's synchronization context when created, so
            // the background reports are posted back there to update the bar.
            var progress = new Progress<AccountImportProgress>(p => SetImportProgress(p.Done, p.Total));
            var schoolId = _schoolContext.CurrentSchoolId;
            // The school id and the language flag are read before Task.Run, so the background
            // lambda does not read the school context or this view model.
            var french = IsFrench;
            var result = await Task.Run(() => _import.ImportAsync(schoolId, chosen, french, progress));
            // Skips are shown as an error: the status gives both counts and at most three problem
            // messages joined by bullets, for example "18 accounts imported, 2 skipped: …".
            if (result.Skipped > 0)
            {
                HasError = true;
                Status = _localization.Translate("AccountImport_DoneWithSkips",
                        "{0} accounts imported, {1} skipped: {2}")
                    .Replace("{0}", result.Imported.ToString())
                    .Replace("{1}", result.Skipped.ToString())
                    .Replace("{2}", string.Join("  •  ", result.Problems.Take(3)));
            }
            else
            {
                Status = _localization.Translate("AccountImport_Done", "{0} accounts imported.")
                    .Replace("{0}", result.Imported.ToString());
            }

            // Imported fires after a partial import with skips as long as something was written,
            // so the page can reload; a thrown exception raises nothing.
            if (result.Imported > 0)
                Imported?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            HasError = true;
            Status = ex.Message;
        }
        finally
        {
            // Both flags are cleared even on failure, so the choosing state and the commands come
            // back.
            IsImporting = false;
            IsBusy = false;
        }
    }
}

/// <summary>One account type's worth of the catalogue, with its own tick boxes.</summary>
public sealed class AccountTypeGroupViewModel : ViewModelBase
{
    private readonly AccountImportViewModel _parent;
    private readonly ILocalizationService _localization;
    private bool _isExpanded;

    /// <summary>
    /// Each catalogue row is classed once against the existing codes and names, and a row starts
    /// ticked exactly when it is new; the group starts expanded.
    /// </summary>
    public AccountTypeGroupViewModel(
        SampleAccountSheet sheet, HashSet<int> existingCodes, HashSet<string> existingNames,
        bool french, ILocalizationService localization, AccountImportViewModel parent)
    {
        AccountType = sheet.AccountType;
        Note = sheet.Note;
        _localization = localization;
        _parent = parent;

        foreach (var row in sheet.Accounts)
        {
            var state = AccountImportService.StateOf(row, french, existingCodes, existingNames);
            Accounts.Add(new AccountImportRowViewModel(row, french, state, localization, this));
        }

        IsExpanded = true;
    }

    public string AccountType { get; }

    public string Note { get; }

    /// <summary>The header that shows, translated through the localization service.</summary>
    public string TypeLabel => _localization.Translate("AccountType_" + AccountType.Replace(" ", ""), AccountType);

    public ObservableCollection<AccountImportRowViewModel> Accounts { get; } = new();

    public int AvailableCount => Accounts.Count(a => a.CanImport);

    /// <summary>
    /// Anything not New counts as existing here, whether the clash was on the code or on the name.
    /// </summary>
    public int ExistingCount => Accounts.Count(a => !a.CanImport);

    public int SelectedCount => Accounts.Count(a => a.IsSelected);

    public string CountLabel =>
        _localization.Translate("AccountImport_GroupCount", "{0} of {1}")
            .Replace("{0}", $"{SelectedCount}")
            .Replace("{1}", $"{AvailableCount}");

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    /// <summary>
    /// Tri-state for the group's own tick box: ticking it takes every account
    /// that can still be imported, unticking clears them. A partly ticked group
    /// shows as indeterminate.
    /// </summary>
    public bool? AllSelected
    {
        get
        {
            // Only importable rows count: a group whose rows all exist reads as false, and 2 of 5
            // importable rows ticked gives null, the indeterminate state.
            var importable = Accounts.Where(a => a.CanImport).ToList();
            if (importable.Count == 0) return false;
            if (importable.All(a => a.IsSelected)) return true;
            return importable.Any(a => a.IsSelected) ? null : false;
        }
        // Both false and null from the view clear the group; only true selects.
        set => SetAll(value == true);
    }

    /// <summary>
    /// Rows are set quietly so the group raises one notification instead of one per row; rows that
    /// cannot be imported are left as they are.
    /// </summary>
    public void SetAll(bool selected)
    {
        foreach (var account in Accounts.Where(a => a.CanImport))
            account.SetSelectedQuietly(selected);
        NotifySelection();
    }

    /// <summary>
    /// Refreshes this group's tick box and counts, then passes the change up so the dialog totals
    /// and the import command update too.
    /// </summary>
    internal void NotifySelection()
    {
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CountLabel));
        _parent.NotifySelection();
    }
}

/// <summary>
/// One catalogue account as a tick-box row; a row whose state is not New can never become selected
/// through either setter.
/// </summary>
public sealed class AccountImportRowViewModel : ViewModelBase
{
    private readonly AccountTypeGroupViewModel _group;
    private readonly ILocalizationService _localization;
    private bool _isSelected;

    public AccountImportRowViewModel(
        SampleAccountRow row, bool french, AccountImportState state,
        ILocalizationService localization, AccountTypeGroupViewModel group)
    {
        Row = row;
        Name = row.NameFor(french);
        State = state;
        _localization = localization;
        _group = group;
        // The field is set directly so no notification reaches the group while it is still being
        // built.
        _isSelected = CanImport;
    }

    public SampleAccountRow Row { get; }

    public string Name { get; }

    public AccountImportState State { get; }

    public int AccountCode => Row.AccountCode;

    public bool CanImport => State == AccountImportState.New;

    /// <summary>Why an account is greyed out, in words.</summary>
    public string StateLabel => State switch
    {
        AccountImportState.CodeTaken =>
            _localization.Translate("AccountImport_State_CodeTaken", "code in use"),
        AccountImportState.NameTaken =>
            _localization.Translate("AccountImport_State_NameTaken", "already on your books"),
        _ => string.Empty,
    };

    /// <summary>
    /// True for any state other than New.
    /// </summary>
    public bool HasStateLabel => State != AccountImportState.New;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Ticks on rows that cannot be imported are ignored, and the group is notified only on
            // a real change.
            if (!CanImport) return;
            if (!SetFieldChanged(ref _isSelected, value)) return;
            _group.NotifySelection();
        }
    }

    /// <summary>
    /// Used by the group's bulk set, which notifies once afterwards; this method never calls the
    /// group's NotifySelection.
    /// </summary>
    internal void SetSelectedQuietly(bool selected)
    {
        if (!CanImport) return;
        SetField(ref _isSelected, selected);
    }
}
