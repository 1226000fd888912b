/*
 * Shows and edits the fees charged to one class for the current school and academic year.
 * LoadAsync reads all fee definitions for the school and the class's registered fees, then splits
 * them into RegisteredFees (named by matching FeeId) and AvailableFees (every definition not yet
 * registered). Registering, editing and deleting each go through the repositories, then update or
 * rebuild both lists and the total. Every change is gated on the MANAGE_FEES permission of the
 * current session. The nested row types keep a back-reference to this view model so their row
 * commands can call its repositories and reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Controls;

public class ClassDetailsFeesViewModel : ViewModelBase
{
    private readonly IFeeRepository _feeRepo;
    private readonly ISchoolFeeRepository _schoolFeeRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private readonly IUserSessionService _session;

    private bool _isBusy;

    public long ClassId { get; }
    public long TotalFees { get; private set; }
    public event EventHandler? TotalFeesChanged;

    /// <summary>
    /// Sums the stored amounts, not unsaved edits: rows of 5000 and 2500 give 7500. TotalFees
    /// raises no property change itself, so listeners rely on the event raised next.
    /// </summary>
    private void RefreshTotalFees()
    {
        TotalFees = RegisteredFees.Sum(r => r.Model.FeeAmount);
        TotalFeesChanged?.Invoke(this, EventArgs.Empty);
    }

    // Lists
    /// <summary>Fees available to register for this class/school.</summary>
    public ObservableCollection<SelectableFee> AvailableFees { get; } = new();
    public ObservableCollection<EditableSchoolFee> RegisteredFees { get; } = new();

    // Commands
    public ICommand RegisterSelectedCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DeleteRegisteredCommand { get; }
    public ICommand ToggleEditCommand { get; }
    public ICommand DeleteEditableCommand { get; }
    public ICommand OpenFeeFormCommand { get; }

    public ClassDetailsFeesViewModel(
        IFeeRepository feeRepo,
        ISchoolFeeRepository schoolFeeRepo,
        IAccountRepository accountRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker,
        long classId,
        IUserSessionService session)
    {
        _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
        _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        _session = session ?? throw new ArgumentNullException(nameof(session));

        ClassId = classId;

        // Rows with a positive amount gate this command through CanRegisterSelected, which is
        // re-queried whenever a row changes.
        RegisterSelectedCommand = new AsyncRelayCommand(_ => RegisterSelectedAsync(), _ => CanRegisterSelected);
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        // Expects the SchoolFee model as parameter; any other value becomes null and the method
        // returns without doing anything.
        DeleteRegisteredCommand = new AsyncRelayCommand(param => DeleteRegisteredAsync(param as SchoolFee));
        // Both row commands take the EditableSchoolFee row itself and ignore any other parameter.
        ToggleEditCommand = new AsyncRelayCommand(async param =>
        {
            if (param is EditableSchoolFee feeContext)
            {
                await feeContext.ToggleEditAsync();
            }
        });
        DeleteEditableCommand = new AsyncRelayCommand(async param =>
        {
            if (param is EditableSchoolFee feeContext)
            {
                await feeContext.DeleteAsync();
            }
        });
        // The form is modal, so the reload only starts after it closes, whatever its result; new
        // fee definitions then show up in AvailableFees.
        OpenFeeFormCommand = new RelayCommand(_ =>
        {
            var vm = new FeeFormViewModel(_feeRepo, _accountRepo, _schoolContext);
            new FeeFormWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
            _ = LoadAsync();
        });

        // Started without awaiting, so the constructor returns before the lists are filled.
        _ = LoadAsync();
        // Permission can change while the view is open; re-raising CanManageFees and re-querying
        // commands makes bound buttons re-evaluate it.
        _session.SessionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanManageFees));
            CommandManager.InvalidateRequerySuggested();
        };
    }

    public bool CanManageFees => _session?.HasPermission("MANAGE_FEES") ?? false;

    private void UpdateCanRegisterState()
    {
        OnPropertyChanged(nameof(CanRegisterSelected));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// True only with permission and at least one ticked fee whose amount is above zero; a ticked
    /// fee at 0 alone leaves it false.
    /// </summary>
    public bool CanRegisterSelected
    {
        get
        {
            if (!_session.HasPermission("MANAGE_FEES")) return false;
            return AvailableFees.Any(f => f.IsSelected && f.Amount > 0);
        }
    }

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }

    // --- Load & registration ---

    private async Task LoadAsync()
    {
        IsBusy = true;
        // Yields once after IsBusy is set so the busy state can be drawn before the repository
        // calls.
        await UiPause.LetTheWindowPaintAsync();
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            var fees = await _feeRepo.GetFeesBySchoolAsync(schoolId);

            // Both lists are rebuilt from scratch, which also replaces every EditableSchoolFee
            // row, including one that triggered the reload.
            RegisteredFees.Clear();
            var registeredList = await _schoolFeeRepo.GetByClassAsync(schoolId, ClassId, yearId);
            foreach (var r in registeredList)
            {
                var editable = new EditableSchoolFee(r, this);
                var feeDef = fees.FirstOrDefault(f => f.Id == r.FeeId);
                // A registration whose fee definition is not in the school's list keeps an empty
                // name and code.
                if (feeDef is not null)
                {
                    editable.FeeName = feeDef.FeeName;
                    editable.FeeCode = feeDef.FeeCode;
                }
                RegisteredFees.Add(editable);
            }

            var registeredFeeIds = new HashSet<long>(registeredList.Select(r => r.FeeId));

            AvailableFees.Clear();
            var availableFees = fees.Where(f => !registeredFeeIds.Contains(f.Id));
            foreach (var f in availableFees)
            {
                // New candidates start at amount 0 and compulsory, so a fee must be given a
                // positive amount before it counts as registrable.
                var sel = new SelectableFee
                {
                    Fee = f,
                    Amount = 0,
                    IsCompulsory = true
                };
                // Any change to a row, such as ticking it or typing an amount, re-evaluates
                // whether the register command can run.
                sel.PropertyChanged += (_, _) => UpdateCanRegisterState();
                AvailableFees.Add(sel);
            }

            RefreshTotalFees();
        }
        finally
        {
            // Runs even when a repository call throws, so the view is never left busy.
            IsBusy = false;
        }
    }


    private async Task RegisterSelectedAsync()
    {
        using var busy = Busy.Begin();

        // Returns silently without permission, leaving the selection as it is.
        if (!_session.HasPermission("MANAGE_FEES")) return;

        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        var selected = AvailableFees.Where(f => f.IsSelected).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        int added = 0, skipped = 0;
        var duplicates = new List<string>();

        // Fees are inserted one by one; if an insert throws, those already inserted stay
        // registered and the exception leaves this method.
        foreach (var sel in selected)
        {
            // Check duplicate in memory registration list
            if (RegisteredFees.Any(r => r.Model.FeeId == sel.Fee.Id))
            {
                sel.IsSelected = false;
                skipped++;
                duplicates.Add(sel.Fee.FeeName);
                continue;
            }

            // A ticked fee with no positive amount is unticked and stays available.
            if (sel.Amount <= 0)
            {
                sel.IsSelected = false;
                continue;
            }

            var sf = new SchoolFee
            {
                SchoolId = schoolId,
                AcademicYearId = yearId,
                ClassId = ClassId,
                FeeId = sel.Fee.Id,
                FeeAmount = sel.Amount,
                IsCompulsory = sel.IsCompulsory
            };

            await _schoolFeeRepo.InsertSchoolFeeAsync(schoolId, sf);
            var editable = new EditableSchoolFee(sf, this)
            {
                FeeName = sel.Fee.FeeName,
                FeeCode = sel.Fee.FeeCode
            };
            RegisteredFees.Add(editable);

            // Remove from available
            AvailableFees.Remove(sel);
            sel.IsSelected = false;
            sel.Amount = 0;
            added++;
        }

        if (added > 0)
        {
            RefreshTotalFees();
        }

        // Called at the end because removed rows no longer take part in the check.
        UpdateCanRegisterState();
    }

    private async Task DeleteRegisteredAsync(SchoolFee? fee)
    {
        if (fee == null) return;
        if (!_session.HasPermission("MANAGE_FEES")) return;

        var result = System.Windows.MessageBox.Show(
            "Are you sure you want to remove this fee from the class?",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, cancels the delete.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        var schoolId = _schoolContext.CurrentSchoolId;
        try
        {
            await _schoolFeeRepo.DeleteSchoolFeeAsync(schoolId, fee.Id);
            // The full reload puts the removed fee's definition back into AvailableFees and
            // recomputes the total.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Failed to delete fee: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// One candidate row in the list of fees that can be registered: the fee, whether it is ticked,
    /// the amount to charge and the compulsory flag.
    /// </summary>
    public class SelectableFee : INotifyPropertyChanged
    {
        private Fee _fee = new();
        public Fee Fee
        {
            get => _fee;
            set
            {
                _fee = value;
                // Two or more words give the first letters of the first and last word ("Tuition
                // Fee" gives "TF"); one word of two or more characters gives its first two
                // ("Library" gives "LI"); a shorter name is uppercased and a null name gives "?".
                var parts = (_fee.FeeName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Initials = parts.Length >= 2
                    ? $"{parts[0][0]}{parts[^1][0]}".ToUpper()
                    : (_fee.FeeName?.Length >= 2 ? _fee.FeeName[..2].ToUpper() : _fee.FeeName?.ToUpper() ?? "?");
                var paletteLocal = _palette;
                // The color comes from the name's hash modulo the eight palette entries; .NET
                // randomizes string hashes per process, so a name keeps its color within one run
                // but may get another in the next.
                AvatarColor = paletteLocal[System.Math.Abs((_fee.FeeName ?? string.Empty).GetHashCode()) % paletteLocal.Length];
                OnPropertyChanged(nameof(Fee));
                OnPropertyChanged(nameof(Initials));
                OnPropertyChanged(nameof(AvatarColor));
            }
        }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } } }

        private long _amount;
        public long Amount { get => _amount; set { if (_amount != value) { _amount = value; OnPropertyChanged(nameof(Amount)); } } }

        private bool _isCompulsory;
        public bool IsCompulsory { get => _isCompulsory; set { if (_isCompulsory != value) { _isCompulsory = value; OnPropertyChanged(nameof(IsCompulsory)); } } }

        /// <summary>
        /// Stays empty until Fee is assigned, because the field initializer for _fee does not go
        /// through the setter.
        /// </summary>
        public string Initials { get; private set; } = string.Empty;

        private static readonly string[] _palette =
            ["#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#00BCD4", "#F44336", "#3F51B5", "#009688"];
        public string AvatarColor { get; private set; } = "#2196F3";

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One registered fee in the list. Model holds the stored values; EditedAmount and
    /// EditedIsCompulsory hold pending edits until they are saved.
    /// </summary>
    public class EditableSchoolFee : INotifyPropertyChanged
    {
        public SchoolFee Model { get; }
        private readonly ClassDetailsFeesViewModel _parent;
        private bool _isEditing;
        private long _editedAmount;
        private bool _editedIsCompulsory;
        private string _feeName = string.Empty;

        public string FeeName
        {
            get => _feeName;
            set
            {
                _feeName = value;
                // Same initials rule as SelectableFee, without the "?" case; an empty name gives
                // empty initials.
                var parts = _feeName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Initials = parts.Length >= 2
                    ? $"{parts[0][0]}{parts[^1][0]}".ToUpper()
                    : (_feeName.Length >= 2 ? _feeName[..2].ToUpper() : _feeName.ToUpper());
                AvatarColor = _palette[System.Math.Abs(_feeName.GetHashCode()) % _palette.Length];
                OnPropertyChanged(nameof(FeeName));
                OnPropertyChanged(nameof(Initials));
                OnPropertyChanged(nameof(AvatarColor));
            }
        }

        public string FeeCode { get; set; } = string.Empty;
        public string Initials { get; private set; } = string.Empty;

        private static readonly string[] _palette =
            ["#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#00BCD4", "#F44336", "#3F51B5", "#009688"];
        public string AvatarColor { get; private set; } = "#2196F3";
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The edit fields start from the stored values, so entering edit mode shows the current
        /// amount and flag.
        /// </summary>
        public EditableSchoolFee(SchoolFee model, ClassDetailsFeesViewModel parent)
        {
            Model = model;
            _parent = parent;
            // Populate edit fields from model
            EditedAmount = model.FeeAmount;
            EditedIsCompulsory = model.IsCompulsory;
        }

        public bool IsEditing
        {
            get => _isEditing;
            private set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                }
            }
        }

        public long EditedAmount
        {
            get => _editedAmount;
            set { if (_editedAmount != value) { _editedAmount = value; OnPropertyChanged(nameof(EditedAmount)); } }
        }

        public bool EditedIsCompulsory
        {
            get => _editedIsCompulsory;
            set { if (_editedIsCompulsory != value) { _editedIsCompulsory = value; OnPropertyChanged(nameof(EditedIsCompulsory)); } }
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The first call enters edit mode; the next one saves. Without permission the save is
        /// skipped and the row stays in edit mode.
        /// </summary>
        public async Task ToggleEditAsync()
        {
            if (IsEditing)
            {
                // Save
                if (!_parent._session.HasPermission("MANAGE_FEES")) return;

                // Negative amounts are stored as zero: an entry of -300 saves as 0.
                if (EditedAmount < 0)
                {
                    EditedAmount = 0;
                }

                // Model is changed before the update call; if the update throws, Model keeps the
                // new values, the error is shown and the row stays in edit mode.
                Model.FeeAmount = EditedAmount;
                Model.IsCompulsory = EditedIsCompulsory;

                try
                {
                     await _parent._schoolFeeRepo.UpdateSchoolFeeAsync(_parent._schoolContext.CurrentSchoolId, Model);
                     IsEditing = false;
                     // After a successful save the parent rebuilds every row, so this instance is
                     // replaced and the total picks up the new amount.
                     await _parent.LoadAsync();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Failed to update fee: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            else
            {
                IsEditing = true;
            }
        }

        /// <summary>
        /// Hands the stored model to the parent, which handles the permission check, confirmation
        /// and reload.
        /// </summary>
        public async Task DeleteAsync()
        {
            await _parent.DeleteRegisteredAsync(Model);
        }
    }
}
