/*
 * Drives the payroll page: it loads the school's pay periods, loads the selected period's salary
 * entries with their totals, and sends generation, approval, return-to-pending and mark-paid
 * requests to the payroll run service. Selecting a period starts an entry load in the background.
 * Every change request ends with a reload of periods and entries, so status-driven flags and
 * totals come from stored data rather than local edits. Work off the UI thread returns through the
 * dispatcher captured at construction. Each command's availability combines the busy flag, session
 * permissions and the selected period's status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Payroll;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management
{
    /// <summary>
    /// Relies on ViewModelBase for SetField and for SetFieldChanged, whose boolean result lets
    /// setters skip side effects when the value did not change.
    /// </summary>
    public class PayrollManagementViewModel : ViewModelBase
    {
        private readonly IPayrollPeriodRepository _periodRepo;
        private readonly IPayrollEntryRepository  _entryRepo;
        private readonly IPayrollGradeRepository    _gradeRepo;
        private readonly IPayComponentRepository    _componentRepo;
        private readonly IEmployeePayProfileRepository _profileRepo;
        private readonly ISalaryAdvanceRepository _advanceRepo;
        private readonly IIdGenerator             _ids;
        private readonly IPayrollRunService        _runService;
        private readonly ISchoolContext            _schoolContext;
        private readonly ILocalizationService      _localization;
        private readonly IReportOverlayService      _reportOverlay;
        private readonly IUserSessionService      _session;
        /// <summary>
        /// Captured in the constructor and used to marshal collection and total updates back to the
        /// thread that built this view model.
        /// </summary>
        private readonly Dispatcher               _dispatcher;

        /// <summary>
        /// Holds the same row instances as Entries. Totals, the approve-all check and print-all
        /// read this list rather than the bound collection.
        /// </summary>
        private readonly List<PayrollEntryRowVm> _allEntries = new List<PayrollEntryRowVm>();

        public PayrollManagementViewModel(
            IPayrollPeriodRepository periodRepo,
            IPayrollEntryRepository entryRepo,
            IPayrollGradeRepository gradeRepo,
            IPayComponentRepository componentRepo,
            IEmployeePayProfileRepository profileRepo,
            ISalaryAdvanceRepository advanceRepo,
            IPayrollRunService runService,
            IIdGenerator ids,
            ISchoolContext schoolContext,
            ILocalizationService localization,
            IReportOverlayService reportOverlay,
            IUserSessionService session)
        {
            _periodRepo    = periodRepo    ?? throw new ArgumentNullException(nameof(periodRepo));
            _entryRepo     = entryRepo     ?? throw new ArgumentNullException(nameof(entryRepo));
            _gradeRepo     = gradeRepo     ?? throw new ArgumentNullException(nameof(gradeRepo));
            _componentRepo = componentRepo ?? throw new ArgumentNullException(nameof(componentRepo));
            _profileRepo   = profileRepo   ?? throw new ArgumentNullException(nameof(profileRepo));
            _advanceRepo  = advanceRepo    ?? throw new ArgumentNullException(nameof(advanceRepo));
            _runService    = runService    ?? throw new ArgumentNullException(nameof(runService));
            _ids           = ids           ?? throw new ArgumentNullException(nameof(ids));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization  = localization  ?? throw new ArgumentNullException(nameof(localization));
            _session       = session       ?? throw new ArgumentNullException(nameof(session));
            _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
            // The constructor must run on the UI thread, because later InvokeAsync calls target
            // whichever dispatcher is current here.
            _dispatcher    = Dispatcher.CurrentDispatcher;

            Periods = new ObservableCollection<PayrollPeriodRowVm>();
            Entries = new ObservableRangeCollection<PayrollEntryRowVm>();

            // Period maintenance needs MANAGE_PAYROLL. Approval-side commands below need
            // APPROVE_PAYROLL instead.
            ManagePeriodsCommand = new RelayCommand(_ => OpenManagePeriodsWindow(), _ => CanManagePayroll);

            GenerateEntriesCommand  = new AsyncRelayCommand(_ => GenerateEntriesAsync(), _ => CanGenerate);
            ApproveAllCommand = new AsyncRelayCommand(_ => ApproveAllAsync(), _ => CanApprove);
            // Row commands receive the row as their parameter. A parameter that is not a
            // PayrollEntryRowVm disables the command, because the null-conditional comparison
            // yields false.
            ApproveEntryCommand    = new AsyncRelayCommand(
                p   => ApproveEntryAsync(p as PayrollEntryRowVm),
                p   => !IsBusy && CanApprovePayroll && (p as PayrollEntryRowVm)?.CanApprove    == true);
            DisapproveEntryCommand = new AsyncRelayCommand(
                p   => DisapproveEntryAsync(p as PayrollEntryRowVm),
                p   => !IsBusy && CanApprovePayroll && (p as PayrollEntryRowVm)?.CanDisapprove == true);
            MarkAsPaidCommand = new AsyncRelayCommand(_ => MarkAsPaidAsync(), _ => CanMarkPaid);

            // Print-all is disabled until at least one entry is loaded. The single-payslip command
            // below ignores its parameter in CanExecute and only checks view rights.
            PrintAllPayslipsCommand = new AsyncRelayCommand(_ => PrintAllPayslipsAsync(), _ => CanViewPayroll && Entries.Count > 0);
            PrintPayslipCommand     = new AsyncRelayCommand(
                p   => PrintPayslipAsync(p as PayrollEntryRowVm), _ => CanViewPayroll);
            ConfigurePayrollCommand = new RelayCommand(_ => OpenSettings(), _ => CanManagePayroll);
            RefreshCommand          = new AsyncRelayCommand(_ => LoadPeriodsAsync());
            // The help service is looked up only when the command runs. If it is not registered,
            // GetService returns null and the ?. makes the command do nothing.
            OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("management.payroll"));
        }

        public ObservableCollection<PayrollPeriodRowVm> Periods  { get; }
        public ObservableRangeCollection<PayrollEntryRowVm> Entries  { get; }

        private PayrollPeriodRowVm? _selectedPeriod;
        public PayrollPeriodRowVm? SelectedPeriod
        {
            get => _selectedPeriod;
            set
            {
                // Re-selecting the same period returns here, so it neither reloads entries nor
                // raises change notifications.
                if (!SetFieldChanged(ref _selectedPeriod, value)) return;
                OnPropertyChanged(nameof(IsNoPeriodSelected));
                OnPropertyChanged(nameof(CanGenerate));
                OnPropertyChanged(nameof(CanApprove));
                OnPropertyChanged(nameof(CanMarkPaid));
                CommandManager.InvalidateRequerySuggested();
                // The load runs on a thread-pool thread and is not awaited. LoadEntriesAsync
                // catches its own exceptions and marshals results through _dispatcher.
                if (value is not null)
                    _ = Task.Run(() => LoadEntriesAsync(value.Id));

                else
                    ClearEntries();
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!SetFieldChanged(ref _isBusy, value)) return;
                CommandManager.InvalidateRequerySuggested();  // re-run CanExecute for toolbar commands
            }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        public bool IsNoPeriodSelected => SelectedPeriod is null;
        /// <summary>
        /// Separates an empty period from having no period at all, and stays false during a load so
        /// an empty message does not flash.
        /// </summary>
        public bool IsEntriesEmpty     => !IsBusy && SelectedPeriod is not null && Entries.Count == 0;
        public bool IsPeriodsEmpty     => !IsBusy && Periods.Count == 0;

        private long _totalGross;
        /// <summary>
        /// The formatted total is computed from this value, so the setter also raises its change
        /// notification. The same pattern holds for the deductions, net, outstanding and advance
        /// totals.
        /// </summary>
        public long TotalGross { get => _totalGross; private set { SetField(ref _totalGross, value); OnPropertyChanged(nameof(FormattedGross)); } }

        private long _totalDeductions;
        public long TotalDeductions { get => _totalDeductions; private set { SetField(ref _totalDeductions, value); OnPropertyChanged(nameof(FormattedDeductions)); } }

        private long _totalNet;
        public long TotalNet { get => _totalNet; private set { SetField(ref _totalNet, value); OnPropertyChanged(nameof(FormattedNet)); } }
        public int EntryCount => Entries.Count;
        /// <summary>
        /// Amounts are whole currency units held as long. N0 adds the current culture's group
        /// separators, for example 1250000 becomes "1,250,000 XAF" under an English culture.
        /// </summary>
        public string FormattedGross      => $"{TotalGross:N0} XAF";
        public string FormattedDeductions => $"{TotalDeductions:N0} XAF";
        public string FormattedNet        => $"{TotalNet:N0} XAF";

        private long _totalOutstanding;
        public long TotalOutstanding { get => _totalOutstanding; private set { SetField(ref _totalOutstanding, value); OnPropertyChanged(nameof(FormattedOutstanding)); } }

        private long _totalAdvancesOutstanding;
        public long TotalAdvancesOutstanding { get => _totalAdvancesOutstanding; private set { SetField(ref _totalAdvancesOutstanding, value); OnPropertyChanged(nameof(FormattedAdvances)); } }

        public string FormattedOutstanding => $"{TotalOutstanding:N0} XAF";
        public string FormattedAdvances => $"{TotalAdvancesOutstanding:N0} XAF";

        /// <summary>
        /// Permissions are queried from the session on every read, so no value is cached here.
        /// </summary>
        public bool CanManagePayroll => _session.HasPermission("MANAGE_PAYROLL");

        /// <summary>Can push a run through the approval gate.</summary>
        public bool CanApprovePayroll => _session.HasPermission("APPROVE_PAYROLL");

        /// <summary>
        /// Identifies the signed-in user to the run service. When no user is signed in, the Id
        /// passed is null.
        /// </summary>
        private PayrollActor Actor
            => PayrollActor.Desktop(_session.CurrentUser?.Id);

        /// <summary>
        /// Any one of four permissions grants read access, so managers and approvers can always
        /// print payslips.
        /// </summary>
        public bool CanViewPayroll => _session.HasPermission("VIEW_PAYROLL")
            || CanManagePayroll
            || CanApprovePayroll
            || _session.HasPermission("VIEW_PERSONNEL_REPORT");

        /// <summary>
        /// Generation is blocked once a period's status is "Paid" or "Archived". Every other
        /// status, including "Approved", allows regeneration.
        /// </summary>
        public bool CanGenerate    => !IsBusy && CanManagePayroll && SelectedPeriod is not null && SelectedPeriod.Status != "Paid" && SelectedPeriod.Status != "Archived";
        /// <summary>
        /// Enabled when any loaded row can be approved. This follows _allEntries, so it can only
        /// change after an entry load.
        /// </summary>
        public bool CanApprove     => !IsBusy && CanApprovePayroll && _allEntries.Any(e => e.CanApprove);
        /// <summary>
        /// Mark-paid is offered only for a period whose status is exactly "Approved".
        /// </summary>
        public bool CanMarkPaid    => !IsBusy && CanApprovePayroll && SelectedPeriod?.Status == "Approved";

        public ICommand ManagePeriodsCommand    { get; }
        public ICommand GenerateEntriesCommand  { get; }
        public ICommand DisapproveEntryCommand  { get; }
        public ICommand ApproveAllCommand { get; }
        public ICommand ApproveEntryCommand     { get; }
        public ICommand MarkAsPaidCommand       { get; }
        public ICommand PrintAllPayslipsCommand { get; }
        public ICommand PrintPayslipCommand     { get; }
        public ICommand ConfigurePayrollCommand { get; }
        public ICommand RefreshCommand          { get; }
        public ICommand OpenHelpCommand { get;  }

        /// <summary>
        /// Replaces the period list with new row objects on each call. A failure leaves the
        /// previous list in place and shows the message in the status bar.
        /// </summary>
        public async Task LoadPeriodsAsync()
        {
            IsBusy = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var periods  = await _periodRepo.GetBySchoolAsync(schoolId);

                // The repository call may resume off the UI thread, so the ObservableCollection is
                // changed only inside the dispatcher.
                await _dispatcher.InvokeAsync(() =>
                {
                    Periods.Clear();
                    foreach (var p in periods) Periods.Add(new PayrollPeriodRowVm(p));
                    OnPropertyChanged(nameof(IsPeriodsEmpty));
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to load periods: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Fetches and wraps rows before switching to the UI thread, then swaps both lists,
        /// recomputes totals and raises every flag that depends on the entries.
        /// </summary>
        private async Task LoadEntriesAsync(long periodId)
        {
            IsBusy = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var entries  = await _entryRepo.GetByPeriodAsync(schoolId, periodId);
                var rows     = entries.Select(e => new PayrollEntryRowVm(e)).ToList();

                await _dispatcher.InvokeAsync(() =>
                {
                    // A later selection supersedes this load, so its rows are dropped.
                    if (SelectedPeriod?.Id != periodId) return;
                    _allEntries.Clear();
                    _allEntries.AddRange(rows);
                    Entries.ReplaceAll(rows);
                    // Must run after _allEntries is refilled, because the sums read that list.
                    UpdateSummary();
                    OnPropertyChanged(nameof(IsEntriesEmpty));
                    OnPropertyChanged(nameof(CanGenerate));
                    OnPropertyChanged(nameof(CanApprove));
                    OnPropertyChanged(nameof(CanMarkPaid));
                    OnPropertyChanged(nameof(EntryCount));
                    CommandManager.InvalidateRequerySuggested();
                });
                
                // Runs after the entries are shown. Its own failures are swallowed, so a problem
                // here never turns into "Failed to load entries".
                await LoadAdvanceTotalAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to load entries: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Used when the selection becomes null. It zeroes the four entry totals in one chained
        /// assignment, and each setter raises its formatted counterpart.
        /// </summary>
        private void ClearEntries()
        {
            _allEntries.Clear();
            Entries.Clear();
            TotalGross = TotalDeductions = TotalNet = TotalOutstanding = 0;
            OnPropertyChanged(nameof(IsEntriesEmpty));
            OnPropertyChanged(nameof(EntryCount));
        }

        /// <summary>
        /// Sums each money column over the loaded rows. An empty list gives zero for every total.
        /// </summary>
        private void UpdateSummary()
        {
            TotalGross      = _allEntries.Sum(e => e.GrossEarnings);
            TotalDeductions = _allEntries.Sum(e => e.TotalDeductions);
            TotalNet        = _allEntries.Sum(e => e.NetSalary);
            TotalOutstanding = _allEntries.Sum(e => e.Outstanding);
        }
        /// <summary>
        /// Sums Outstanding over every advance the repository returns for the current school. The
        /// figure is school-wide rather than limited to the selected period.
        /// </summary>
        private async Task LoadAdvanceTotalAsync()
        {
            try
            {
                var advances = await _advanceRepo.GetBySchoolAsync(_schoolContext.CurrentSchoolId, true);
                var total = advances.Sum(a => a.Outstanding);
                // On failure this assignment is skipped, so the previously shown advance total
                // stays.
                await _dispatcher.InvokeAsync(() => TotalAdvancesOutstanding = total);
            }
            catch
            {
                // The payroll view must still load if the advance figure can't be fetched.
            }
        }
        
        
        /// <summary>
        /// The school and period ids are read before the first await, so a selection change during
        /// the run cannot redirect it.
        /// </summary>
        private async Task GenerateEntriesAsync()
        {
            if (SelectedPeriod is null) return;
            var schoolId = _schoolContext.CurrentSchoolId;
            var periodId = SelectedPeriod.Id;

            IsBusy = true;
            try
            {
                StatusMessage = _localization.Translate("Payroll_Status_Clearing", "Clearing entries…");

                // Progress<T> captures the current synchronization context when it is created.
                // Since commands start on the UI thread, each report updates StatusMessage there.
                var progress = new Progress<PayrollRunProgress>(p =>
                    StatusMessage = $"Generating {p.Done} of {p.Total}...");

                PayrollRunResult result = await _runService.GenerateAsync(schoolId, periodId, Actor, progress);
                // Replaces the "Generating x of y" text with the final counts once the service
                // returns.
                StatusMessage = BuildGenerationSummary(result.Generated, result.KeptPaid, result.NoProfile);
                // Reloads periods as well as entries, because generation can change the period
                // status that gates the other commands.
                await ReloadPeriodAsync(periodId);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Generation failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds the message from translated fragments, adding the optional parts only when their
        /// counts are positive. With default texts, 12 generated, 2 kept and 0 without a profile
        /// gives "12 generated · 2 left alone (already paid)".
        /// </summary>
        private string BuildGenerationSummary(int generated, int keptPaid, int noProfile)
        {
            var parts = new List<string> { string.Format(_localization.Translate("Payroll_Status_Generated", "{0} generated"), generated) };
            if (keptPaid  > 0) parts.Add(string.Format(_localization.Translate("Payroll_Status_KeptPaid", "{0} left alone (already paid)"), keptPaid));
            if (noProfile > 0) parts.Add(string.Format(_localization.Translate("Payroll_Status_NoProfile", "{0} skipped (no pay profile)"), noProfile));
            return string.Join(" · ", parts);
        }

        /// <summary>Lets <c>SetEntryStatusAsync</c>'s four-eyes check actually fire.</summary>
        private async Task ApproveEntryAsync(PayrollEntryRowVm? row)
        {
            // Repeats the CanExecute checks, because the row can change state between enabling the
            // button and running the command.
            if (row is null || SelectedPeriod is null || !row.CanApprove) return;
            await SetEntryStatusAsync(new[] { row.EntryId }, "Approved");
        }

        private async Task ApproveAllAsync()
        {
            if (SelectedPeriod is null) return;
            // Collects only rows that can be approved. If none qualify, SetEntryStatusAsync
            // returns at once on the empty list.
            var ids = _allEntries.Where(e => e.CanApprove).Select(e => e.EntryId).ToList();
            await SetEntryStatusAsync(ids, "Approved");
        }

        private async Task DisapproveEntryAsync(PayrollEntryRowVm? row)
        {
            if (row is null || SelectedPeriod is null || !row.CanDisapprove) return;
            await SetEntryStatusAsync([row.EntryId], "Pending");
        }

        /// <summary>
        /// Sends one batch status change with the current actor, and picks the message from the
        /// result counts. An empty id list or a missing period returns before IsBusy is set.
        /// </summary>
        private async Task SetEntryStatusAsync(IReadOnlyCollection<long> entryIds, string status)
        {
            if (SelectedPeriod is null || entryIds.Count == 0) return;
            var schoolId = _schoolContext.CurrentSchoolId;
            var periodId = SelectedPeriod.Id;

            IsBusy = true;
            try
            {
                PayrollApprovalResult result =
                    await _runService.SetEntryStatusAsync(schoolId, periodId, entryIds, status, Actor);

                // A refusal message takes precedence over the success count. For example, three
                // ids where one belongs to the user's own run give Moved 2 and RefusedSelfApproval
                // 1: only "1 not approved…" is shown, and the reload below still picks up the two
                // moved rows.
                if (result.RefusedSelfApproval > 0)
                {
                    StatusMessage = string.Format(
                        _localization.Translate("Payroll_Status_SelfApproval",
                            "{0} not approved: you generated this run, so somebody else must sign it off."),
                        result.RefusedSelfApproval);

                    // Nothing moved — still worth refreshing so the unchanged rows are visible.
                    if (result.Moved == 0)
                    {
                        await ReloadPeriodAsync(periodId);
                        return;
                    }
                }
                else
                {
                    // Every status other than "Approved" gets the sent-back wording, which matches
                    // the only other status this class sends, "Pending".
                    StatusMessage = string.Format(
                        status == "Approved"
                            ? _localization.Translate("Payroll_Status_ApprovedCount",    "{0} approved.")
                            : _localization.Translate("Payroll_Status_DisapprovedCount", "{0} sent back to pending."),
                        result.Moved);
                }

                await ReloadPeriodAsync(periodId);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Approval failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Refresh after a status change — totals, the period's pill and the available
        /// commands all hang off Period.Status. Reloading the period list refreshes the
        /// rows, so reselecting the current one (or assigning the reloaded row) updates
        /// those too.
        /// </summary>
        private async Task ReloadPeriodAsync(long periodId)
        {
            // Period rows are rebuilt, so the lookup is by Id. If the period no longer exists, the
            // current selection and entries are left untouched.
            await LoadPeriodsAsync();
            var refreshed = Periods.FirstOrDefault(p => p.Id == periodId);
            if (refreshed is null) return;

            // When the reloaded row is a different instance, assigning it goes through the setter.
            // That re-raises the status-dependent flags and starts the entry load in the
            // background instead of awaiting it here.
            if (ReferenceEquals(refreshed, SelectedPeriod))
                await LoadEntriesAsync(periodId);
            else
                SelectedPeriod = refreshed;
        }

        /// <summary>
        /// Asks the service to settle the period. An unsettled result either leads into the payout
        /// dialog or leaves a summary of who is still owed.
        /// </summary>
        private async Task MarkAsPaidAsync()
        {
            if (SelectedPeriod is null) return;
            var schoolId = _schoolContext.CurrentSchoolId;
            var periodId = SelectedPeriod.Id;

            IsBusy = true;
            try
            {
                PayrollSettlementResult settlement = await _runService.MarkPeriodPaidAsync(schoolId, periodId);

                // With 3 of 20 staff unpaid and 450000 owed, the default text reads "3 of 20 staff
                // are still owed 450,000 XAF." (separators depend on culture).
                if (!settlement.Settled)
                {
                    // Some staff are still owed. If payroll can write a cheque, offer to
                    // pay them now instead of making the user go find the payout screen.
                    if (await OfferToPayAsync(schoolId, periodId, settlement))
                        return;

                    StatusMessage = string.Format(
                        _localization.Translate("Payroll_Status_StillOutstanding",
                            "{0} of {1} staff are still owed {2:N0} XAF."),
                        settlement.UnsettledCount, settlement.TotalCount, settlement.OutstandingTotal);
                    // Only entries are reloaded here, because the period list is not refetched on
                    // this path.
                    await LoadEntriesAsync(periodId);
                    return;
                }

                await ReloadPeriodAsync(periodId);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Mark as paid failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Marking payroll paid is sometimes done without the money actually leaving - a
        /// bank transfer, or settled by hand. The staff are simply still owed. Asking here
        /// puts that decision inside the "Paid" flow.
        /// </summary>
        private async Task<bool> OfferToPayAsync(
            long schoolId, long periodId, PayrollSettlementResult settlement)
        {
            // Writing payments needs MANAGE_PAYROLL, even though mark-paid itself is gated by
            // APPROVE_PAYROLL. An approver without it gets the outstanding-count message instead.
            if (!CanManagePayroll || SelectedPeriod is null) return false;

            var services = App.Services;
            var accounts = services.GetRequiredService<IAccountRepository>();
            // The dialog is prefilled with the period name, the unsettled head count and the
            // amount owed. The account repository is resolved from the application container
            // because it is not a dependency of this class.
            var vm = new ViewModels.Forms.PayPeriodViewModel(
                accounts,
                _schoolContext,
                _localization,
                SelectedPeriod.PeriodName ?? string.Empty,
                settlement.UnsettledCount,
                settlement.OutstandingTotal);

            var window = new PayPeriodWindow(vm) { Owner = ActiveOwner() };
            // Cancelling or closing the dialog returns false, so the caller shows the outstanding
            // message.
            if (window.ShowDialog() != true) return false;

            // Uses the cash account, expense account and date chosen in the dialog. Any exception
            // from the payout reaches the catch in MarkAsPaidAsync.
            PayrollPayoutResult result = await _runService.PayPeriodAsync(
                schoolId, _schoolContext.CurrentAcademicYearId, periodId,
                new PayrollPayoutRequest(
                    vm.CashAccount.Id,
                    vm.ExpenseAccount.Id,
                    vm.TransactionDate),
                PayrollActor.Desktop(_session.CurrentUser?.Id));

            // The partial-payment message names at most the first three employees that failed,
            // while still reporting the full failure count.
            StatusMessage = result.AllPaid
                ? string.Format(_localization.Translate("Payroll_Status_Paid",
                    "{0} salary payments written, {1:N0} XAF in all."), result.Paid, result.Total)
                : string.Format(_localization.Translate("Payroll_Status_PaidWithProblems",
                    "{0} paid, {1:N0} XAF. {2} could not be: {3}."),
                    result.Paid, result.Total, result.Problems.Count,
                    string.Join(", ", result.Problems.Take(3).Select(p => p.EmployeeName)));

            await ReloadPeriodAsync(periodId);
            return true;
        }

        /// <summary>
        /// Builds a new report view model for each print and resolves the report runner from the
        /// container. The whole loaded list is printed for the selected period.
        /// </summary>
        private async Task PrintAllPayslipsAsync()
        {
            if (Entries.Count == 0 || SelectedPeriod is null) return;
            var vm = new Reports.PayslipReportViewModel(_entryRepo, _profileRepo, _schoolContext, _localization, _reportOverlay, App.Services.GetRequiredService<Windows.Reporting.Hosting.IReportRunner>());
            await vm.PrintAllAsync(_allEntries, SelectedPeriod);
        }
        /// <summary>
        /// The row is null when the command parameter is not an entry row, and the method then does
        /// nothing.
        /// </summary>
        private async Task PrintPayslipAsync(PayrollEntryRowVm? row)
        {
            if (row is null || SelectedPeriod is null) return;
            var vm = new Reports.PayslipReportViewModel(_entryRepo, _profileRepo, _schoolContext, _localization, _reportOverlay, App.Services.GetRequiredService<Windows.Reporting.Hosting.IReportRunner>());
            await vm.PrintSingleAsync(row, SelectedPeriod);
        }

        /// <summary>
        /// The dialog is modal. Each PeriodsChanged raised while it is open reloads the period list
        /// behind it.
        /// </summary>
        private void OpenManagePeriodsWindow()
        {
            var vm = new PayrollPeriodsManagerViewModel(_periodRepo, _ids, _schoolContext, _localization, _session);
            vm.PeriodsChanged += async (_, _) => await LoadPeriodsAsync();
            new PayrollPeriodsManagerWindow(vm) { Owner = ActiveOwner() }.ShowDialog();
        }
        /// <summary>
        /// Grades and pay components are edited in a modal window. Nothing on this page is reloaded
        /// when it closes.
        /// </summary>
        private void OpenSettings()
        {
            var vm = new ViewModels.Forms.PayrollSettingsViewModel(_gradeRepo, _componentRepo, _schoolContext, _session);
            new PayrollSettingsWindow(vm) { Owner = ActiveOwner() }.ShowDialog();
        }
        /// <summary>
        /// Parents dialogs to the currently active window, falling back to the main window. Without
        /// a running Application this yields null, and the dialog opens unowned.
        /// </summary>
        private static Window? ActiveOwner()
            => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current?.MainWindow;
    }
}
