/*
 * Shows one student's fee position for the current school and academic year: per-fee amount due,
 * discount, paid and balance, grand totals, and the payment list, with commands to reprint a
 * chosen receipt or the latest one. The caller constructs it with the student's identity, then
 * calls LoadAsync, which fetches class fees, fee names, payments and discounts together. LoadAsync
 * joins them by school-fee id and pushes rows and totals to the bound collections through the
 * dispatcher captured at construction. FeeDetailRowViewModel and TransactionHistoryRowViewModel
 * are immutable display rows built during that load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Reports;

namespace ZalsaRen.Windows.ViewModels.Forms;

// ── Main ViewModel ────────────────────────────────────────────────────────────
public sealed class FeeCollectionDetailsViewModel : ViewModelBase
{
    // ── Dependencies ──────────────────────────────────────────────────────────

    private readonly ICollectionRepository _collectionRepo;
    private readonly ISchoolFeeRepository _schoolFeeRepo;
    private readonly IFeeRepository _feeRepo;
    private readonly IDiscountRepository _discountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Does the actual receipt build and print; this class only checks the receipt number and
    /// reports status.
    /// </summary>
    private readonly ReceiptReportViewModel _receiptReport;
    /// <summary>
    /// Captured from the constructing thread, and LoadAsync marshals all collection and total
    /// updates onto it, so the view model must be created on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    // ── Identity properties (passed in from the caller) ───────────────────────

    public long StudentId { get; }
    public long ClassId { get; }
    public string StudentName { get; }
    public string ClassName { get; }
    public string StudentInitials { get; }
    public string AccentColor { get; }

    // ── Collections ───────────────────────────────────────────────────────────

    public ObservableCollection<FeeDetailRowViewModel> FeeRows { get; }
        = new ObservableCollection<FeeDetailRowViewModel>();

    /// <summary>
    /// Cleared and refilled on each load, ordered oldest first with the receipt number breaking
    /// ties on the same date.
    /// </summary>
    public ObservableCollection<TransactionHistoryRowViewModel> Transactions { get; }
        = new ObservableCollection<TransactionHistoryRowViewModel>();

    // ── Summary properties ────────────────────────────────────────────────────

    private long _totalDue;
    public long TotalDue
    {
        get => _totalDue;
        // The formatted text is computed from the field, so its change is raised by hand after the
        // field is set.
        private set { SetField(ref _totalDue, value); OnPropertyChanged(nameof(FormattedTotalDue)); }
    }

    private long _totalDiscount;
    public long TotalDiscount
    {
        get => _totalDiscount;
        private set { SetField(ref _totalDiscount, value); OnPropertyChanged(nameof(FormattedTotalDiscount)); }
    }

    private long _totalPaid;
    public long TotalPaid
    {
        get => _totalPaid;
        private set { SetField(ref _totalPaid, value); OnPropertyChanged(nameof(FormattedTotalPaid)); }
    }

    private long _totalBalance;
    public long TotalBalance
    {
        get => _totalBalance;
        private set { SetField(ref _totalBalance, value); OnPropertyChanged(nameof(FormattedTotalBalance)); }
    }

    /// <summary>
    /// Computed and not raised by the TotalDiscount setter; LoadAsync raises it after setting the
    /// totals.
    /// </summary>
    public bool HasDiscount => _totalDiscount > 0;

    /// <summary>
    /// N0 groups digits by the current culture and drops decimals, so 125000 shows as 125,000 under
    /// an English culture, followed by the fixed currency suffix.
    /// </summary>
    public string FormattedTotalDue => $"{_totalDue:N0} FCFA";
    public string FormattedTotalDiscount => $"{_totalDiscount:N0} FCFA";
    public string FormattedTotalPaid => $"{_totalPaid:N0} FCFA";
    public string FormattedTotalBalance => $"{_totalBalance:N0} FCFA";

    /// <summary>
    /// Starts true so the history reads as empty until a load succeeds.
    /// </summary>
    private bool _noTransactions = true;
    public bool NoTransactions
    {
        get => _noTransactions;
        private set => SetField(ref _noTransactions, value);
    }

    // ── Status & error ────────────────────────────────────────────────────────

    private bool _isBusy = true;
    /// <summary>
    /// Starts true through its field so the view reads as busy before LoadAsync is first called;
    /// both loading and receipt printing clear it in their finally blocks.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    private string _errorMessage;
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    /// <summary>
    /// ErrorMessage raises this in its setter, so assigning null or an empty message clears the
    /// error state.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    // ── Commands ──────────────────────────────────────────────────────────────

    public ICommand OpenHelpCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand PrintReceiptCommand { get; }
    public ICommand CloseCommand { get; }

    /// <summary>
    /// Fired by the Close command. The window subscribes and calls Close().
    /// </summary>
    public event EventHandler CloseRequested;

    // ── Constructor ───────────────────────────────────────────────────────────

    public FeeCollectionDetailsViewModel(
        long studentId,
        long classId,
        string studentName,
        string className,
        string studentInitials,
        string accentColor,
        ICollectionRepository collectionRepo,
        ISchoolFeeRepository schoolFeeRepo,
        IFeeRepository feeRepo,
        IDiscountRepository discountRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        ReceiptReportViewModel receiptReport)
    {
        StudentId = studentId;
        ClassId = classId;
        StudentName = studentName;
        ClassName = className;
        StudentInitials = studentInitials;
        AccentColor = accentColor;

        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
        _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
        _discountRepo = discountRepo ?? throw new ArgumentNullException(nameof(discountRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _receiptReport = receiptReport ?? throw new ArgumentNullException(nameof(receiptReport));
        _dispatcher = Dispatcher.CurrentDispatcher;

        PrintCommand = new AsyncRelayCommand(_ => OnPrintAsync());
        // A parameter that is not a TransactionHistoryRowViewModel maps to receipt 0, which
        // PrintReceiptAsync turns into the no-receipt message instead of printing.
        PrintReceiptCommand = new AsyncRelayCommand(
            row => PrintReceiptAsync((row as TransactionHistoryRowViewModel)?.ReceiptNumber ?? 0));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        // The help service is looked up each time the command runs; if none is registered, the
        // command does nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.fee-collection-details"));
    }

    // ── Load logic ────────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        // Clears any earlier error before fetching, so a retry that succeeds leaves no stale
        // message.
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;

            // ── Step 1: Run the four independent fetches in parallel ───────────
            var schoolFeesTask = _schoolFeeRepo.GetByClassAsync(schoolId, ClassId, yearId);
            // These fees become an id-to-name dictionary below; duplicate fee ids there make
            // ToDictionary throw, and the load ends with the error message.
            var feesTask = _feeRepo.GetFeesBySchoolAsync(schoolId);
            var collectionsTask = _collectionRepo.GetCollectionsByStudentAsync(schoolId, StudentId, yearId);
            var discountsTask = _discountRepo.GetByStudentAsync(schoolId, StudentId, yearId);

            // If any fetch faults, the await rethrows, the catch shows its message and no rows are
            // rebuilt; the .Result reads below cannot block because all four tasks have completed
            // here.
            await Task.WhenAll(schoolFeesTask, feesTask, collectionsTask, discountsTask);

            // ── Step 2: Build fast-lookup dictionaries ────────────────────────
            var feeById = feesTask.Result
                .ToDictionary(f => f.Id, f => f.FeeName);

            // Discount and collection lookups are keyed by SchoolFeeId — the link
            // between a specific fee and a specific student. They must be joined
            // through schoolFees, not through FeeId, because a class can have two
            // schoolFees rows pointing to the same global Fee, which would cause
            // GroupBy(Fee.Id) to silently merge their amounts.
            var discountBySf = discountsTask.Result
                .GroupBy(d => d.SchoolFeeId)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

            // Collections with no SchoolFeeId count towards no fee's Paid value and so not towards
            // TotalPaid, though they still appear in Transactions.
            var paidBySf = collectionsTask.Result
                .Where(c => c.SchoolFeeId.HasValue)   // skip collections without a fee link
                .GroupBy(c => c.SchoolFeeId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));

            // ── Step 3: Build fee rows ────────────────────────────────────────
            var feeRows = schoolFeesTask.Result
                .OrderBy(sf => feeById.GetValueOrDefault(sf.FeeId, "?"))
                .Select(sf =>
                {
                    // A FeeId with no matching fee shows "?", and the rows are sorted by this same
                    // name.
                    string name = feeById.GetValueOrDefault(sf.FeeId, "?");
                    long due = sf.FeeAmount;
                    long disc = discountBySf.GetValueOrDefault(sf.Id);
                    long paid = paidBySf.GetValueOrDefault(sf.Id);
                    // The balance is clamped at zero: due 50000, discount 5000 and paid 47000 give
                    // -2000, stored as 0, while the row's HasOverpaid still reports the excess.
                    long balance = Math.Max(0, due - disc - paid);
                    return new FeeDetailRowViewModel(name, due, disc, paid, balance);
                })
                .ToList();

            // ── Step 4: Build transaction rows ────────────────────────────────
            var txRows = collectionsTask.Result
                .OrderBy(c => c.TransactionDate).ThenBy(c => c.ReceiptNumber)
                .Select(c =>
                {
                    // Each payment's school fee is found by a linear search over the class's fees;
                    // a missing link or an unknown school fee falls back to key 0 and yields "?"
                    // unless a fee has id 0.
                    string feeName =
                        !c.SchoolFeeId.HasValue ||
                        !feeById.TryGetValue(
                            schoolFeesTask.Result.FirstOrDefault(sf => sf.Id == c.SchoolFeeId)?.FeeId ?? 0,
                            out var name)
                        ? "?"
                        : name;

                    // A payment without a receipt number gets 0, which the print path treats as
                    // having no receipt.
                    return new TransactionHistoryRowViewModel(
                        c.ReceiptNumber ?? 0,
                        feeName,
                        c.AmountReceived,
                        c.TransactionDate,
                        c.TransactionDetails);
                })
                .ToList();

            // ── Step 5: Push everything to UI in one dispatcher call ───────────
            // A single InvokeAsync avoids multiple round-trips to the UI thread.
            await _dispatcher.InvokeAsync(() =>
            {
                // Everything in this block runs on the dispatcher thread, because
                // ObservableCollection changes raise CollectionChanged to the bound WPF views.
                FeeRows.Clear();
                foreach (var row in feeRows)
                    FeeRows.Add(row);

                // Totals add the clamped row balances, so an overpaid fee does not lower another:
                // balances of 10000 and 0, with 3000 overpaid on the second fee, give TotalBalance
                // 10000, not 7000.
                TotalDue = feeRows.Sum(r => r.Due);
                TotalDiscount = feeRows.Sum(r => r.Discount);
                TotalPaid = feeRows.Sum(r => r.Paid);
                TotalBalance = feeRows.Sum(r => r.Balance);
                OnPropertyChanged(nameof(HasDiscount));

                Transactions.Clear();
                foreach (var row in txRows)
                    Transactions.Add(row);

                NoTransactions = Transactions.Count == 0;
            });
        }
        catch (Exception ex)
        {
            // Only the message text is kept; fee rows, totals and history stay as the last
            // successful load left them.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Print logic ───────────────────────────────────────────────────────────

    /// <summary>Prints the receipt with the highest number for this student.</summary>
    private Task OnPrintAsync()
    {
        // The highest receipt number picks the receipt, not the latest date; with no transactions
        // FirstOrDefault gives 0 and the no-receipt message appears.
        long receiptNum = Transactions
            .OrderByDescending(t => t.ReceiptNumber)
            .Select(t => t.ReceiptNumber)
            .FirstOrDefault();

        return PrintReceiptAsync(receiptNum);
    }

    private async Task PrintReceiptAsync(long receiptNumber)
    {
        // Zero stands for a missing receipt from both callers, so the method stops here with an
        // information box and never sets the busy state.
        if (receiptNumber <= 0)
        {
            System.Windows.MessageBox.Show(
                _localization.Translate(
                    "Receipt_None_Message",
                    "No receipt found for this student."),
                _localization.Translate(
                    "Receipt_None_Title",
                    "Print Receipt"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        IsBusy = true;
        StatusMessage = _localization.Translate(
            "Receipt_Building",
            "Building receipt…");
        try
        {
            // Any failure from the report shows through ErrorMessage, and StatusMessage then keeps
            // the building text.
            await _receiptReport.PrintAsync(receiptNumber);
            StatusMessage = _localization.Translate(
                "Receipt_Done",
                "Done.");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

// ── Fee row display model ─────────────────────────────────────────────────────
public sealed class FeeDetailRowViewModel
{
    public string FeeName { get; }
    public long Due { get; }
    public long Discount { get; }
    public long Paid { get; }
    public long Balance { get; }
    public bool HasDiscount => Discount > 0;
    /// <summary>
    /// Balance arrives already clamped at zero by LoadAsync, so this is true both for an exactly
    /// paid fee and for an overpaid one.
    /// </summary>
    public bool IsFullyPaid => Balance <= 0;

    /// <summary>True when more was paid than this fee's amount after discount.</summary>
    public bool HasOverpaid => Paid > Due - Discount;

    public string FormattedDue => $"{Due:N0} FCFA";
    public string FormattedDiscount => $"{Discount:N0} FCFA";
    public string FormattedPaid => $"{Paid:N0} FCFA";
    /// <summary>
    /// A settled fee shows a dash instead of a zero amount.
    /// </summary>
    public string FormattedBalance => IsFullyPaid ? "—" : $"{Balance:N0} FCFA";

    public FeeDetailRowViewModel(
        string feeName,
        long due,
        long discount,
        long paid,
        long balance)
    {
        FeeName = feeName;
        Due = due;
        Discount = discount;
        Paid = paid;
        Balance = balance;
    }
}

// ── Transaction row display model ─────────────────────────────────────────────
public sealed class TransactionHistoryRowViewModel
{
    /// <summary>
    /// Colours for the row icons; the constructor picks one from the fee name's hash, so rows for
    /// the same fee name share a colour.
    /// </summary>
    private static readonly string[] _palette =
    {
        "#4CAF50","#2196F3","#FF9800","#9C27B0",
        "#00BCD4","#F44336","#3F51B5","#009688"
    };

    public long ReceiptNumber { get; }
    public string FeeName { get; }
    public long AmountReceived { get; }
    public string FormattedAmount => $"{AmountReceived:N0} FCFA";
    public string FormattedDate { get; }
    public string? TransactionDetails { get; }
    public string IconColor { get; }

    public TransactionHistoryRowViewModel(
        long receiptNumber,
        string feeName,
        long amountReceived,
        DateTime transactionDate,
        string? transactionDetails)
    {
        ReceiptNumber = receiptNumber;
        FeeName = feeName;
        AmountReceived = amountReceived;
        // Uses a fixed day-month-year pattern with the month abbreviation taken from the current
        // culture.
        FormattedDate = transactionDate.ToString("dd MMM yyyy");
        TransactionDetails = transactionDetails;
        // String hash codes are randomised per process in .NET, so a fee's colour stays the same
        // within one run but may change between runs.
        IconColor = _palette[Math.Abs(feeName.GetHashCode()) % _palette.Length];
    }
}
