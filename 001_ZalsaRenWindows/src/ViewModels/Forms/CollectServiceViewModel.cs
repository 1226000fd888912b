/*
 * Drives the service-payment form as CollectFeesViewModel does for fees. It loads the school's
 * classes and cash accounts; choosing a class loads its pupils, and choosing a pupil loads the
 * services that pupil is enrolled in, with what was already paid on each this year. Saving writes
 * one collection row per service with a valid amount under one receipt number and a narration of
 * the service names, and can print the receipt. In edit mode the receipt's own rows prefill and
 * limit the lines and are updated in place. The page is asked to register a pupil or to open the
 * pupil's services through events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Reports;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class CollectServiceViewModel : ViewModelBase
{
    private readonly ICollectionRepository _collectionRepo;
    private readonly IServiceEnrollmentRepository _enrollmentRepo;
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly ServiceReceiptReportViewModel _receiptReport;
    /// <summary>
    /// Set only when the form opens an existing row; IsEditMode and the delete command depend on
    /// it.
    /// </summary>
    private readonly long? _editCollectionId;
    /// <summary>
    /// In edit mode these are the service rows of the opened receipt, or only the opened row when
    /// it has no receipt number. They decide which lines are shown, and each of those lines is
    /// updated rather than inserted.
    /// </summary>
    private List<Collection>? _batchCollections;
    /// <summary>
    /// Holds the opened row's pupil until the class's pupils have loaded; OnClassChangedAsync
    /// selects that pupil and then clears this field.
    /// </summary>
    private long? _preSelectStudentId;

    private Class? _selectedClass;
    private StudentPickerItem? _selectedStudent;
    private Account? _selectedCashAccount;
    private DateTime _transactionDate = DateTime.Today;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private string? _errorMessage;

    public CollectServiceViewModel(
        ICollectionRepository collectionRepo,
        IServiceRegistrationRepository serviceRegRepo,
        IServiceEnrollmentRepository enrollmentRepo,
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        IAccountRepository accountRepo,
        IServiceRepository serviceRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        ServiceReceiptReportViewModel receiptReport,
        long? editCollectionId = null)
    {
        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _receiptReport = receiptReport ?? throw new ArgumentNullException(nameof(receiptReport));
        _editCollectionId = editCollectionId;

        // The three save commands share CanSave and differ only in whether the form closes and
        // prints afterwards.
        SaveAndContinueCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: false), _ => CanSave);
        SaveAndCloseCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true), _ => CanSave);
        SaveAndPrintCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true, printAfter: true), _ => CanSave);
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => IsEditMode && !IsBusy);
        AddStudentCommand = new RelayCommand(_ => AddStudentRequested?.Invoke(this, EventArgs.Empty), _ => !IsEditMode);
        // The SelectedStudent null-forgiving operator relies on the CanExecute below, which
        // requires a pupil.
        EnrollServicesCommand = new RelayCommand(_ => EnrollServicesRequested?.Invoke(this, SelectedStudent!),
            _ => SelectedStudent != null);
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.collect-service"));

        // Started without awaiting. Load errors surface through ErrorMessage, and IsBusy keeps
        // saving disabled while it runs.
        _ = InitAsync();
    }

    public ObservableCollection<Class> Classes { get; } = new();
    public ObservableCollection<StudentPickerItem> Students { get; } = new();
    public ObservableCollection<Account> CashAccounts { get; } = new();
    public ObservableCollection<ServiceLineViewModel> ServiceLines { get; } = new();

    public Class? SelectedClass
    {
        get => _selectedClass;
        // Each class change reloads the pupils without awaiting, and that load may reset the pupil
        // and its lines.
        set { SetField(ref _selectedClass, value); _ = OnClassChangedAsync(); }
    }

    public StudentPickerItem? SelectedStudent
    {
        get => _selectedStudent;
        // Every pupil change rebuilds the service lines; setting null simply leaves them empty.
        set { SetField(ref _selectedStudent, value); _ = RefreshServiceLinesAsync(); }
    }

    public Account? SelectedCashAccount
    {
        get => _selectedCashAccount;
        set { SetField(ref _selectedCashAccount, value); RaiseCanSave(); }
    }

    public DateTime TransactionDate { get => _transactionDate; set => SetField(ref _transactionDate, value); }

    public bool IsEditMode => _editCollectionId.HasValue;
    public bool IsBusy { get => _isBusy; private set { SetField(ref _isBusy, value); RaiseCanSave(); } }
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);
    public bool HasServiceLines => ServiceLines.Count > 0;

    /// <summary>
    /// At least one line must hold a valid amount. Lines without one do not block saving; SaveAsync
    /// skips them.
    /// </summary>
    public bool CanSave => !IsBusy && SelectedClass != null && SelectedStudent != null
                           && SelectedCashAccount != null && ServiceLines.Any(l => l.HasValidAmount);

    public ICommand SaveAndContinueCommand { get; }
    public ICommand SaveAndCloseCommand { get; }
    public ICommand SaveAndPrintCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AddStudentCommand { get; }
    public ICommand EnrollServicesCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    public event EventHandler? Saved;
    public event EventHandler? CloseRequested;
    public event EventHandler? AddStudentRequested;
    public event EventHandler<StudentPickerItem>? EnrollServicesRequested;

    /// <summary>
    /// Only accounts of type "Cash" are offered, and the first is preselected, so a school without
    /// one cannot save.
    /// </summary>
    private async Task InitAsync()
    {
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            foreach (var c in await _classRepo.GetClassesAsync(schoolId)) Classes.Add(c);
            foreach (var a in (await _accountRepo.GetAccountsBySchoolAsync(schoolId)).Where(a => a.AccountType == "Cash"))
                CashAccounts.Add(a);
            SelectedCashAccount = CashAccounts.FirstOrDefault();

            if (_editCollectionId is long id)
            {
                var collection = await _collectionRepo.GetCollectionByIdAsync(schoolId, id);
                if (collection == null)
                {
                    ErrorMessage = _localization.Translate("CollectService_Error_NotFound", "Transaction not found.");
                    return;
                }
                // In edit mode the date and cash account come from the opened row. Setting the
                // class last starts the chain: the class load selects the pending pupil, whose
                // change loads the lines limited to the batch.
                TransactionDate = collection.TransactionDate;
                SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Id == collection.CashAccount);
                // The batch keeps only rows that carry a service registration, so other kinds of
                // collection on the same receipt are left out.
                _batchCollections = collection.ReceiptNumber is long receipt
                    ? (await _collectionRepo.GetCollectionsByReceiptAsync(schoolId, receipt))
                        .Where(c => c.ServiceRegistrationId != null).ToList()
                    : [collection];
                _preSelectStudentId = collection.StudentId;
                SelectedClass = Classes.FirstOrDefault(c => c.Id == collection.ClassId);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectService_Error_Load", "Could not load form data") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task OnClassChangedAsync()
    {
        Students.Clear();
        // While a pupil is pending preselection the current pupil is not cleared, which avoids an
        // extra empty reload of the lines.
        if (_preSelectStudentId == null) SelectedStudent = null;
        if (SelectedClass == null) return;
        try
        {
            var students = await _studentRepo.GetStudentsByClassAsync(
                _schoolContext.CurrentSchoolId, SelectedClass.Id, _schoolContext.CurrentAcademicYearId);
            foreach (var s in students) Students.Add(new StudentPickerItem(s.Id, $"{s.FirstName} {s.LastName}".Trim()));
            if (_preSelectStudentId is long pre)
            {
                _preSelectStudentId = null;
                // If the pupil is not in this class for the current year, no pupil is selected and
                // no lines appear.
                SelectedStudent = Students.FirstOrDefault(s => s.Id == pre);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectService_Error_LoadClass", "Could not load class data") + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the lines from the pupil's enrolled services and this year's payments on them; in
    /// edit mode only the receipt's services, with its amounts prefilled and not counted as paid.
    /// </summary>
    public async Task RefreshServiceLinesAsync()
    {
        // Handlers are detached before clearing, so lines being discarded stop reaching this view
        // model.
        foreach (var line in ServiceLines) line.PropertyChanged -= OnLinePropertyChanged;
        ServiceLines.Clear();
        OnPropertyChanged(nameof(HasServiceLines));
        RaiseCanSave();
        if (SelectedStudent == null || SelectedClass == null) return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            var enrolled = await _enrollmentRepo.GetEnrolledDetailAsync(schoolId, yearId, SelectedClass.Id, SelectedStudent.Id);
            var payments = (await _collectionRepo.GetCollectionsByStudentAsync(schoolId, SelectedStudent.Id, yearId))
                .Where(c => c.ServiceRegistrationId != null).ToList();
            // Outside edit mode the batch is empty, so every enrolled service is listed with
            // nothing prefilled.
            var batch = IsEditMode ? _batchCollections ?? [] : [];
            var batchIds = batch.Select(c => c.Id).ToHashSet();

            // In edit mode only services that have a row on the receipt are listed.
            foreach (var service in enrolled.Where(s => !IsEditMode || batch.Any(c => c.ServiceRegistrationId == s.ServiceRegistrationId)))
            {
                // The receipt's own rows are left out of paid, so an edited amount is not counted
                // against its own balance. For example, with a service of 50,000, 20,000 paid
                // earlier and 10,000 on this receipt: paid is 20,000, Balance is 30,000, and the
                // prefilled 10,000 may be raised up to 30,000.
                var paid = payments.Where(c => c.ServiceRegistrationId == service.ServiceRegistrationId && !batchIds.Contains(c.Id))
                                   .Sum(c => c.AmountReceived);
                var line = new ServiceLineViewModel(service.ServiceRegistrationId, service.ServiceName, service.ServiceAmount, paid);
                if (batch.FirstOrDefault(c => c.ServiceRegistrationId == service.ServiceRegistrationId) is { } existing)
                {
                    // The amount is prefilled before the handler is attached, so its change notice
                    // does not reach this view model; CanSave is raised once after the loop
                    // instead.
                    line.AmountText = existing.AmountReceived.ToString();
                    line.Existing = existing;
                }
                line.PropertyChanged += OnLinePropertyChanged;
                ServiceLines.Add(line);
            }
            OnPropertyChanged(nameof(HasServiceLines));
            RaiseCanSave();
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectService_Error_LoadStudent", "Could not load the pupil's services") + ": " + ex.Message;
        }
    }

    private async Task SaveAsync(bool closeAfter, bool printAfter = false)
    {
        // Checked again because the command can still run after the state that enabled it has
        // changed.
        if (!CanSave) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Only lines with a valid amount are written, and the narration names only those
            // services.
            var lines = ServiceLines.Where(l => l.HasValidAmount).ToList();
            var narration = TransactionNarration.Build(lines.Select(l => l.ServiceName),
                _localization.Translate("Transaction_Details_And", "and"),
                _localization.Translate("Transaction_Details_Format", "Being {0} received"));
            // A new receipt number is fetched only when some line has no existing row. Edit mode
            // lists only the batch's services, each prefilled with its row, so an edit keeps the
            // batch's receipt number, or 0 when the opened row had none.
            long receipt = lines.Any(l => l.Existing is null)
                ? await _collectionRepo.GetNextReceiptNumberAsync(schoolId)
                : _batchCollections?.FirstOrDefault()?.ReceiptNumber ?? 0;

            foreach (var line in lines)
            {
                if (line.Existing is { } existing)
                {
                    // Updates change the amount, date, account and narration; the class, pupil and
                    // receipt number stay as they were.
                    existing.AmountReceived = line.ParsedAmount!.Value;
                    existing.TransactionDate = TransactionDate;
                    existing.CashAccount = SelectedCashAccount!.Id;
                    existing.TransactionDetails = narration;
                    await _collectionRepo.UpdateCollectionAsync(schoolId, existing);
                    continue;
                }
                // Every new row shares the one receipt number fetched above, so the receipt prints
                // them together.
                await _collectionRepo.InsertCollectionAsync(schoolId, new Collection
                {
                    SchoolId = schoolId,
                    AcademicYearId = _schoolContext.CurrentAcademicYearId,
                    ClassId = SelectedClass!.Id,
                    StudentId = SelectedStudent!.Id,
                    ServiceRegistrationId = line.ServiceRegistrationId,
                    CashAccount = SelectedCashAccount!.Id,
                    TransactionDate = TransactionDate,
                    ReceiptNumber = receipt,
                    AmountReceived = line.ParsedAmount!.Value,
                    TransactionDetails = narration,
                    CollectionType = "Service",
                });
            }

            // Raised before printing, so the rows are already stored and announced even if the
            // printing below fails and shows an error.
            Saved?.Invoke(this, EventArgs.Empty);
            // A receipt number of 0 means there is no receipt, so nothing is printed.
            if (printAfter && receipt > 0)
            {
                StatusMessage = _localization.Translate("Receipt_Building", "Building receipt…");
                await _receiptReport.PrintAsync(receipt);
            }
            // Continuing reloads the lines, which clears the typed amounts and counts what was
            // just saved as paid.
            if (closeAfter) CloseRequested?.Invoke(this, EventArgs.Empty);
            else await RefreshServiceLinesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectService_Error_Save", "Failed to save") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        // Deletes the opened row by its id, and only after the user answers Yes below.
        if (!_editCollectionId.HasValue) return;
        if (MessageBox.Show(
                _localization.Translate("CollectService_Delete_Confirm", "Delete this transaction? This cannot be undone."),
                _localization.Translate("CollectService_Delete_Title", "Confirm Delete"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await _collectionRepo.DeleteCollectionAsync(_schoolContext.CurrentSchoolId, _editCollectionId.Value);
            Saved?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = _localization.Translate("CollectService_Error_Delete", "Failed to delete") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change in a line's validity can change CanSave, so other line property changes
        // are ignored.
        if (e.PropertyName == nameof(ServiceLineViewModel.HasValidAmount)) RaiseCanSave();
    }

    private void RaiseCanSave()
    {
        OnPropertyChanged(nameof(CanSave));
        // Asks WPF to re-query command CanExecute, since the command predicates read CanSave and
        // would not otherwise refresh.
        CommandManager.InvalidateRequerySuggested();
    }

    public record StudentPickerItem(long Id, string FullName);

    /// <summary>One service the pupil is enrolled in; the amount typed may not exceed what is still owed.</summary>
    public class ServiceLineViewModel : ViewModelBase
    {
        private string _amountText = string.Empty;

        public ServiceLineViewModel(long serviceRegistrationId, string serviceName, long serviceAmount, long paidAmount)
        {
            ServiceRegistrationId = serviceRegistrationId;
            ServiceName = serviceName;
            ServiceAmount = serviceAmount;
            PaidAmount = paidAmount;
        }

        public long ServiceRegistrationId { get; }
        public string ServiceName { get; }
        public long ServiceAmount { get; }
        public long PaidAmount { get; }
        /// <summary>
        /// Clamped at zero, so an overpaid service shows as fully paid and accepts no amount.
        /// </summary>
        public long Balance => Math.Max(0, ServiceAmount - PaidAmount);
        public bool IsFullyPaid => Balance <= 0;
        /// <summary>
        /// Amounts are shown with thousand separators and a fixed "FCFA" suffix; the "Fully Paid"
        /// text is not translated.
        /// </summary>
        public string FormattedDue => $"{ServiceAmount:N0} FCFA";
        public string FormattedPaid => $"{PaidAmount:N0} FCFA";
        public string FormattedBalance => IsFullyPaid ? "Fully Paid" : $"{Balance:N0} FCFA";
        /// <summary>The receipt's own row for this service, in edit mode.</summary>
        public Collection? Existing { get; set; }

        public string AmountText
        {
            get => _amountText;
            set
            {
                // Null is stored as empty text. Each change also announces ParsedAmount and
                // HasValidAmount, and the parent listens for the latter.
                SetField(ref _amountText, value ?? string.Empty);
                OnPropertyChanged(nameof(ParsedAmount));
                OnPropertyChanged(nameof(HasValidAmount));
            }
        }

        /// <summary>
        /// Only whole numbers are accepted after trimming; "1,000" or "12.5" give null under
        /// long.TryParse's default integer style.
        /// </summary>
        public long? ParsedAmount => long.TryParse(_amountText.Trim(), out var v) ? v : null;
        /// <summary>
        /// With a Balance of 30,000, "30000" is valid, while "30001", "0" and "-5" are not.
        /// </summary>
        public bool HasValidAmount => ParsedAmount is { } v && v > 0 && v <= Balance;
    }
}
