/*
 * Drives the fee-collection form by loading the current school's classes and cash accounts, then
 * reloading lists as the cashier picks a class and a pupil. Choosing a class loads its pupils, the
 * fees charged to it and the fee names, and builds one FeeLineViewModel per fee. Choosing a pupil
 * loads that pupil's earlier collections and discounts for the academic year into each line's paid
 * and discount amounts, and those amounts cap what can be typed. Saving sends every valid line to
 * the fee collection service as one receipt, then reports any refusal or overpayment, can print,
 * and either closes or reloads. In edit mode the receipt's own lines limit and prefill the fee
 * lines, and two one-shot student ids carry a pupil choice across the asynchronous class load.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Reports;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class CollectFeesViewModel : ViewModelBase
{
    private readonly IFeeCollectionService _feeCollection;
    private readonly ICollectionRepository _collectionRepo;
    private readonly ISchoolFeeRepository _schoolFeeRepo;
    private readonly IFeeRepository _feeRepo;
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly IDiscountRepository _discountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly ReceiptReportViewModel _receiptReport;
    /// <summary>
    /// Set once by the constructor; a non-null value keeps the form in edit mode for its whole life
    /// and is the id DeleteAsync removes.
    /// </summary>
    private readonly long? _editCollectionId;
    /// <summary>
    /// One-shot pupil id from LoadEditModeAsync, read and cleared by OnClassChangedAsync once the
    /// class's pupils are loaded; while it is set, a class change does not reset SelectedStudent.
    /// </summary>
    private long? _editPreSelectStudentId;
    /// <summary>
    /// One-shot pupil id from UseRegisteredStudentAsync, consumed by the class load in the same way
    /// as the edit-mode id.
    /// </summary>
    private long? _pendingStudentId;
    private int _classLoadVersion;
    private int _studentLoadVersion;

    // ── Collections ──────────────────────────────────────────────────────────

    public ObservableCollection<Class> Classes { get; } = new();
    public ObservableCollection<StudentPickerItem> Students { get; } = new();
    public ObservableCollection<Account> CashAccounts { get; } = new();
    public ObservableCollection<FeeLineViewModel> FeeLines { get; } = new();

    // ── Selections ───────────────────────────────────────────────────────────

    /// <summary>
    /// The full set of collection records for the current receipt,
    /// needed to populate per-fee amounts in edit mode.
    /// </summary>
    private List<Collection>? _batchCollections;

    private Class? _selectedClass;
    public Class? SelectedClass
    {
        get => _selectedClass;
        // The load starts on every assignment, even a repeat of the same class, and is not
        // awaited; it reads SelectedClass, so the field must be stored first.
        set { SetField(ref _selectedClass, value); _ = OnClassChangedAsync(); }
    }

    private StudentPickerItem? _selectedStudent;
    public StudentPickerItem? SelectedStudent
    {
        get => _selectedStudent;
        // Every assignment, including null, clears typed amounts and reloads the pupil's payment
        // history without awaiting it.
        set { SetField(ref _selectedStudent, value); _ = OnStudentChangedAsync(); }
    }

    private Account? _selectedCashAccount;
    public Account? SelectedCashAccount
    {
        get => _selectedCashAccount;
        // The cash account is one of the CanSave conditions, so the save buttons are re-queried.
        set { SetField(ref _selectedCashAccount, value); RaiseCanSave(); }
    }

    private DateTime _transactionDate = DateTime.Today;
    public DateTime TransactionDate
    {
        get => _transactionDate;
        set => SetField(ref _transactionDate, value);
    }

    // ── UI State ─────────────────────────────────────────────────────────────

    public bool IsEditMode => _editCollectionId.HasValue;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Busy state blocks saving and deleting while a load or save is running.
        private set { SetField(ref _isBusy, value); RaiseCanSave(); }
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    private bool _isLoadingStudents;
    public bool IsLoadingStudents
    {
        get => _isLoadingStudents;
        private set => SetField(ref _isLoadingStudents, value);
    }

    private bool _isLoadingFees;
    public bool IsLoadingFees
    {
        get => _isLoadingFees;
        private set => SetField(ref _isLoadingFees, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from this field and so needs its own notification.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// Not raised automatically when FeeLines changes, so the class load raises it after clearing
    /// and after filling the lines.
    /// </summary>
    public bool HasFeeLines => FeeLines.Count > 0;

    // ── Save Guard ───────────────────────────────────────────────────────────

    public bool CanSave =>
        !IsBusy
        && SelectedClass != null
        && SelectedStudent != null
        && SelectedCashAccount != null
        && FeeLines.Any(f => f.HasValidAmount);

    /// <summary>
    /// The three save commands share the CanSave predicate, so anything that changes it calls
    /// RaiseCanSave to have WPF ask again.
    /// </summary>
    public ICommand OpenHelpCommand { get; }
    public ICommand SaveAndContinueCommand { get; }
    public ICommand SaveAndCloseCommand { get; }
    public ICommand SaveAndPrintCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RegisterStudentCommand { get; }
    public ICommand AddDiscountCommand { get; }
    public ICommand ManageFeesCommand { get; }

    public event EventHandler? Saved;
    /// <summary>
    /// The bool argument is true in every call made here.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;
    public event EventHandler? RegisterStudentRequested;
    public event EventHandler? AddDiscountRequested;
    public event EventHandler? ManageFeesRequested;

    // ── Constructor ───────────────────────────────────────────────────────────

    public CollectFeesViewModel(
        IFeeCollectionService feeCollection,
        ICollectionRepository collectionRepo,
        ISchoolFeeRepository schoolFeeRepo,
        IFeeRepository feeRepo,
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        IAccountRepository accountRepo,
        IDiscountRepository discountRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        ReceiptReportViewModel receiptReport,
        long? editCollectionId = null)
    {
        _feeCollection = feeCollection ?? throw new ArgumentNullException(nameof(feeCollection));
        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
        _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _discountRepo = discountRepo ?? throw new ArgumentNullException(nameof(discountRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _receiptReport = receiptReport ?? throw new ArgumentNullException(nameof(receiptReport));
        _editCollectionId = editCollectionId;

        // The save commands differ only in whether the form closes and prints afterwards.
        SaveAndContinueCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: false), _ => CanSave);
        SaveAndCloseCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true), _ => CanSave);
        SaveAndPrintCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true, printAfter: true), _ => CanSave);
        // Deleting is offered only for a receipt opened for editing, and not while busy.
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => IsEditMode && !IsBusy);
        RegisterStudentCommand = new RelayCommand(_ => RegisterStudentRequested?.Invoke(this, EventArgs.Empty));
        AddDiscountCommand = new RelayCommand(_ => AddDiscountRequested?.Invoke(this, EventArgs.Empty));
        // Managing fees needs a class to work on.
        ManageFeesCommand = new RelayCommand(_ => ManageFeesRequested?.Invoke(this, EventArgs.Empty), _ => SelectedClass != null);

        // The help service is looked up at run time; if none is registered, the cast yields null
        // and nothing opens.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.collect-fees"));

        // Started without awaiting; InitAsync catches its own exceptions and shows them through
        // ErrorMessage.
        _ = InitAsync();
    }

    // ── Load ─────────────────────────────────────────────────────────────────

    private async Task InitAsync()
    {
        // Keeps the save commands disabled until the lookup lists are filled.
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // Both queries run together, and WhenAll guarantees that .Result below is already
            // complete and does not block.
            var classTask = _classRepo.GetClassesAsync(schoolId);
            var accountTask = _accountRepo.GetAccountsBySchoolAsync(schoolId);

            await Task.WhenAll(classTask, accountTask);

            foreach (var c in classTask.Result)
                Classes.Add(c);

            // Only accounts whose AccountType equals "Cash" exactly, with case-sensitive
            // comparison, can receive collections.
            foreach (var a in accountTask.Result.Where(a => a.AccountType == "Cash"))
                CashAccounts.Add(a);

            // Defaults to the first cash account; with none available the selection stays null and
            // CanSave stays false.
            SelectedCashAccount = CashAccounts.FirstOrDefault();

            // Must run after Classes and CashAccounts are filled, because the edit load matches
            // the receipt's ids against them.
            if (_editCollectionId.HasValue)
                await LoadEditModeAsync(_editCollectionId.Value);
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectFees_Error_Load", "Could not load form data") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads an existing receipt. Receipt mode gathers every line that shares the receipt
    /// number so the operator sees what was paid across all fees at once.
    /// </summary>
    private async Task LoadEditModeAsync(long collectionId)
    {
        var schoolId = _schoolContext.CurrentSchoolId;
        // Looked up within the current school only; a miss shows an error and leaves the form
        // empty.
        var collection = await _collectionRepo.GetCollectionByIdAsync(schoolId, collectionId);
        if (collection == null)
        {
            ErrorMessage = _localization.Translate("CollectFees_Error_NotFound", "Transaction not found.");
            return;
        }

        TransactionDate = collection.TransactionDate;
        // If the receipt's account is not among the cash accounts, the selection becomes null and
        // saving stays disabled.
        SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Id == collection.CashAccount);

        // With a receipt number, every collection sharing it is fetched. For example, receipt 120
        // holding a tuition line and a uniform line yields both. Without a number, only this
        // single collection is used.
        _batchCollections = collection.ReceiptNumber.HasValue
            ? await _collectionRepo.GetCollectionsByReceiptAsync(schoolId, collection.ReceiptNumber.Value)
            : new List<Collection> { collection };

        // Must be set before SelectedClass, because that setter starts the class load, which reads
        // this id; in the other order the pupil would be cleared rather than preselected.
        _editPreSelectStudentId = collection.StudentId;
        // Starts the class load without awaiting it, so InitAsync can clear IsBusy before pupils
        // and fees arrive.
        SelectedClass = Classes.FirstOrDefault(c => c.Id == collection.ClassId);
    }

    private async Task OnClassChangedAsync()
    {
        var loadVersion = ++_classLoadVersion;
        Students.Clear();
        FeeLines.Clear();

        // While a handed-over pupil is waiting, the current selection is left alone until the load
        // assigns that pupil.
        if (_editPreSelectStudentId == null && _pendingStudentId == null)
            SelectedStudent = null;

        ErrorMessage = null;

        OnPropertyChanged(nameof(HasFeeLines));

        // With no class, the form simply stays empty.
        if (SelectedClass == null)
            return;

        IsLoadingStudents = true;
        IsLoadingFees = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var ayId = _schoolContext.CurrentAcademicYearId;
            var classId = SelectedClass.Id;

            var studentsTask = _studentRepo.GetStudentsByClassAsync(schoolId, classId, ayId);
            var schoolFeesTask = _schoolFeeRepo.GetByClassAsync(schoolId, classId, ayId);
            var feesTask = _feeRepo.GetFeesBySchoolAsync(schoolId);

            await Task.WhenAll(studentsTask, schoolFeesTask, feesTask);
            if (loadVersion != _classLoadVersion)
                return;

            // A duplicate fee Id would make ToDictionary throw, which is reported through the
            // catch below.
            var feeNameById = feesTask.Result.ToDictionary(f => f.Id, f => f.FeeName);

            foreach (var s in studentsTask.Result)
                Students.Add(new StudentPickerItem(s.Id, $"{s.FirstName} {s.LastName}".Trim()));

            // In edit mode only fees that appear on the receipt become lines, and collections with
            // no SchoolFeeId are ignored; a null set means every fee charged to the class is
            // shown.
            var batchFeeIds = IsEditMode && _batchCollections?.Count > 0
                ? _batchCollections.Where(c => c.SchoolFeeId.HasValue).Select(c => c.SchoolFeeId!.Value).ToHashSet()
                : null;

            foreach (var sf in schoolFeesTask.Result.Where(sf => batchFeeIds == null || batchFeeIds.Contains(sf.Id)))
            {
                // A fee whose name is not found gets fixed fallback text rather than failing the
                // load.
                var name = feeNameById.TryGetValue(sf.FeeId, out var n) ? n : "â€”";
                // Paid starts at 0 here; the real paid and discount amounts come from
                // OnStudentChangedAsync once a pupil is selected.
                var line = new FeeLineViewModel(sf.Id, name, sf.FeeAmount, 0);
                // Lets typing in any line re-evaluate CanSave through OnFeeLinePropertyChanged.
                line.PropertyChanged += OnFeeLinePropertyChanged;
                FeeLines.Add(line);
            }

            OnPropertyChanged(nameof(HasFeeLines));

            // Cleared before assignment so that later class changes clear the pupil normally; if
            // the pupil is not in this class, the selection becomes null.
            if (_editPreSelectStudentId.HasValue)
            {
                var preStudentId = _editPreSelectStudentId.Value;
                _editPreSelectStudentId = null;
                SelectedStudent = Students.FirstOrDefault(s => s.Id == preStudentId);
            }

            if (_pendingStudentId.HasValue)
            {
                var newlyRegistered = _pendingStudentId.Value;
                _pendingStudentId = null;
                SelectedStudent = Students.FirstOrDefault(s => s.Id == newlyRegistered);
            }
            // Do NOT call OnStudentChangedAsync() here — the student binding change triggers it.
            // Calling it manually would cause double-loading.
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectFees_Error_LoadClass", "Could not load class data") + ": " + ex.Message;
        }
        finally
        {
            IsLoadingStudents = false;
            IsLoadingFees = false;
        }
    }

    private async Task OnStudentChangedAsync()
    {
        var loadVersion = ++_studentLoadVersion;
        // Clear amounts on each new selection so we don't carry a previous
        // student's entries into the next receipt.
        foreach (var line in FeeLines)
        {
            // Clearing the text fires HasValidAmount, which re-raises CanSave through the line
            // handler.
            line.AmountText = string.Empty;
            line.UpdatePaidAmount(0);
        }

        // Raised before the early return so the save buttons disable even when no pupil is
        // selected.
        RaiseCanSave();

        if (SelectedStudent == null || SelectedClass == null)
            return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var ayId = _schoolContext.CurrentAcademicYearId;
            var studentId = SelectedStudent.Id;

            // History and discounts for the current academic year are fetched concurrently.
            var collectionsTask = _collectionRepo.GetCollectionsByStudentAsync(schoolId, studentId, ayId);
            var discountsTask = _discountRepo.GetByStudentAsync(schoolId, studentId, ayId);
            await Task.WhenAll(collectionsTask, discountsTask);
            if (loadVersion != _studentLoadVersion)
                return;

            var collections = collectionsTask.Result;
            // Discounts are totalled per fee. For example, discounts of 5,000 and 2,000 on the
            // same fee give 7,000.
            var discountsBySchoolFeeId = discountsTask.Result
                .GroupBy(d => d.SchoolFeeId)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

            if (IsEditMode && _batchCollections?.Count > 0)
            {
                // Edit mode: collections were already filtered to this receipt in
                // LoadEditModeAsync, so subtract this receipt's amounts before
                // setting â€” prevents double-counting as paid + prefilled amount.
                var batchIds = _batchCollections.Select(c => c.Id).ToHashSet();
                foreach (var line in FeeLines)
                {
                    // Takes the first receipt line for this fee, if any, to prefill the amount.
                    var batchLine = _batchCollections.FirstOrDefault(c => c.SchoolFeeId == line.SchoolFeeId);
                    // Example: a 50,000 fee with 20,000 on an earlier receipt, 10,000 on this
                    // receipt and a 5,000 discount gives paid 20,000, balance 25,000 and a valid
                    // prefill of 10,000. Counting this receipt as paid would give a balance of
                    // 15,000.
                    var otherPaid = collections
                        .Where(c => c.SchoolFeeId == line.SchoolFeeId && !batchIds.Contains(c.Id))
                        .Sum(c => c.AmountReceived);
                    var discountTotal = discountsBySchoolFeeId.GetValueOrDefault(line.SchoolFeeId, 0);

                    line.UpdatePaidAmount(otherPaid);
                    line.UpdateDiscountAmount(discountTotal);

                    if (batchLine != null)
                    {
                        // The prefill is the amount already recorded, and the existing id travels
                        // into FeeCollectionEntry so the service receives which collection the
                        // line belongs to.
                        line.AmountText = batchLine.AmountReceived.ToString();
                        line.ExistingCollectionId = batchLine.Id;
                        line.ExistingReceiptNumber = batchLine.ReceiptNumber;
                    }
                }
            }
            else
            {
                // For a new receipt, every earlier collection for the fee counts as paid.
                foreach (var line in FeeLines)
                {
                    var paid = collections
                        .Where(c => c.SchoolFeeId == line.SchoolFeeId)
                        .Sum(c => c.AmountReceived);
                    var discountTotal = discountsBySchoolFeeId.GetValueOrDefault(line.SchoolFeeId, 0);
                    line.UpdatePaidAmount(paid);
                    line.UpdateDiscountAmount(discountTotal);
                }
            }

            RaiseCanSave();
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectFees_Error_LoadStudent", "Could not load payment history") + ": " + ex.Message;
        }
    }

    // ── Save ─────────────────────────────────────────────────────────────────

    private async Task SaveAsync(bool closeAfter, bool printAfter = false)
    {
        // Checked again because the command can run after state has changed since the buttons were
        // last re-queried.
        if (!CanSave) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // Every line the user touched becomes one line on this receipt. Lines left
            // untouched, or invalid (over balance, negative), are left out.
            var entries = FeeLines
                .Where(f => f.HasValidAmount)
                .Select(f => new FeeCollectionEntry(f.SchoolFeeId, f.ParsedAmount!.Value, f.ExistingCollectionId))
                .ToList();

            // The localized "and" word and the details format are passed for the service to use,
            // since it has no localization of its own here.
            var request = new FeeCollectionRequest(
                _schoolContext.CurrentAcademicYearId,
                SelectedClass!.Id,
                SelectedStudent!.Id,
                SelectedCashAccount!.Id,
                TransactionDate,
                entries,
                _localization.Translate("Transaction_Details_And", "and"),
                _localization.Translate("Transaction_Details_Format", "Being {0} received"));

            var result = await _feeCollection.SaveAsync(schoolId, request);

            // A refusal means nothing was recorded, so the form stays open with the matching
            // message.
            if (!result.Collected)
            {
                ErrorMessage = DescribeRefusal(result.Refusal);
                return;
            }

            // An overpayment is still a successful save; the message lists the names the service
            // returns.
            if (result.HasOverpayment)
            {
                StatusMessage = string.Format(
                    _localization.Translate("CollectFees_Overpaid", "More was taken than was owed on: {0}. It has been recorded."),
                    string.Join(", ", result.Overpaid));
            }

            // Raised before printing and closing so listeners can refresh even if printing then
            // fails.
            Saved?.Invoke(this, EventArgs.Empty);

            // Printing needs a positive receipt number from the service.
            if (printAfter && result.ReceiptNumber > 0)
            {
                StatusMessage = _localization.Translate("Receipt_Building", "Building receipt…");
                await _receiptReport.PrintAsync(result.ReceiptNumber);
            }

            if (closeAfter)
            {
                CloseRequested?.Invoke(this, true);
            }
            else
            {
                // Saving and continuing reloads the pupil's history, so the amounts just saved
                // count as paid and the entry boxes clear.
                await OnStudentChangedAsync();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectFees_Error_Save", "Failed to save") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any refusal value not listed here falls back to the general save failure text.
    /// </summary>
    private string DescribeRefusal(FeeCollectionRefusal refusal) => refusal switch
    {
        FeeCollectionRefusal.NoStudent => _localization.Translate("CollectFees_Refuse_Student", "Choose the pupil the money is for."),
        FeeCollectionRefusal.NoCashAccount => _localization.Translate("CollectFees_Refuse_CashAccount", "Choose the cash account the money goes into."),
        FeeCollectionRefusal.NothingEntered => _localization.Translate("CollectFees_Refuse_Nothing", "Enter an amount against at least one fee."),
        FeeCollectionRefusal.NegativeAmount => _localization.Translate("CollectFees_Refuse_Amount", "An amount cannot be negative. A refund is not a collection."),
        FeeCollectionRefusal.FeeNotCharged => _localization.Translate("CollectFees_Refuse_FeeNotCharged", "One of those fees is not charged to this class, so nothing was saved."),
        _ => _localization.Translate("CollectFees_Error_Save", "Failed to save")
    };

    private async Task DeleteAsync()
    {
        // Only a receipt opened for editing has an id to delete.
        if (!_editCollectionId.HasValue) return;

        // Modal confirmation; any answer other than Yes cancels the delete with nothing changed.
        var result = MessageBox.Show(
            _localization.Translate("CollectFees_Delete_Confirm", "Delete this transaction? This cannot be undone."),
            _localization.Translate("CollectFees_Delete_Title", "Confirm Delete"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            // Deletes by the id the form was opened with, then signals listeners and asks the view
            // to close.
            await _collectionRepo.DeleteCollectionAsync(_schoolContext.CurrentSchoolId, _editCollectionId.Value);
            Saved?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectFees_Error_Delete", "Failed to delete") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnFeeLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change in a line's validity can change CanSave.
        if (e.PropertyName == nameof(FeeLineViewModel.HasValidAmount))
            RaiseCanSave();
    }

    private void RaiseCanSave()
    {
        OnPropertyChanged(nameof(CanSave));
        // Makes WPF call CanExecute again on every command, including the save and delete buttons.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Runs the full class load, which rebuilds the fee lines and clears typed amounts.
    /// </summary>
    public async Task ReloadFeesForCurrentClassAsync()
    {
        if (SelectedClass == null)
            return;
        await OnClassChangedAsync();
    }

    /// <summary>
    /// Refreshes only discounts, keeping paid amounts and typed text; a larger discount shrinks
    /// Balance and can make a typed amount invalid.
    /// </summary>
    public async Task RefreshDiscountsAsync()
    {
        if (SelectedStudent == null || SelectedClass == null)
            return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var ayId = _schoolContext.CurrentAcademicYearId;
            var studentId = SelectedStudent.Id;

            var discounts = await _discountRepo.GetByStudentAsync(schoolId, studentId, ayId);
            var discountsBySchoolFeeId = discounts
                .GroupBy(d => d.SchoolFeeId)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

            foreach (var line in FeeLines)
                line.UpdateDiscountAmount(discountsBySchoolFeeId.GetValueOrDefault(line.SchoolFeeId, 0));

            RaiseCanSave();
        }
        catch
        {
            // Silently fail — discounts will recalculate on next student selection
        }
    }

    /// <summary>
    /// Refreshes the pupil list only; fee lines and typed amounts are left untouched.
    /// </summary>
    public async Task ReloadStudentsAsync()
    {
        if (SelectedClass == null)
            return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var ayId = _schoolContext.CurrentAcademicYearId;
            var studentsTask = _studentRepo.GetStudentsByClassAsync(schoolId, SelectedClass.Id, ayId);
            var students = await studentsTask;

            Students.Clear();
            foreach (var s in students)
                Students.Add(new StudentPickerItem(s.Id, $"{s.FirstName} {s.LastName}".Trim()));
        }
        catch
        {
            // Silently fail — student list will be stale but user can retry
        }
    }

    /// <summary>
    /// Selects a just-registered pupil in the form the operator is already
    /// using, rather than leaving them to find the class and the name again.
    /// The pupil is in the centre's register already — that is why this is
    /// available at all; nothing here writes anything.
    /// If the operator has begun keying amounts against a different pupil,
    /// (amounts have been entered), the registration is left where it is.
    /// </summary>
    public async Task UseRegisteredStudentAsync(long classId, long? studentId)
    {
        // Editing a receipt is not choosing for it; never reposition someone's work.
        if (IsEditMode)
            return;

        // Any typed amount, even an invalid one, blocks the switch.
        if (FeeLines.Any(f => !string.IsNullOrWhiteSpace(f.AmountText)))
            return;

        // The class must already be in the loaded list, or nothing happens.
        var target = Classes.FirstOrDefault(c => c.Id == classId);
        if (target == null)
            return;

        // Compared by reference because SelectedClass always holds one of the instances from
        // Classes.
        if (!ReferenceEquals(target, SelectedClass))
        {
            // Same pattern as edit mode: the class load consumes this flag.
            _pendingStudentId = studentId;
            // The class load started by this setter selects the pupil afterwards, so nothing more
            // is done here.
            SelectedClass = target;
            return;
        }

        // Same class: pick the pupil from the current list, or clear the selection if the pupil is
        // not there; a null studentId leaves the selection as it is.
        if (studentId is long id)
            SelectedStudent = Students.FirstOrDefault(s => s.Id == id);
    }

    // ── StudentPickerItem ─────────────────────────────────────────────────────

    public record StudentPickerItem(long Id, string FullName);

    // ── FeeLineViewModel ──────────────────────────────────────────────────────

    public class FeeLineViewModel : INotifyPropertyChanged
    {
        private long _paidAmount;
        private long _discountAmount;
        private string _amountText = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long SchoolFeeId { get; }
        public string FeeName { get; }
        public long FeeAmount { get; }

        public long PaidAmount => _paidAmount;
        public long DiscountAmount => _discountAmount;
        /// <summary>
        /// Clamped at zero. For example, a 30,000 fee with 25,000 paid and a 10,000 discount gives
        /// 0 rather than -5,000.
        /// </summary>
        public long Balance => Math.Max(0, FeeAmount - _paidAmount - _discountAmount);
        public bool IsFullyPaid => Balance <= 0;

        /// <summary>
        /// Amounts use N0 grouping in the current culture with a fixed FCFA suffix.
        /// </summary>
        public string FormattedDue => $"{FeeAmount:N0} FCFA";
        public string FormattedPaid => $"{_paidAmount:N0} FCFA";
        public string FormattedDiscount => $"{_discountAmount:N0} FCFA";
        public bool HasDiscount => _discountAmount > 0;
        /// <summary>
        /// A clamped balance shows the literal "Fully Paid" text.
        /// </summary>
        public string FormattedBalance => IsFullyPaid ? "Fully Paid" : $"{Balance:N0} FCFA";

        // Set in edit mode — null in save mode
        public long? ExistingCollectionId { get; set; }
        public long? ExistingReceiptNumber { get; set; }

        // By default nothing is entered — every fee starts at zero until the operator
        // fills in what was actually paid. Savers who pay part on each visit must not
        // be charged against a fee they did not touch.
        public string AmountText
        {
            get => _amountText;
            set
            {
                _amountText = value ?? string.Empty;
                Notify(nameof(AmountText));
                Notify(nameof(ParsedAmount));
                Notify(nameof(HasValidAmount));
                Notify(nameof(ValidationError));
            }
        }

        /// <summary>Parsed integer from AmountText, or null if blank/non-numeric.</summary>
        public long? ParsedAmount
        {
            // Trimmed and parsed as a plain integer, so thousands separators, decimals or values
            // beyond the long range give null.
            get
            {
                if (!string.IsNullOrWhiteSpace(_amountText) &&
                    long.TryParse(_amountText.Trim(), out var v))
                    return v;
                return null;
            }
        }

        /// <summary>
        /// True when AmountText parses to a positive integer and does not
        /// exceed the current outstanding balance.
        /// </summary>
        public bool HasValidAmount =>
            ParsedAmount is { } v && v > 0 && v <= Balance;

        /// <summary>
        /// A human-readable description of the current validation problem,
        /// suitable for display in a tooltip or inline error message.
        /// Null when the amount is valid (or when AmountText is blank).
        /// </summary>
        public string? ValidationError
        {
            // The checks run in order: blank, non-numeric, negative, over balance. A typed 0
            // passes all of them and shows no error, yet HasValidAmount is false, so such a line
            // is skipped on save.
            get
            {
                if (string.IsNullOrWhiteSpace(_amountText))
                    return null;                        // blank is acceptable — skipped on save

                if (!long.TryParse(_amountText.Trim(), out var v))
                    return "Enter a whole number.";

                if (v < 0)
                    return "Amount cannot be negative.";

                if (v > Balance)
                    return $"Cannot exceed balance: {Balance:N0} FCFA";

                return null;
            }
        }

        /// <summary>
        /// The discount starts at 0 and is set later through UpdateDiscountAmount.
        /// </summary>
        public FeeLineViewModel(long schoolFeeId, string feeName, long feeAmount, long paidAmount)
        {
            SchoolFeeId = schoolFeeId;
            FeeName = feeName;
            FeeAmount = feeAmount;
            _paidAmount = paidAmount;
        }

        /// <summary>
        /// Changing paid moves Balance and therefore the validity of the typed amount, so both are
        /// re-announced.
        /// </summary>
        public void UpdatePaidAmount(long paid)
        {
            _paidAmount = paid;
            Notify(nameof(PaidAmount));
            Notify(nameof(Balance));
            Notify(nameof(IsFullyPaid));
            Notify(nameof(FormattedPaid));
            Notify(nameof(FormattedBalance));
            Notify(nameof(HasValidAmount));
            Notify(nameof(ValidationError));
        }

        /// <summary>
        /// A discount changes Balance just as a payment does, so the same dependents are notified.
        /// </summary>
        public void UpdateDiscountAmount(long discount)
        {
            _discountAmount = discount;
            Notify(nameof(DiscountAmount));
            Notify(nameof(HasDiscount));
            Notify(nameof(FormattedDiscount));
            Notify(nameof(Balance));
            Notify(nameof(IsFullyPaid));
            Notify(nameof(FormattedBalance));
            Notify(nameof(HasValidAmount));
            Notify(nameof(ValidationError));
        }
    }
}
