/*
 * Maintains the current school's chargeable services and the revenue accounts a new service can be
 * charged to. Each service is shown as an EditableService row carrying its own inline-edit state;
 * one command switches a row into editing and, on the next press, validates and saves it. The
 * constructor starts LoadAsync without awaiting it; that fills both lists and picks the first
 * account if none is chosen. Adding inserts through the repository and appends the row locally
 * instead of reloading, and deleting asks for confirmation first. Repository failures are caught
 * and shown through ErrorMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class ServiceFormViewModel : ViewModelBase
{
    private readonly IServiceRepository _serviceRepo;
    private readonly ISchoolContext    _schoolContext;
    private readonly IAccountRepository _accountRepo;

    // ── Observable lists ──────────────────────────────────────────────────────

    public ObservableCollection<EditableService> Services { get; }
        = new ObservableCollection<EditableService>();

    /// <summary>
    /// Holds only revenue accounts, refilled on each load.
    /// </summary>
    public ObservableCollection<Account> Accounts { get; }
        = new ObservableCollection<Account>();

    // ── Add-new fields ────────────────────────────────────────────────────────

    private long? _selectedAccountId;
    private string _newServiceName = string.Empty;
    private string _newDescription = string.Empty;
    /// <summary>
    /// Set only around AddServiceAsync; through CanAdd it disables adding while an insert is
    /// running.
    /// </summary>
    private bool _isBusy;
    private string? _errorMessage;

    public long? SelectedAccountId
    {
        get => _selectedAccountId;
        // CanAdd has no setter of its own, so every input that feeds it raises its change here.
        set { SetField(ref _selectedAccountId, value); RaiseCanAddChanged(); }
    }

    public string NewServiceName
    {
        get => _newServiceName;
        // Null is stored as an empty string so the later Trim never fails.
        set { SetField(ref _newServiceName, value ?? string.Empty); RaiseCanAddChanged(); }
    }

    public string NewDescription
    {
        get => _newDescription;
        set => SetField(ref _newDescription, value ?? string.Empty);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { SetField(ref _isBusy, value); RaiseCanAddChanged(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            SetField(ref _errorMessage, value);
            // HasError is derived from ErrorMessage, so it is raised with it; null or an empty
            // string hides the error.
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// The account is not part of this rule: with no account selected, adding still proceeds and
    /// stores AccountId 0.
    /// </summary>
    public bool CanAdd =>
        !IsBusy &&
        !string.IsNullOrWhiteSpace(NewServiceName);

    // ── Commands ───────────────────────────────────────────────────────────────

    /// <summary>Opens the Help Center on the Form Services page.</summary>
    public ICommand OpenHelpCommand { get; }
    public ICommand AddServiceCommand { get; }
    public ICommand ToggleEditCommand { get; }
    public ICommand DeleteServiceCommand { get; }
    public ICommand CloseCommand { get; }

    /// <summary>Raised with true when the form is closed.</summary>
    public event EventHandler<bool>? CloseRequested;

    // ── Constructor ───────────────────────────────────────────────────────────

    public ServiceFormViewModel(
        IServiceRepository serviceRepo,
        ISchoolContext schoolContext,
        IAccountRepository accountRepo)
    {
        _serviceRepo   = serviceRepo   ?? throw new ArgumentNullException(nameof(serviceRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _accountRepo   = accountRepo   ?? throw new ArgumentNullException(nameof(accountRepo));

        // Add is enabled only while CanAdd holds.
        AddServiceCommand = new AsyncRelayCommand(
            _ => AddServiceAsync(),
            _ => CanAdd);

        // Toggle and delete receive the grid row as the command parameter; anything that is not an
        // EditableService becomes null and the method returns with no effect.
        ToggleEditCommand = new AsyncRelayCommand(
            param => ToggleEditAsync(param as EditableService));

        DeleteServiceCommand = new AsyncRelayCommand(
            param => DeleteServiceAsync(param as EditableService));

        // Always reports true to the listener.
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));

        OpenHelpCommand = new RelayCommand(_ =>
        {
            var helpService = App.Services.GetService(typeof(IHelpService)) as IHelpService;
            helpService?.OpenTo("forms.service");
        });

        // The task is discarded; failures of the repository calls are caught inside LoadAsync and
        // surface as ErrorMessage.
        _ = LoadAsync();
    }

    // ── Data loading ──────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        // Let the window paint once before the database work starts.
        await UiPause.LetTheWindowPaintAsync();

        try
        {
            // Services are fetched first; if this call fails, the account list is left as it was.
            var services  = await _serviceRepo.GetServicesBySchoolAsync(_schoolContext.CurrentSchoolId);
            Services.Clear();
            foreach (var s in services)
                Services.Add(new EditableService(s));

            // Accounts is emptied before its fetch is awaited, so the account picker is empty
            // while that call runs.
            Accounts.Clear();
            var revenueAccounts = await _accountRepo.GetRevenueAccountsAsync(_schoolContext.CurrentSchoolId);
            foreach (var a in revenueAccounts)
                Accounts.Add(a);

            // An existing choice is kept across reloads; the first account is picked only when
            // nothing has been chosen yet.
            if (Accounts.Count > 0 && !SelectedAccountId.HasValue)
                SelectedAccountId = Accounts[0].Id;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load services: {ex.Message}";
        }
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    private async Task AddServiceAsync()
    {
        // Checked again because the method can run without going through the command's
        // can-execute.
        if (!CanAdd) return;

        IsBusy       = true;
        ErrorMessage = null;

        try
        {
            var service = new Service
            {
                AccountId = SelectedAccountId ?? 0,
                ServiceName = NewServiceName.Trim(),
                Description = string.IsNullOrWhiteSpace(NewDescription)
                              ? null
                              : NewDescription.Trim(),
                IsActive = true
            };

            await _serviceRepo.InsertServiceAsync(_schoolContext.CurrentSchoolId, service);
            // The row is appended without a reload, so a new service appears at the end of the
            // list whatever order the repository returns.
            Services.Add(new EditableService(service));

            // reset add-new fields
            NewServiceName = string.Empty;
            // Clearing the name also re-raises CanAdd, so adding stays disabled until a new name
            // is typed.
            NewDescription = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add service: {ex.Message}";
        }
        finally
        {
            // In finally so adding is enabled again after a failed insert as well.
            IsBusy = false;
        }
    }

    private async Task ToggleEditAsync(EditableService? item)
    {
        using var busy = Busy.Begin();
        if (item == null) return;

        // The first press copies the service's current values into the row's edit fields and
        // switches it into editing; the next press saves.
        if (!item.IsEditing)
        {
            item.BeginEdit();
            return;
        }

        // A blank name leaves the row in edit mode and shows the error, with nothing saved.
        if (string.IsNullOrWhiteSpace(item.EditedServiceName))
        {
            ErrorMessage = "Service name is required.";
            return;
        }

        ErrorMessage = null;

        try
        {
            // The shared Service object is changed before the update call; if that call throws, it
            // keeps the new values while the row stays in edit mode.
            item.Service.ServiceName = item.EditedServiceName.Trim();
            item.Service.Description = string.IsNullOrWhiteSpace(item.EditedDescription)
                                       ? null
                                       : item.EditedDescription.Trim();

            await _serviceRepo.UpdateServiceAsync(_schoolContext.CurrentSchoolId, item.Service);
            // Leaving edit mode only after a successful update lets the user retry a failed save
            // from the same row.
            item.CommitEdit();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to save: {ex.Message}";
        }
    }

    private async Task DeleteServiceAsync(EditableService? item)
    {
        if (item == null) return;

        // The modal dialog blocks until the user answers; any answer but Yes cancels.
        var confirm = MessageBox.Show(
            $"Delete service \"{item.Service.ServiceName}\"?\n\nThis will also remove it from all " +
            "classes where it is registered.",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await _serviceRepo.DeleteServiceAsync(_schoolContext.CurrentSchoolId, item.Service.Id);
            // The row is removed only after the repository delete succeeds.
            Services.Remove(item);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete: {ex.Message}";
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void RaiseCanAddChanged()
    {
        OnPropertyChanged(nameof(CanAdd));
        // Asks WPF to re-query CanExecute so commands bound through CommandManager pick up the new
        // CanAdd.
        CommandManager.InvalidateRequerySuggested();
    }

    // ── Inner view-model for grid rows ────────────────────────────────────────

    /// <summary>
    /// Wraps a <see cref="Service"/> with inline-edit state so each DataGrid row
    /// can show a pencil/check toggle without a separate dialog.
    /// </summary>
    public class EditableService : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

        /// <summary>
        /// The model instance shared with the parent view model; the Edited properties are a
        /// separate buffer, so typing does not change it until a save writes it across.
        /// </summary>
        public Service Service { get; }

        private string _editedServiceName = string.Empty;
        private string _editedDescription = string.Empty;
        private bool   _isEditing;

        public EditableService(Service service)
        {
            Service = service;
            // A null description is shown as an empty string.
            EditedServiceName = service.ServiceName;
            EditedDescription = service.Description ?? string.Empty;
        }

        public bool IsEditing
        {
            get => _isEditing;
            // Only BeginEdit, CommitEdit and CancelEdit change the mode; the change is announced
            // even when the value is the same.
            private set { _isEditing = value; Notify(nameof(IsEditing)); }
        }

        public string EditedServiceName
        {
            get => _editedServiceName;
            set { _editedServiceName = value ?? string.Empty; Notify(nameof(EditedServiceName)); }
        }

        public string EditedDescription
        {
            get => _editedDescription;
            set { _editedDescription = value ?? string.Empty; Notify(nameof(EditedDescription)); }
        }

        public void BeginEdit()
        {
            EditedServiceName = Service.ServiceName;
            EditedDescription = Service.Description ?? string.Empty;
            IsEditing = true;
        }

        /// <summary>
        /// The buffer is not refreshed here: after saving "  Lunch " the service holds "Lunch"
        /// while EditedServiceName keeps the spaces until the next BeginEdit copies the service's
        /// values back.
        /// </summary>
        public void CommitEdit()  => IsEditing = false;

        /// <summary>
        /// Discards the buffer by copying the service's values back before leaving edit mode.
        /// </summary>
        public void CancelEdit()
        {
            EditedServiceName = Service.ServiceName;
            EditedDescription = Service.Description ?? string.Empty;
            IsEditing = false;
        }
    }
}
