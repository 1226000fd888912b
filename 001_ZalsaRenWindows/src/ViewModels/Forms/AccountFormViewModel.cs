/*
 * Backs the add/edit account dialog. The three inputs feed a CanSave check that enables the save
 * command. SaveAsync validates again, then inserts a new account or updates the passed-in one for
 * the current school, and raises Saved followed by CloseRequested. Passing an existing Account
 * switches to edit mode, pre-fills the inputs and makes a save write back into that same object.
 * Every input setter and the busy flag re-raise CanSave and ask WPF to re-query commands, so the
 * Save button tracks the form. Failures leave the dialog open with a translated ErrorMessage.
 */
using System.Collections.Generic;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class AccountFormViewModel : ViewModelBase
{
    private readonly IAccountRepository _accountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly Account? _editAccount;

    private string? _selectedAccountType;
    private string _accountCodeText = string.Empty;
    private string _accountName = string.Empty;
    private bool _isBusy;
    private string? _errorMessage;

    /// <summary>
    /// The fixed list the type picker offers; the chosen string is stored as the account's
    /// AccountType as it stands.
    /// </summary>
    public static IReadOnlyList<string> AccountTypes { get; } = new[]
        { "Assets", "Liability", "Third Party", "Cash", "Expense", "Revenue" };

    public bool IsEditMode => _editAccount is not null;

    public string SelectedAccountType
    {
        get => _selectedAccountType!;
        set { SetField(ref _selectedAccountType, value); RaiseCanSaveChanged(); }
    }

    public string AccountCodeText
    {
        get => _accountCodeText;
        set { SetField(ref _accountCodeText, value ?? string.Empty); RaiseCanSaveChanged(); }
    }

    public string AccountName
    {
        get => _accountName;
        set { SetField(ref _accountName, value ?? string.Empty); RaiseCanSaveChanged(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { SetField(ref _isBusy, value); RaiseCanSaveChanged(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            SetField(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Mirrors the checks in SaveAsync so the button stays off while busy or while input is
    /// incomplete; codes "0", "-5" or "12a" keep it off, while "401" allows it.
    /// </summary>
    public bool CanSave =>
        !IsBusy &&
        !string.IsNullOrWhiteSpace(SelectedAccountType) &&
        int.TryParse(AccountCodeText, out var code) && code > 0 &&
        !string.IsNullOrWhiteSpace(AccountName);

    /// <summary>Fired after a successful save (insert or update) so the list can refresh.</summary>
    public event EventHandler? Saved;

    /// <summary>Fired when the dialog should close without saving (Cancel).</summary>
    public event EventHandler? CloseRequested;

    public ICommand OpenHelpCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public AccountFormViewModel(
        IAccountRepository accountRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        Account? editAccount = null)
    {
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _editAccount = editAccount;

        // The can-execute predicate reads CanSave, which is why RaiseCanSaveChanged also
        // invalidates command requery.
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        // Help is looked up from the application's service provider at click time; if no
        // IHelpService is registered the command does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.account"));

        // Edit mode — pre-fill the form.
        if (_editAccount is not null)
        {
            // These go through the public setters, so each also raises CanSave; the code is shown
            // as text because the input is free text parsed back on save.
            SelectedAccountType = _editAccount.AccountType;
            AccountCodeText = _editAccount.AccountCode.ToString();
            AccountName = _editAccount.AccountName;
        }
    }

    private async Task SaveAsync()
    {
        // Cleared first so an earlier error does not linger after a retry.
        ErrorMessage = null;

        // The checks repeat CanSave so SaveAsync never writes incomplete input even if it runs
        // when CanSave is false; the first failing check sets its message and returns before the
        // repository is touched.
        if (string.IsNullOrWhiteSpace(SelectedAccountType))
        {
            ErrorMessage = _localization.Translate("AccountForm_Error_TypeRequired", "Please select an account type.");
            return;
        }
        if (!int.TryParse(AccountCodeText, out var code) || code <= 0)
        {
            ErrorMessage = _localization.Translate("AccountForm_Error_CodeRequired", "Account code must be a positive number.");
            return;
        }
        if (string.IsNullOrWhiteSpace(AccountName))
        {
            ErrorMessage = _localization.Translate("AccountForm_Error_NameRequired", "Account name is required.");
            return;
        }

        // IsBusy makes CanSave false for the whole write, so a second click cannot start another
        // save; the finally block always clears it.
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            if (_editAccount is null)
            {
                // Insert new
                var account = new Account
                {
                    SchoolId = schoolId,
                    AccountType = SelectedAccountType,
                    AccountCode = code,
                    AccountName = AccountName.Trim(),
                };
                // Only the name is trimmed; the code is the integer parsed above, and int.TryParse
                // already accepts surrounding spaces, so " 401 " is stored as 401.
                await _accountRepo.InsertAccountAsync(schoolId, account);
            }
            else
            {
                // Update existing
                _editAccount.AccountType = SelectedAccountType;
                // Edit mode writes into the Account passed to the constructor before the update
                // call, so the caller's object holds the new values even if the update then
                // throws.
                _editAccount.AccountCode = code;
                _editAccount.AccountName = AccountName.Trim();
                await _accountRepo.UpdateAccountAsync(schoolId, _editAccount);
            }

            // Saved comes before CloseRequested so the list can refresh before the dialog goes
            // away; neither fires when the repository throws.
            Saved?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // A message containing "unique" or "duplicate", in any case, gets the duplicate
            // message; anything else shows the translated prefix, a colon and the raw exception
            // text.
            if (msg.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("unique", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = _localization.Translate("AccountForm_Error_Duplicate", "An account with this code or name already exists.");
            }
            else
            {
                ErrorMessage = _localization.Translate("AccountForm_Error_Save", "Failed to save account") + ": " + msg;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RaiseCanSaveChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        // CommandManager only re-queries CanExecute on its own triggers, so this forces the Save
        // button to re-check after each input change.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
}
