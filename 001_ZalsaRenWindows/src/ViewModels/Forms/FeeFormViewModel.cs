/*
 * Backs the fee maintenance window. It loads the current school's fees and revenue accounts, then
 * lets staff add a fee, edit one row in place or delete one, writing each change through the fee
 * repository. Each repository call reads the school id from the school context at the moment it
 * runs. Fees holds one EditableFee wrapper per fee, and every wrapper shares the same
 * RevenueAccounts collection for its account picker. Successful writes raise FeesChanged; failures
 * are caught and shown through ErrorMessage instead of propagating.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public class FeeFormViewModel : ViewModelBase
    {
        private readonly IFeeRepository _feeRepo;
        private readonly IAccountRepository _accountRepo;
        private readonly ISchoolContext _schoolContext;

        public ObservableCollection<EditableFee> Fees { get; } = new();
        public ObservableCollection<Account> RevenueAccounts { get; } = new();
        /// <summary>
        /// Raised after each successful add, edit commit or delete, never after a failed write or
        /// after loading.
        /// </summary>
        public event EventHandler? FeesChanged;

        private string _newFeeCode = string.Empty;
        public string NewFeeCode
        {
            get => _newFeeCode;
            // Every input that feeds CanAdd calls RaiseCanAddChanged from its setter, and a null
            // from the binding is stored as an empty string.
            set { SetField(ref _newFeeCode, value ?? string.Empty); RaiseCanAddChanged(); }
        }

        private string _newFeeName = string.Empty;
        public string NewFeeName
        {
            get => _newFeeName;
            set { SetField(ref _newFeeName, value ?? string.Empty); RaiseCanAddChanged(); }
        }

        private Account? _selectedAccount;
        public Account? SelectedAccount
        {
            get => _selectedAccount;
            set { SetField(ref _selectedAccount, value); RaiseCanAddChanged(); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Only AddFeeAsync sets this, so CanAdd is false while an insert is running and the
            // Add command cannot start a second one.
            private set { SetField(ref _isBusy, value); RaiseCanAddChanged(); }
        }

        private string? _errorMessage;
        public string? ErrorMessage
        {
            get => _errorMessage;
            private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public bool CanAdd => !IsBusy
            && !string.IsNullOrWhiteSpace(NewFeeCode)
            && !string.IsNullOrWhiteSpace(NewFeeName)
            && SelectedAccount != null;

        public ICommand OpenHelpCommand  { get; }
        public ICommand AddFeeCommand    { get; }
        public ICommand ToggleEditCommand { get; }
        public ICommand DeleteFeeCommand  { get; }
        public ICommand CloseCommand      { get; }

        public event EventHandler<bool>? CloseRequested;

        public FeeFormViewModel(
            IFeeRepository feeRepo,
            IAccountRepository accountRepo,
            ISchoolContext schoolContext)
        {
            _feeRepo       = feeRepo       ?? throw new ArgumentNullException(nameof(feeRepo));
            _accountRepo   = accountRepo   ?? throw new ArgumentNullException(nameof(accountRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

            // Only AddFeeCommand has a can-execute check; the edit and delete commands take the
            // row as the parameter and do their own null and validity checks.
            AddFeeCommand = new AsyncRelayCommand(
                _ => AddFeeAsync(),
                _ => CanAdd);

            ToggleEditCommand = new AsyncRelayCommand(
                p => ToggleEditAsync(p as EditableFee));

            DeleteFeeCommand = new AsyncRelayCommand(
                p => DeleteFeeAsync(p as EditableFee));

            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
            OpenHelpCommand = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)
                    ?.OpenTo("forms.fee"));

            // Loading starts without being awaited; LoadAsync catches repository exceptions into
            // ErrorMessage.
            _ = LoadAsync();
        }

        public async Task LoadAsync()
        {
            await UiPause.LetTheWindowPaintAsync();

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var fees     = await _feeRepo.GetFeesBySchoolAsync(schoolId);
                // Fees are fetched first, but the accounts list is filled first because each
                // EditableFee is handed RevenueAccounts when it is built.
                var accounts = await _accountRepo.GetRevenueAccountsAsync(schoolId);
                RevenueAccounts.Clear();
                foreach (var a in accounts) RevenueAccounts.Add(a);
                // Keeps an account the user already chose; otherwise it takes the first one, and
                // stays null when the school has no revenue accounts, which keeps CanAdd false.
                SelectedAccount ??= RevenueAccounts.FirstOrDefault();

                Fees.Clear();
                foreach (var f in fees)
                    Fees.Add(new EditableFee(f, RevenueAccounts));
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Could not load fees: {ex.Message}";
            }
        }

        private async Task AddFeeAsync()
        {
            // Re-checks CanAdd so the method never inserts with missing inputs, whatever invoked
            // it.
            if (!CanAdd) return;
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                // The code is trimmed and upper-cased, the name only trimmed: " tuit " and "
                // Tuition " are stored as "TUIT" and "Tuition". The null-forgiving operator relies
                // on the CanAdd check above.
                var fee = new Fee
                {
                    FeeCode   = NewFeeCode.Trim().ToUpperInvariant(),
                    FeeName   = NewFeeName.Trim(),
                    AccountId = SelectedAccount!.Id,
                };
                await _feeRepo.InsertFeeAsync(_schoolContext.CurrentSchoolId, fee);
                Fees.Add(new EditableFee(fee, RevenueAccounts));
                // Clearing code and name makes CanAdd false again, while the chosen account is
                // kept for the next entry.
                NewFeeCode = string.Empty;
                NewFeeName = string.Empty;
                FeesChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to add fee: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private async Task ToggleEditAsync(EditableFee? item)
        {
            using var busy = Services.Busy.Begin();
            if (item == null) return;

            // One command both opens and commits a row: the first call only copies the stored
            // values into the edit fields and returns without touching the repository.
            if (!item.IsEditing)
            {
                item.BeginEdit();
                return;
            }

            // Committing — persist
            if (string.IsNullOrWhiteSpace(item.EditedFeeCode) || string.IsNullOrWhiteSpace(item.EditedFeeName))
            {
                // A blank code or name leaves the row in edit mode with the error shown.
                ErrorMessage = "Fee code and name are required.";
                return;
            }

            ErrorMessage = null;
            var (oldCode, oldName, oldAccountId) = (item.Fee.FeeCode, item.Fee.FeeName, item.Fee.AccountId);
            try
            {
                // The edited values are written onto the wrapped Fee before the update call,
                // trimmed and upper-cased the same way as a new fee.
                item.Fee.FeeCode   = item.EditedFeeCode.Trim().ToUpperInvariant();
                item.Fee.FeeName   = item.EditedFeeName.Trim();
                item.Fee.AccountId = item.EditedAccountId;
                await _feeRepo.UpdateFeeAsync(_schoolContext.CurrentSchoolId, item.Fee);
                // Edit mode ends only after the repository update returns; on an exception the row
                // stays in edit mode.
                item.CommitEdit();
                FeesChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                item.Fee.FeeCode   = oldCode;
                item.Fee.FeeName   = oldName;
                item.Fee.AccountId = oldAccountId;
                ErrorMessage = $"Failed to save: {ex.Message}";
            }
        }

        private async Task DeleteFeeAsync(EditableFee? item)
        {
            if (item == null) return;
            // Deletion always asks first, and any answer other than Yes leaves the fee untouched.
            var confirm = MessageBox.Show(
                $"Delete fee \"{item.Fee.FeeName}\"?\n\nThis will also remove it from all classes where it is registered.",
                "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                await _feeRepo.DeleteFeeAsync(_schoolContext.CurrentSchoolId, item.Fee.Id);
                // The row leaves the list only after the repository delete succeeds.
                Fees.Remove(item);
                FeesChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to delete: {ex.Message}";
            }
        }

        private void RaiseCanAddChanged()
        {
            OnPropertyChanged(nameof(CanAdd));
            // Besides notifying CanAdd, this asks WPF to re-query commands' CanExecute so the Add
            // button's enabled state follows the inputs.
            CommandManager.InvalidateRequerySuggested();
        }

        // ── Inner editable-row wrapper ────────────────────────────────

        public class EditableFee : INotifyPropertyChanged
        {
            public Fee Fee { get; }
            /// <summary>
            /// The view model's own RevenueAccounts instance, passed in by reference, so all rows
            /// see the same accounts.
            /// </summary>
            public ObservableCollection<Account> RevenueAccounts { get; }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            private bool _isEditing;
            public bool IsEditing
            {
                get => _isEditing;
                private set { _isEditing = value; Notify(nameof(IsEditing)); }
            }

            private string _editedFeeCode = string.Empty;
            public string EditedFeeCode
            {
                get => _editedFeeCode;
                set { _editedFeeCode = value ?? string.Empty; Notify(nameof(EditedFeeCode)); }
            }

            private string _editedFeeName = string.Empty;
            public string EditedFeeName
            {
                get => _editedFeeName;
                set { _editedFeeName = value ?? string.Empty; Notify(nameof(EditedFeeName)); }
            }

            private long _editedAccountId;
            public long EditedAccountId
            {
                get => _editedAccountId;
                set { _editedAccountId = value; Notify(nameof(EditedAccountId)); }
            }

            public EditableFee(Fee fee, ObservableCollection<Account> revenueAccounts)
            {
                Fee = fee;
                RevenueAccounts  = revenueAccounts;
                EditedFeeCode    = fee.FeeCode;
                EditedFeeName    = fee.FeeName;
                EditedAccountId  = fee.AccountId;
            }

            /// <summary>
            /// Re-copies from Fee each time, so leftover text from an earlier edit is discarded.
            /// </summary>
            public void BeginEdit()
            {
                EditedFeeCode   = Fee.FeeCode;
                EditedFeeName   = Fee.FeeName;
                EditedAccountId = Fee.AccountId;
                IsEditing = true;
            }

            public void CommitEdit() => IsEditing = false;

            /// <summary>
            /// Restores the edit fields from the stored Fee and leaves edit mode without any
            /// repository call.
            /// </summary>
            public void CancelEdit()
            {
                EditedFeeCode   = Fee.FeeCode;
                EditedFeeName   = Fee.FeeName;
                EditedAccountId = Fee.AccountId;
                IsEditing = false;
            }
        }
    }
}
