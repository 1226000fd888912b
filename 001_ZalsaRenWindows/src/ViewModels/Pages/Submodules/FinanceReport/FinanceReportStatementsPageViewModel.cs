/*
 * Loads a school's receipts and payments for the current academic year, along with the fees,
 * services, accounts and payroll labels used to classify them. It then narrows them to a date
 * range and regroups them by month and day for the page and for printable statements. LoadAsync
 * replaces the _all* lists once per navigation. ApplyFilter derives the _filtered* lists from them
 * and rebuilds RevenueGroups and ExpenditureGroups. Every total, statement line and report section
 * is recomputed from those filtered lists. Period, detail and custom-date changes all funnel into
 * ApplyFilter, while the report type is read only when PreviewCommand builds a report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

/// <summary>
/// Statements of Account — filters the school's income and expenditure by
///     period, report type and detail level, lists them by month and day,
///     and previews the chosen statement as a report.
/// </summary>
public class FinanceReportStatementsPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly ILocalizationService _localization;
    private readonly ICollectionRepository _collectionRepo;
    private readonly IPaymentRepository _paymentRepo;
    private readonly ISchoolFeeRepository _schoolFeeRepo;
    private readonly IFeeRepository _feeRepo;
    private readonly IServiceRepository _serviceRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly IPayrollEntryRepository _payrollRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private readonly IReportOverlayService _reportOverlay;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Kept as an enum but exposed to the view as an int through SelectedPeriodIndex, so the
    /// selector's item order must match the enum's values.
    /// </summary>
    private FinancePeriod _selectedPeriod;
    private FinanceReportType _selectedReportType;
    /// <summary>
    /// False gives one row per transaction; true passes lines through Summarise, and Fill then
    /// shows counts and account heads instead of references and details.
    /// </summary>
    private bool _isSummarised;
    private DateTime? _startDate;
    private DateTime? _endDate;
    /// <summary>
    /// Starts true so IsEmpty and the per-side empty flags read false until the first load has
    /// finished.
    /// </summary>
    private bool _isBusy = true;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Unfiltered data for the current school and year, replaced as a whole by each LoadAsync;
    /// fees, school fees, services and accounts serve only as lookups for heads and descriptions.
    /// </summary>
    private List<Collection> _allCollections = [];
    private List<Payment> _allPayments = [];
    private List<SchoolFee> _allSchoolFees = [];
    private List<Fee> _allFees = [];
    private List<ServiceCollectionDto> _allServiceCollections = [];
    private List<Service> _allServices = [];
    private List<Account> _allAccounts = [];
    /// <summary>
    /// Receipts and payments inside the current date range, newest first; every total and statement
    /// line reads these, so they reflect the last ApplyFilter call.
    /// </summary>
    private List<Collection> _filteredCollections = [];
    private List<Payment> _filteredPayments = [];
    /// <summary>
    /// Payroll entry id to label, handed to the payment describer for salary lines.
    /// </summary>
    private Dictionary<long, string> _payrollLabels = new();

    /// <summary>
    /// Filled in place by Fill rather than replaced, so the view stays bound to the same collection
    /// instances.
    /// </summary>
    public ObservableCollection<TransactionMonthGroup> RevenueGroups { get; } = new();
    public ObservableCollection<TransactionMonthGroup> ExpenditureGroups { get; } = new();

    public FinanceReportStatementsPageViewModel(
        ILocalizationService localization,
        ICollectionRepository collectionRepo,
        IPaymentRepository paymentRepo,
        ISchoolFeeRepository schoolFeeRepo,
        IFeeRepository feeRepo,
        IServiceRepository serviceRepo,
        IAccountRepository accountRepo,
        IPayrollEntryRepository payrollRepo,
        ISchoolContext schoolContext,
        IUserSessionService session,
        IReportOverlayService reportOverlay)
        : base(
            localization,
            titleKey: "Submodule_FinanceReport_Statements_Title",
            subtitleKey: "Submodule_FinanceReport_Statements_Subtitle",
            iconKind: "FileDocument",
            helpAnchor: "finance-report.statements")
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _paymentRepo = paymentRepo ?? throw new ArgumentNullException(nameof(paymentRepo));
        _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
        _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
        _serviceRepo = serviceRepo ?? throw new ArgumentNullException(nameof(serviceRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _payrollRepo = payrollRepo ?? throw new ArgumentNullException(nameof(payrollRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
        // Captured in the constructor so LoadAsync's final UI update runs on the thread that
        // created the view model.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // The can-execute check reads IsBusy, so a preview cannot be requested while data is
        // loading.
        PreviewCommand = new AsyncRelayCommand(_ => OnPreviewAsync(), _ => !IsBusy);
    }

    /// <summary>
    /// Every navigation to the page reloads from the repositories; the parameter is not used.
    /// </summary>
    public async Task OnNavigatedToAsync(object parameter)
    {
        await LoadAsync();
    }

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    /// <summary>
    /// Setting IsBusy also raises IsEmpty, which reads it; IsRevenueEmpty and IsExpenditureEmpty
    /// are raised later by ApplyFilter.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetField(ref _isBusy, value);
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Looks at the unfiltered lists: true only when the whole year has no receipts and no
    /// payments, whereas the revenue and expenditure flags report an empty filtered range.
    /// </summary>
    public bool IsEmpty => !IsBusy && _allCollections.Count == 0 && _allPayments.Count == 0;

    public bool IsRevenueEmpty => !IsBusy && _filteredCollections.Count == 0;

    public bool IsExpenditureEmpty => !IsBusy && _filteredPayments.Count == 0;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public System.Windows.Input.ICommand PreviewCommand { get; }

    private async Task LoadAsync()
    {
        IsBusy = true;
        StatusMessage = _localization.Translate("FinStatement_Status_Loading", "Loading financial data...");
        try
        {
            // Returning here still runs the finally block, so IsBusy is cleared, but the
            // dispatcher step below is skipped and the lists keep their previous contents.
            if (!_schoolContext.IsInitialized)
            {
                StatusMessage = _localization.Translate("FinStatement_Status_NoAcademicYear", "No current academic year is configured.");
                return;
            }

            var schoolId = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;

            // All eight queries start before any is awaited, so they run concurrently; after
            // WhenAll, the Result reads below do not block.
            var incomeTask = _collectionRepo.GetCollectionsBySchoolAsync(schoolId, academicYearId);
            var expenseTask = _paymentRepo.GetPaymentsBySchoolAsync(schoolId, academicYearId);
            var schoolFeesTask = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, academicYearId);
            var feesTask = _feeRepo.GetFeesBySchoolAsync(schoolId);
            var schoolServicesTask = _collectionRepo.GetServiceCollectionsBySchoolAsync(schoolId, academicYearId);
            var accountsTask = _accountRepo.GetAccountsBySchoolAsync(schoolId);
            var servicesTask = _serviceRepo.GetServicesBySchoolAsync(schoolId);
            // Payroll salary lines carry an entry id but no label; resolve them to
            // a readable label before any of them is described.
            var payrollLabelsTask = _payrollRepo.GetEntryLabelsAsync(schoolId);

            await Task.WhenAll(
                incomeTask, expenseTask, schoolFeesTask, feesTask,
                schoolServicesTask, accountsTask, servicesTask, payrollLabelsTask);
            // A null from any repository becomes an empty list, so the LINQ that follows never
            // meets null.
            _allCollections = incomeTask.Result ?? [];
            _allPayments = expenseTask.Result ?? [];
            _allSchoolFees = schoolFeesTask.Result ?? [];
            _allFees = feesTask.Result ?? [];
            _allServiceCollections = schoolServicesTask.Result ?? [];
            _allAccounts = accountsTask.Result ?? [];
            _allServices = servicesTask.Result ?? [];
            // Grouping by EntryId before ToDictionary keeps the first label when an id repeats,
            // instead of throwing on a duplicate key.
            _payrollLabels = (payrollLabelsTask.Result ?? [])
                .GroupBy(l => l.EntryId)
                .ToDictionary(g => g.Key, g => g.First().Label);
        }
        catch (Exception)
        {
            // On any failure the data lists are emptied, so the page shows nothing rather than a
            // mix of old and new results.
            _allCollections = [];
            _allPayments = [];
            _allSchoolFees = [];
            _allFees = [];
            _allServiceCollections = [];
            _allAccounts = [];
            _allServices = [];
        }
        finally
        {
            IsBusy = false;
        }

        // Resets the view to the current month after every load. _selectedPeriod is set directly
        // to bypass the SelectedPeriodIndex setter. The date setters skip filtering because the
        // period is not Custom, so ApplyFilter runs exactly once, here.
        _dispatcher.Invoke(() =>
        {
            _selectedPeriod = FinancePeriod.Monthly;
            OnPropertyChanged(nameof(SelectedPeriodIndex));
            OnPropertyChanged(nameof(IsCustomPeriod));
            SetPeriodDates(FinancePeriod.Monthly);
            ApplyFilter();
            StatusMessage = _localization.Translate("FinStatement_Status_Ready", "Ready.");
            OnPropertyChanged(nameof(IsEmpty));
        });
    }

    /// <summary>
    /// Keyed by account id; ToDictionary throws if two accounts share an id.
    /// </summary>
    private Dictionary<long, string> AccountNames()
        => _allAccounts.ToDictionary(a => a.Id, a => a.AccountName);

    /// <summary>
    /// A receipt's description: the trimmed transaction details, and for other
    /// income the income account's name and the payer in front of them.
    /// </summary>
    private string DescribeCollection(Collection c,
        Dictionary<long, string>? accounts = null)
    {
        // A plain receipt returns only its trimmed details, or an empty string when there are
        // none.
        var summary = c.TransactionDetails?.Trim();
        if (!c.IsOtherIncome) return summary ?? string.Empty;

        // Callers that build many lines pass a prebuilt map, so it is not rebuilt for each
        // receipt.
        accounts ??= AccountNames();
        var parts = new List<string>(3);
        if (c.IncomeAccount is { } account && accounts.TryGetValue(account, out var name))
            parts.Add(name);
        if (!string.IsNullOrWhiteSpace(c.PayerName)) parts.Add(c.PayerName.Trim());
        if (!string.IsNullOrWhiteSpace(summary)) parts.Add(summary);
        // For example, account "Donations", payer " Parents association " and details "gift" give
        // "Donations — Parents association — gift"; an account id missing from the map is simply
        // left out.
        return parts.Count > 0 ? string.Join(" — ", parts) : string.Empty;
    }

    /// <summary>
    /// Same keying as AccountNames but keeps the whole Account, because Head needs both name and
    /// code.
    /// </summary>
    private Dictionary<long, Account> Accounts() =>
        _allAccounts.ToDictionary(a => a.Id);

    /// <summary>The labels payment descriptions use, taken from the locale
    /// resources.</summary>
    private ZalsaRen.Library.Services.Finance.StatementWording Wording => new(
        _localization.Translate("FinStatement_Head_Fees", "School fees"),
        _localization.Translate("FinStatement_Head_Services", "Services"),
        _localization.Translate("FinStatement_Head_Salary", "Salary"),
        _localization.Translate("FinStatement_Head_Advance", "Salary advance"),
        _localization.Translate("FinStatement_Head_Unattributed", "Unattributed"));

    /// Head of account for an income line: school fees resolve through their
    /// fee, services through their service, other income through its own
    /// income account.
    private (string Name, string Code) IncomeHead(Collection c, Dictionary<long, Account> accounts)
    {
        // A service receipt is matched by its own Id against the service-collection rows. Any kind
        // other than fee or service falls back to IncomeAccount, which may be null.
        long? account = c.Kind switch
        {
            CollectionKind.SchoolFee => FeeAccount(c.SchoolFeeId),
            CollectionKind.Service => ServiceAccount(c.Id),
            _ => c.IncomeAccount,
        };
        return Head(account, accounts);
    }

    /// School-fee items don't carry an account themselves — the fee behind
    /// them (SchoolFee -> Fee) does.
    private long? FeeAccount(long? schoolFeeId)
    {
        // A missing school-fee id, a school fee not in this year's list, or a fee not found all
        // yield null, which Head turns into Unclassified.
        if (schoolFeeId is not { } id) return null;
        var schoolFee = _allSchoolFees.FirstOrDefault(f => f.Id == id);
        return schoolFee is null
            ? null
            : _allFees.FirstOrDefault(f => f.Id == schoolFee.FeeId)?.AccountId;
    }

    /// A service collection names its service; the service carries the account.
    private long? ServiceAccount(long collectionId)
    {
        // The service is found by name, ignoring case, and the first match wins when names repeat;
        // a missing row or a blank name gives null.
        var line = _allServiceCollections.FirstOrDefault(sc => sc.Id == collectionId);
        return line is null || string.IsNullOrWhiteSpace(line.ServiceName)
            ? null
            : _allServices.FirstOrDefault(s =>
                string.Equals(s.ServiceName, line.ServiceName, StringComparison.OrdinalIgnoreCase))?.AccountId;
    }

    /// <summary>
    /// An unresolved account gives the localized Unclassified label with an empty code. The code is
    /// formatted with the invariant culture, so it reads the same in either language.
    /// </summary>
    private (string Name, string Code) Head(long? accountId, Dictionary<long, Account> accounts) =>
        accountId is { } id && accounts.TryGetValue(id, out var account)
            ? (account.AccountName, account.AccountCode.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : (_localization.Translate("FinStatement_Head_Unclassified", "Unclassified"), string.Empty);

    /// <summary>
    /// Formatted with the current thread culture, not ReportCulture, with no decimals.
    /// </summary>
    public string TotalIncomeText => $"{_filteredCollections.Sum(c => c.AmountReceived):N0} FCFA";
    public string TotalExpensesText => $"{_filteredPayments.Sum(p => p.AmountPaid):N0} FCFA";

    public string NetBalanceText
    {
        get
        {
            // Income minus expenditure over the filtered range; 500,000 received and 650,000 paid
            // gives -150,000.
            var net = _filteredCollections.Sum(c => c.AmountReceived) - _filteredPayments.Sum(p => p.AmountPaid);
            return $"{net:N0} FCFA";
        }
    }

    public string NetBalanceColor
    {
        get
        {
            var net = _filteredCollections.Sum(c => c.AmountReceived) - _filteredPayments.Sum(p => p.AmountPaid);
            // A negative net picks the first colour; zero or positive picks the second.
            return net < 0 ? "#FF9800" : "#4CAF50";
        }
    }

    /// <summary>
    /// Counts the filtered transactions themselves, so it does not change when the detail level is
    /// summarised.
    /// </summary>
    public string TransactionCountText => $"{_filteredCollections.Count + _filteredPayments.Count}";

    public int SelectedPeriodIndex
    {
        get => (int)_selectedPeriod;
        set
        {
            _selectedPeriod = (FinancePeriod)value;
            OnPropertyChanged(nameof(SelectedPeriodIndex));
            OnPropertyChanged(nameof(IsCustomPeriod));
            // Choosing Custom keeps whatever dates were already set, so the list still shows the
            // previous period until the user edits a date.
            if (_selectedPeriod != FinancePeriod.Custom)
                SetPeriodDates(_selectedPeriod);
            ApplyFilter();
        }
    }

    public bool IsCustomPeriod => _selectedPeriod == FinancePeriod.Custom;

    public int SelectedReportTypeIndex
    {
        get => (int)_selectedReportType;
        // Changing the report type does not refilter; OnPreviewAsync alone reads it.
        set
        {
            _selectedReportType = (FinanceReportType)value;
            OnPropertyChanged(nameof(SelectedReportTypeIndex));
        }
    }

    public int SelectedDetailIndex
    {
        get => _isSummarised ? 1 : 0;
        set
        {
            // Only index 1 means summarised; an unchanged choice returns early and skips a
            // needless rebuild.
            if (_isSummarised == (value == 1)) return;
            _isSummarised = value == 1;
            OnPropertyChanged(nameof(SelectedDetailIndex));
            ApplyFilter();
        }
    }

    public DateTime? StartDate
    {
        get => _startDate;
        set
        {
            // Refilters only under Custom; for other periods SetPeriodDates assigns both dates,
            // and its caller runs ApplyFilter once afterwards.
            SetField(ref _startDate, value);
            if (IsCustomPeriod) ApplyFilter();
        }
    }

    public DateTime? EndDate
    {
        get => _endDate;
        set
        {
            SetField(ref _endDate, value);
            if (IsCustomPeriod) ApplyFilter();
        }
    }

    /// <summary>
    /// The date range a period stands for; a custom period keeps the dates
    /// already chosen.
    /// </summary>
    private void SetPeriodDates(FinancePeriod period)
    {
        // Weekly starts on Monday: ((int)DayOfWeek + 6) % 7 is the number of days since Monday.
        // Monday (1) gives 0, Thursday (4) gives 3 and Sunday (0) gives 6. Monthly runs from the
        // first of the month to today, and Annual uses the school context's year bounds.
        var today = DateTime.Today;
        (DateTime? Start, DateTime? End) range = period switch
        {
            FinancePeriod.Annual => (_schoolContext.CurrentYearStart.Date, _schoolContext.CurrentYearEnd.Date),
            FinancePeriod.Monthly => (new DateTime(today.Year, today.Month, 1), today),
            FinancePeriod.Weekly => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            FinancePeriod.Daily => (today, today),
            _ => (_startDate, _endDate),
        };
        // Assigned through the properties so the date pickers receive change notifications.
        StartDate = range.Start;
        EndDate = range.End;
    }

    /// <summary>
    /// Rows for the income statement: one per collection in the filtered period.
    /// </summary>
    private List<Windows.Reporting.Documents.Finance.StatementLine> IncomeLines()
    {
        // Both lookup maps are built once for all the lines, not per receipt.
        var accountNames = AccountNames();
        var accounts = Accounts();
        return _filteredCollections.Select(c =>
        {
            var (head, headCode) = IncomeHead(c, accounts);
            return new Windows.Reporting.Documents.Finance.StatementLine
            {
                Date = c.TransactionDate,
                Reference = c.ReceiptNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Details = DescribeCollection(c, accountNames),
                Category = c.CollectionType ?? string.Empty,
                Head = head,
                HeadCode = headCode,
                Amount = c.AmountReceived,
            };
        }).ToList();
    }

    /// <summary>
    /// Rows for the expenditure statement, headed by the expense account a
    /// payment is booked against; payments whose account is unknown land
    /// under "Unclassified".
    /// </summary>
    private List<Windows.Reporting.Documents.Finance.StatementLine> ExpenditureLines()
    {
        var accounts = Accounts();
        return _filteredPayments.Select(p =>
        {
            // A payment's head comes straight from its ExpenseAccount, with no fee or service
            // lookup.
            var (name, code) = Head(p.ExpenseAccount, accounts);
            return new Windows.Reporting.Documents.Finance.StatementLine
            {
                Date = p.TransactionDate,
                Reference = p.VoucherNumber is { } v ? $"#{v}" : string.Empty,
                Details = ZalsaRen.Library.Services.Finance.StatementsCalculator.DescribePayment(
                    p, AccountNames(), _payrollLabels, Wording),
                Category = p.PaymentType ?? string.Empty,
                Head = name,
                HeadCode = code,
                Amount = p.AmountPaid,
            };
        }).ToList();
    }

    /// <summary>
    /// The detailed choice returns the list unchanged; the summarised one yields lines whose Count
    /// and Head Fill shows in place of reference and details.
    /// </summary>
    private List<Windows.Reporting.Documents.Finance.StatementLine> AsChosen(List<Windows.Reporting.Documents.Finance.StatementLine> lines) =>
        _isSummarised ? ZalsaRen.Windows.Reporting.Hosting.StatementReports.Summarise(lines) : lines;

    /// <summary>
    /// Built from the filtered lists at the moment of the call, so a preview follows the current
    /// range and detail level.
    /// </summary>
    private List<Windows.Reporting.Documents.Finance.StatementMonth> IncomeMonths() =>
        ZalsaRen.Windows.Reporting.Hosting.StatementReports.ByMonth(AsChosen(IncomeLines()), ReportCulture);

    private List<Windows.Reporting.Documents.Finance.StatementMonth> ExpenditureMonths() =>
        ZalsaRen.Windows.Reporting.Hosting.StatementReports.ByMonth(AsChosen(ExpenditureLines()), ReportCulture);

    /// <summary>
    /// Both reports' sections for Income & Expenditure: income first, as the
    /// combined report headers it.
    /// </summary>
    private List<Windows.Reporting.Documents.Finance.StatementSection> CombinedSections()
    {
        var income = _localization.Translate("FinStatement_Lbl_Income", "Income");
        var expenditure = _localization.Translate("FinStatement_Lbl_Expenditure", "Expenditure");
        // Income months are added first and expenditure months after them; each section keeps its
        // month's rows and is flagged by IsIncome.
        var sections = IncomeMonths().Select(m => new Windows.Reporting.Documents.Finance.StatementSection
        {
            SectionLabel = income, MonthLabel = m.MonthLabel, IsIncome = true, Rows = m.Rows,
        }).ToList();
        sections.AddRange(ExpenditureMonths().Select(m => new Windows.Reporting.Documents.Finance.StatementSection
        {
            SectionLabel = expenditure, MonthLabel = m.MonthLabel, IsIncome = false, Rows = m.Rows,
        }));
        return sections;
    }

    private async Task OnPreviewAsync()
    {
        // The overlay goes up before the report lines are built, since building happens inside the
        // switch below.
        _reportOverlay.Show(_localization.Translate("FinStatement_Status_Loading", "Building report…"));
        // Asks WPF to re-query command states so the buttons reflect the preview in progress.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();

        try
        {
            // Each known report type builds only the months it needs; an unrecognised value throws
            // and lands in the warning box below.
            bool opened = _selectedReportType switch
            {
                FinanceReportType.Income => await ZalsaRen.Windows.Reporting.Hosting.StatementReports
                    .PreviewAsync(App.Services, income: true, IncomeMonths(), PeriodLabel(), _isSummarised),
                FinanceReportType.Expenditure => await ZalsaRen.Windows.Reporting.Hosting.StatementReports
                    .PreviewAsync(App.Services, income: false, ExpenditureMonths(), PeriodLabel(), _isSummarised),
                FinanceReportType.IncomeExpenditure => await ZalsaRen.Windows.Reporting.Hosting.StatementReports
                    .PreviewCombinedAsync(App.Services, CombinedSections(), PeriodLabel(), _isSummarised),
                _ => throw new InvalidOperationException($"Unknown report type: {_selectedReportType}"),
            };
        }
        catch (Exception ex)
        {
            _reportOverlay.Hide();
            // Shows the exception's message to the user instead of letting it escape the command.
            System.Windows.MessageBox.Show(ex.Message, "Preview Failed",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on both success and failure, so the overlay never stays up and command states
            // are re-queried.
            _reportOverlay.Hide();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>The period the caption reads: the typed-in range when one is
    /// given, otherwise the activity span the report actually covers.</summary>
    private string PeriodLabel()
    {
        // French selects fr-FR and every other language en-GB, matching ReportCulture, so month
        // names follow the interface language.
        var culture = _localization.CurrentLanguage == Language.French
            ? System.Globalization.CultureInfo.GetCultureInfo("fr-FR")
            : System.Globalization.CultureInfo.GetCultureInfo("en-GB");
        // Each end falls back separately: an empty start date takes the earliest filtered
        // transaction, and an empty end date the latest.
        var start = (_startDate ?? EarliestDate())?.ToString("d MMMM yyyy", culture) ?? string.Empty;
        var end = (_endDate ?? LatestDate())?.ToString("d MMMM yyyy", culture) ?? string.Empty;
        // With only one side known, the concatenation gives that side alone; with neither, the
        // caption is empty.
        return start.Length > 0 && end.Length > 0 ? $"{start} – {end}" : start + end;
    }

    private DateTime? EarliestDate()
    {
        // Earliest date across both filtered lists, or null when both are empty.
        var dates = _filteredCollections.Select(c => c.TransactionDate)
            .Concat(_filteredPayments.Select(p => p.TransactionDate)).ToList();
        return dates.Count > 0 ? dates.Min() : null;
    }

    private DateTime? LatestDate()
    {
        // Latest date across both filtered lists, or null when both are empty.
        var dates = _filteredCollections.Select(c => c.TransactionDate)
            .Concat(_filteredPayments.Select(p => p.TransactionDate)).ToList();
        return dates.Count > 0 ? dates.Max() : null;
    }

    /// <summary>The report's document culture (dates) and number group:
    /// space-separated under fr-FR, comma-separated under en-GB.</summary>
    private System.Globalization.CultureInfo ReportCulture => _localization.CurrentLanguage == Language.French
        ? System.Globalization.CultureInfo.GetCultureInfo("fr-FR")
        : System.Globalization.CultureInfo.GetCultureInfo("en-GB");

    private void ApplyFilter()
    {
        // A missing start means no lower bound. The end date is pushed to the last tick of its
        // day, so an end of the 12th admits transactions up to 23:59:59.9999999 on the 12th.
        var start = _startDate?.Date ?? DateTime.MinValue;
        var end = _endDate is { } endDate ? endDate.Date.AddDays(1).AddTicks(-1) : DateTime.MaxValue;

        // Sorted newest first; Fill regroups and reorders by month and day in any case.
        _filteredCollections = _allCollections
            .Where(c => c.TransactionDate >= start && c.TransactionDate <= end)
            .OrderByDescending(c => c.TransactionDate)
            .ToList();
        _filteredPayments = _allPayments
            .Where(p => p.TransactionDate >= start && p.TransactionDate <= end)
            .OrderByDescending(p => p.TransactionDate)
            .ToList();

        // The groups are rebuilt before the notifications, so the bound lists and totals change
        // together.
        RebuildRevenueGroups();
        RebuildExpenditureGroups();

        // These are computed properties without backing fields, so they must be raised by hand
        // after each refilter.
        foreach (var name in new[]
        {
            nameof(TotalIncomeText), nameof(TotalExpensesText),
            nameof(NetBalanceText), nameof(NetBalanceColor),
            nameof(TransactionCountText), nameof(IsRevenueEmpty), nameof(IsExpenditureEmpty),
        })
            OnPropertyChanged(name);
    }

    private void RebuildRevenueGroups()
        => Fill(RevenueGroups, AsChosen(IncomeLines()));

    private void RebuildExpenditureGroups()
        => Fill(ExpenditureGroups, AsChosen(ExpenditureLines()));

    private void Fill(ObservableCollection<TransactionMonthGroup> groups,
        List<Windows.Reporting.Documents.Finance.StatementLine> lines)
    {
        // Cleared and refilled so the bound collection instance is preserved.
        groups.Clear();
        // Months are ordered newest first, and days newest first within each month; rows within a
        // day keep the order of the incoming lines.
        foreach (var m in lines
            .GroupBy(l => new { l.Date.Year, l.Date.Month })
            .OrderByDescending(g => g.Key.Year)
            .ThenByDescending(g => g.Key.Month))
        {
            var dayGroups = m
                .GroupBy(l => l.Date.Date)
                .OrderByDescending(d => d.Key)
                .Select(d => new TransactionDayGroup(
                    d.Key,
                    d.Select(l => new TransactionRow(
                        _isSummarised ? l.Count.ToString("N0", ReportCulture)
                            : string.IsNullOrWhiteSpace(l.Reference) ? "—" : "#" + l.Reference.TrimStart('#'),
                        _isSummarised ? l.Head : l.Details,
                        (long)l.Amount)).ToList()))
                .ToList();
            // The month total sums the month's line amounts before they are cast to long.
            groups.Add(new TransactionMonthGroup(
                m.Key.Year, m.Key.Month, dayGroups, (long)m.Sum(l => l.Amount)));
        }
    }
}
