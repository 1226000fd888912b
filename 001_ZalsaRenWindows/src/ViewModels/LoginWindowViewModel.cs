/*
 * Backs the sign-in window: it holds the form fields, checks them, and passes sign-in, sign-up,
 * licence activation and school switching to the authentication, user, school and registration
 * services. Three flags choose which form shows: credentials (sign-in or sign-up), licence
 * activation, or school choice. Each flag's setter raises change notices for every derived
 * property that reads it. The host calls LoadSchoolsAsync first, which fills the school list and
 * then the local account picker. A successful sign-in stores Result and raises LoginSucceeded,
 * either at once or after the user picks one of several schools.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Models.Licensing;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Provisioning;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels
{
    /// <summary>
    /// Most field setters call ClearMessages, so any write to a bound field removes the message on
    /// screen. A message must therefore be set after the last such write if it is to stay visible.
    /// </summary>
    public class LoginWindowViewModel : ViewModelBase
    {
        private readonly IAuthenticationService _authService;
        private readonly ISchoolRepository _schoolRepo;
        private readonly IThemeService _themeService;
        private readonly IUserRepository _userRepo;
        private readonly ISchoolRegistrationService _schoolRegistration;
        private bool _isLicenceMode;
        private bool _isBusy;
        /// <summary>
        /// Stays true while licence or school-choice mode is shown, so derived properties also test
        /// those flags instead of reading this one alone.
        /// </summary>
        private bool _isLoginMode = true;
        private string _errorMessage = string.Empty;
        private string _successMessage = string.Empty;
        private School? _selectedSchool;

        /// <summary>The machine's accounts, offered as a list so a sign-in can be
        /// filled by picking a row rather than by remembering a name.</summary>
        private ObservableCollection<LocalAccountDto> _localAccounts = [];
        /// <summary>
        /// A row picked here only fills UserName; it never signs in by itself.
        /// </summary>
        private LocalAccountDto? _selectedLocalAccount;

        // ── Licence activation fields ─────────────────────────────────
        private string _licenceKey = string.Empty;

        // ── Login fields ──────────────────────────────────────────────
        private string _userName         = string.Empty;
        private string _password         = string.Empty;

        // ── Sign-up extra fields ──────────────────────────────────────
        private string _confirmPassword  = string.Empty;
        private string _firstName        = string.Empty;
        private string _lastName         = string.Empty;
        private string _email            = string.Empty;
        private string _telephone        = string.Empty;
        /// <summary>
        /// Must be one of the Genders entries so the gender selector shows it; ClearForm puts it
        /// back to this value.
        /// </summary>
        private string _selectedGender   = "Male";

        private ObservableCollection<School> _schools = [];
        public ObservableCollection<string> Genders { get; } = ["Male", "Female"];

        // ── Result — set on successful login ──────────────────────────
        public AuthenticationResult Result { get; private set; } = null!;
        /// <summary>
        /// Raised with no arguments; handlers read Result to learn who signed in and to which
        /// school.
        /// </summary>
        public event Action? LoginSucceeded;

        // ── Mode ──────────────────────────────────────────────────────
        public bool IsLoginMode
        {
            get => _isLoginMode;
            set
            {
                // The derived texts below depend only on this flag, so each needs its own notice
                // or the bound labels would keep their old wording.
                SetField(ref _isLoginMode, value);
                OnPropertyChanged(nameof(IsSignUpMode));
                OnPropertyChanged(nameof(ShowAccountPicker));
                OnPropertyChanged(nameof(FormTitle));
                OnPropertyChanged(nameof(SubmitButtonText));
                OnPropertyChanged(nameof(ToggleModeText));
                OnPropertyChanged(nameof(ToggleModeLink));
                ClearMessages();
            }
        }

        /// <summary>
        /// True only when all three flags are off. With the licence form open and _isLoginMode
        /// false, for example, this stays false.
        /// </summary>
        public bool IsSignUpMode => !_isLoginMode && !_isLicenceMode && !_isSchoolChoiceMode;

        public string FormTitle
        {
            get
            {
                if (_isSchoolChoiceMode) return "Choose a School";
                if (_isLicenceMode)     return "Activate Your Account";
                return _isLoginMode     ? "Welcome Back" : "Create Account";
            }
        }

        /// <summary>
        /// Reads only _isLoginMode, since the button is hidden in the other modes.
        /// </summary>
        public string SubmitButtonText =>
            _isLoginMode ? "LOGIN" : "SIGN UP";

        public string ToggleModeText =>
            _isLoginMode ? "Don't have an account?" : "Already have an account?";

        public string ToggleModeLink =>
            _isLoginMode ? "Sign Up" : "Login";

        // ── Licence activation mode ───────────────────────────────────
        /// <summary>Switches to the licence-activation form and back.</summary>
        public bool IsLicenceMode
        {
            get => _isLicenceMode;
            set
            {
                // IsCredentialMode is notified here but not in the IsLoginMode setter, because it
                // reads only the licence and school-choice flags.
                SetField(ref _isLicenceMode, value);
                OnPropertyChanged(nameof(IsSignUpMode));
                OnPropertyChanged(nameof(IsCredentialMode));
                OnPropertyChanged(nameof(ShowAccountPicker));
                OnPropertyChanged(nameof(FormTitle));
                ClearMessages();
            }
        }

        public bool IsCredentialMode => !_isLicenceMode && !_isSchoolChoiceMode;

        // ── School choice mode ────────────────────────────────────────
        // A user can hold an account in more than one school from one
        // sign-in. When they do, we ask which school to open after the
        // password is accepted.
        private bool _isSchoolChoiceMode;
        /// <summary>
        /// Filled only when a sign-in finds more than one linked school; emptied again by
        /// CancelSchoolChoice.
        /// </summary>
        private ObservableCollection<UserSchoolDetailDto> _mySchools = [];
        private UserSchoolDetailDto? _selectedMySchool;

        public bool IsSchoolChoiceMode
        {
            get => _isSchoolChoiceMode;
            // Private because only a successful sign-in may open school choice. Leaving it happens
            // through ConfirmSchoolAsync or CancelSchoolChoice.
            private set
            {
                SetField(ref _isSchoolChoiceMode, value);
                OnPropertyChanged(nameof(IsCredentialMode));
                OnPropertyChanged(nameof(IsSignUpMode));
                OnPropertyChanged(nameof(ShowAccountPicker));
                OnPropertyChanged(nameof(FormTitle));
            }
        }

        public ObservableCollection<LocalAccountDto> LocalAccounts
        {
            get => _localAccounts;
            private set
            {
                // Replaces the whole collection, so the count-based properties below need their
                // own notices.
                SetField(ref _localAccounts, value);
                OnPropertyChanged(nameof(HasSeveralLocalAccounts));
                OnPropertyChanged(nameof(ShowAccountPicker));
            }
        }

        /// When this machine holds more than one account, pick one.
        public bool HasSeveralLocalAccounts => _localAccounts.Count > 1;

        /// <summary>
        /// Example: two local accounts, login mode, licence form closed: true. With one account, or
        /// in sign-up mode, the picker stays hidden.
        /// </summary>
        public bool ShowAccountPicker =>
            IsCredentialMode && _isLoginMode && HasSeveralLocalAccounts;

        public LocalAccountDto? SelectedLocalAccount
        {
            get => _selectedLocalAccount;
            set
            {
                SetField(ref _selectedLocalAccount, value);
                // Rows with no user name are ignored. Password is emptied so a password typed for
                // a different account is not sent with this name.
                if (value is not null && !string.IsNullOrWhiteSpace(value.UserName))
                {
                    UserName  = value.UserName;
                    Password  = string.Empty;
                }
            }
        }

        public ObservableCollection<UserSchoolDetailDto> MySchools
        {
            get => _mySchools;
            private set => SetField(ref _mySchools, value);
        }

        public UserSchoolDetailDto? SelectedMySchool
        {
            get => _selectedMySchool;
            // Clearing here removes the "Choose a school" or licence error once the user picks
            // another row.
            set { SetField(ref _selectedMySchool, value); ClearMessages(); }
        }

        public string LicenceKey
        {
            get => _licenceKey;
            set { SetField(ref _licenceKey, value); ClearMessages(); }
        }

        // ── Shared ────────────────────────────────────────────────────
        public bool IsBusy { get => _isBusy; set => SetField(ref _isBusy, value); }
        public string ErrorMessage   { get => _errorMessage;   set => SetField(ref _errorMessage, value); }
        public string SuccessMessage { get => _successMessage; set => SetField(ref _successMessage, value); }

        // ── Login / SignUp common ─────────────────────────────────────
        public string UserName { get => _userName; set { SetField(ref _userName, value); ClearMessages(); } }
        public string Password { get => _password; set { SetField(ref _password, value); ClearMessages(); } }

        // ── SignUp only ───────────────────────────────────────────────
        public string ConfirmPassword { get => _confirmPassword; set { SetField(ref _confirmPassword, value); ClearMessages(); } }
        public string FirstName       { get => _firstName;       set { SetField(ref _firstName, value);       ClearMessages(); } }
        public string LastName        { get => _lastName;        set { SetField(ref _lastName, value);        ClearMessages(); } }
        public string Email           { get => _email;           set { SetField(ref _email, value);           ClearMessages(); } }
        public string Telephone       { get => _telephone;       set { SetField(ref _telephone, value);       ClearMessages(); } }
        /// <summary>
        /// No ClearMessages here, unlike the other sign-up fields.
        /// </summary>
        public string SelectedGender  { get => _selectedGender;  set => SetField(ref _selectedGender, value); }

        public ObservableCollection<School> Schools
        {
            get => _schools;
            set => SetField(ref _schools, value);
        }

        public School? SelectedSchool
        {
            get => _selectedSchool;
            set => SetField(ref _selectedSchool, value);
        }

        // ── Commands ──────────────────────────────────────────────────
        public ICommand SubmitCommand       { get; }
        public ICommand ToggleModeCommand   { get; }
        public ICommand ToggleThemeCommand  { get; }
        public ICommand ShowLicenceCommand  { get; }
        public ICommand CancelLicenceCommand  { get; }
        public ICommand ApplyLicenceCommand   { get; }
        public ICommand LoadLicenceFileCommand { get; }
        public ICommand ConfirmSchoolCommand { get; }
        public ICommand CancelSchoolChoiceCommand { get; }

        public LoginWindowViewModel(
            IAuthenticationService authService,
            ISchoolRepository schoolRepo,
            IThemeService themeService,
            IUserRepository userRepo,
            ISchoolRegistrationService schoolRegistration)
        {
            _authService        = authService;
            _schoolRepo         = schoolRepo;
            _themeService       = themeService;
            _userRepo           = userRepo;
            _schoolRegistration = schoolRegistration;

            // Async commands call the private handlers, and each handler catches its own errors
            // and reports them through ErrorMessage.
            SubmitCommand       = new AsyncRelayCommand(async _ => await SubmitAsync());
            ToggleModeCommand   = new RelayCommand(_ => ToggleMode());
            ToggleThemeCommand  = new RelayCommand(_ => _themeService.ToggleTheme());
            ShowLicenceCommand  = new RelayCommand(_ => IsLicenceMode = true);
            // Leaving the licence form also empties the key, so a half-pasted key is not there
            // next time.
            CancelLicenceCommand = new RelayCommand(_ => { IsLicenceMode = false; LicenceKey = string.Empty; });
            ApplyLicenceCommand = new AsyncRelayCommand(async _ => await ApplyLicenceAsync());
            LoadLicenceFileCommand = new RelayCommand(_ => LoadLicenceFile());
            ConfirmSchoolCommand = new AsyncRelayCommand(async _ => await ConfirmSchoolAsync());
            CancelSchoolChoiceCommand = new RelayCommand(_ => CancelSchoolChoice());
        }

        /// <summary>
        /// Must run before the form is used. Sign-up needs SelectedSchool, which is set here to the
        /// first registered school.
        /// </summary>
        public async Task LoadSchoolsAsync()
        {
            try
            {
                var schools = await _schoolRepo.GetRegisteredSchoolsAsync();
                Schools = new ObservableCollection<School>(schools);
                // With no schools, SelectedSchool stays null and Validate rejects every sign-up.
                if (Schools.Count > 0)
                    SelectedSchool = Schools[0];
            }
            catch (Exception ex)
            {
                // The error is shown, but the local accounts below are still loaded because that
                // call sits outside this try.
                ErrorMessage = "Failed to load schools: " + ex.Message;
            }

            await LoadLocalAccountsAsync();
        }

        /// <summary>
        /// The accounts activated on this machine, for the sign-in picker.
        /// Failure is not fatal; the user can still type a name by hand.
        /// </summary>
        public async Task LoadLocalAccountsAsync()
        {
            try
            {
                // ToList reads the rows once before they are wrapped in the collection.
                var rows = (await _userRepo.GetLocalAccountsAsync()).ToList();
                LocalAccounts      = new ObservableCollection<LocalAccountDto>(rows);
                // Offer them, but leave the choice to the user rather than
                // submitting whichever sorts first.
                SelectedLocalAccount = null;
            }
            catch (Exception)
            {
                // On failure the picker is emptied and hidden, since HasSeveralLocalAccounts
                // becomes false. Typed names still work.
                LocalAccounts = [];
            }
        }

        // ─── Private helpers ──────────────────────────────────────────
        private void ToggleMode()
        {
            // The mode changes first; ClearForm then empties every field except UserName, so a
            // name typed in one mode carries into the other.
            IsLoginMode = !IsLoginMode;
            ClearForm();
        }

        private async Task SubmitAsync()
        {
            // Old messages go first so that a message from Validate or the service is the only one
            // shown.
            ClearMessages();
            if (!Validate()) return;

            IsBusy = true;
            try
            {
                // The same button serves both forms, and IsLoginMode picks which request is sent.
                if (IsLoginMode)
                    await DoLoginAsync();
                else
                    await DoSignUpAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = "An unexpected error occurred: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task DoLoginAsync()
        {
            using var busy = Busy.Begin(null, false);
            // Trimmed so stray spaces around a picked or pasted name do not cause a mismatch. The
            // password is sent as typed.
            var userName = UserName.Trim();
            var result = await _authService.LoginAsync(
                userName, Password);

            if (result.IsSuccess)
            {
                Result = result;
                // Result is stored before the school lookup, so it is already set if school choice
                // opens.
                await CompleteOrChooseSchoolAsync(result);
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "Login failed.";

                // If nobody by that name is known here, say so. Only ever
                // called on a failure, so the extra lookup costs nothing on
                // the normal path.
                try
                {
                    // A null result means no user of that name exists locally. Any other failure
                    // keeps the service's message, such as a wrong password.
                    var known = await _userRepo.GetUserByUserNameAsync(userName);
                    if (known is null)
                        ErrorMessage = $"No account named '{userName}' has been activated on this computer. " +
                                       "If you have a licence file for it, use 'Activate with a licence' below.";
                }
                catch { /* the lookup failed; keep the original message */ }
            }
        }

        /// <summary>
        /// Login succeeded. Complete sign-in directly when the account is linked
        /// to a single school; otherwise stop here and ask which of its schools
        /// to open.
        /// </summary>
        private async Task CompleteOrChooseSchoolAsync(AuthenticationResult result)
        {
            using var busy = Busy.Begin(null, false);
            List<UserSchoolDetailDto> schools;
            try
            {
                // Any error reading the links is caught below and does not undo the successful
                // sign-in.
                schools = (await _userRepo.GetUserSchoolDetailsAsync(result.User.Id)).ToList();
            }
            catch (Exception)
            {
                // If the school list cannot be read, still let the user in.
                LoginSucceeded?.Invoke();
                return;
            }

            // Covers zero and one linked school. In both cases the Result from LoginAsync is
            // final.
            if (schools.Count <= 1)
            {
                // One school: no extra screen.
                LoginSucceeded?.Invoke();
                return;
            }

            MySchools      = new ObservableCollection<UserSchoolDetailDto>(schools);
            // Pre-selects the school marked default; if none is marked, the first in the returned
            // order.
            SelectedMySchool = schools.FirstOrDefault(s => s.IsDefaultSchool) ?? schools[0];
            // Set last, after MySchools and SelectedMySchool are filled, so the choice form never
            // shows an empty list.
            IsSchoolChoiceMode = true;
        }

        private async Task ConfirmSchoolAsync()
        {
            ClearMessages();
            if (SelectedMySchool is null)
            {
                ErrorMessage = "Choose a school to continue.";
                return;
            }
            // A school whose licence has not been applied on this computer
            // stays in the list but cannot be opened here.
            if (!SelectedMySchool.IsActivatedHere)
            {
                ErrorMessage = $"Your licence for {SelectedMySchool.SchoolName} has not been applied on " +
                               "this computer, so you cannot work in that school here. Use 'Activate " +
                               "with a licence' on the sign-in screen, then choose it again.";
                return;
            }

            IsBusy = true;
            try
            {
                // The switch returns a new result for the chosen school. It replaces the one from
                // LoginAsync, so listeners of LoginSucceeded see the chosen school.
                var result = await _authService.SwitchSchoolAsync(SelectedMySchool.SchoolId);
                if (!result.IsSuccess)
                {
                    // On failure school choice stays open, so the user can pick another school or
                    // cancel.
                    ErrorMessage = result.ErrorMessage ?? "That school could not be opened.";
                    return;
                }
                Result = result;
                IsSchoolChoiceMode = false;
                LoginSucceeded?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorMessage = "That school could not be opened: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void CancelSchoolChoice()
        {
            // Errors from Logout are ignored so the form always returns to the sign-in state.
            try { _authService.Logout(); } catch (Exception) { /* nothing was signed in */ }
            Result             = null!;
            IsSchoolChoiceMode = false;
            MySchools          = [];
            SelectedMySchool   = null;
            // Emptying Password sends the user back through a full sign-in. UserName is kept.
            Password           = string.Empty;
            ClearMessages();
        }

        // ── Licence activation ────────────────────────────────────────
        private void LoadLicenceFile()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select your licence file",
                Filter = "ZalsaRen Licence (*.smlic)|*.smlic|All files (*.*)|*.*",
            };
            // A cancelled dialog leaves LicenceKey as it was.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Whole file contents, trimmed of surrounding whitespace, go into the same field
                // as a pasted key. The LicenceKey setter clears any earlier message.
                LicenceKey = File.ReadAllText(dlg.FileName).Trim();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Could not read the licence file: " + ex.Message;
            }
        }

        /// <summary>
        /// Applies a licence on this computer, then reloads the schools and
        /// local accounts so the activated account can sign in.
        /// </summary>
        private async Task ApplyLicenceAsync()
        {
            ClearMessages();
            // Blank or whitespace-only keys fail here without calling the registration service.
            if (string.IsNullOrWhiteSpace(LicenceKey))
            {
                ErrorMessage = "Paste your licence key or load the .smlic file you were sent.";
                return;
            }

            IsBusy = true;
            try
            {
                ActivationResult result = await _schoolRegistration
                    .ActivateFromKeyAsync(LicenceKey.Trim());

                if (!result.IsSuccess)
                {
                    // On failure the licence form and the key stay in place so the user can
                    // correct the key and retry.
                    ErrorMessage = result.Message ?? "This licence could not be applied.";
                    return;
                }

                // Reloading both lists lets the picker show the newly activated account straight
                // away.
                await LoadSchoolsAsync();
                // Each of these setters clears messages, so SuccessMessage has to be set after
                // them or it would be wiped at once.
                LicenceKey   = string.Empty;
                IsLicenceMode = false;
                Password     = string.Empty;

                SuccessMessage = "Account activated on this computer. Sign in with the " +
                                 "username and password you were given. Do not apply this " +
                                 "licence on another computer — records created there would " +
                                 "clash with these.";
            }
            catch (Exception ex)
            {
                ErrorMessage = "This licence could not be applied: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task DoSignUpAsync()
        {
            using var busy = Busy.Begin(null, false);
            // Blank optional fields are sent as null rather than as empty strings. The password is
            // sent untrimmed.
            var request = new SignUpRequest
            {
                UserName  = UserName.Trim(),
                Password  = Password,
                FirstName = FirstName.Trim(),
                LastName  = string.IsNullOrWhiteSpace(LastName) ? null : LastName.Trim(),
                Email     = string.IsNullOrWhiteSpace(Email)    ? null : Email.Trim(),
                Telephone = string.IsNullOrWhiteSpace(Telephone) ? null : Telephone.Trim(),
                Gender    = SelectedGender,
                SchoolId  = SelectedSchool!.Id,
            };

            var result = await _authService.SignUpAsync(request);
            if (result.IsSuccess)
            {
                // ClearForm and the setters after it each clear messages, so the success message
                // is set last. The user name is kept so the new account can sign in without
                // retyping it.
                var savedUserName = UserName;
                ClearForm();
                UserName = savedUserName;
                // Switching to login mode after the fields are cleared leaves a blank password for
                // the new account.
                IsLoginMode = true;
                SuccessMessage = "Account created successfully! Please login.";
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "Sign up failed.";
            }
        }

        private bool Validate()
        {
            // Only sign-up needs a school; login finds the user's schools after the password is
            // checked.
            if (!IsLoginMode && SelectedSchool == null)
            {
                ErrorMessage = "Please select a school.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(UserName))
            {
                ErrorMessage = "Username is required.";
                return false;
            }
            // Only the space character is tested, and on the untrimmed text. A trailing space, as
            // in "ann ", is rejected here before DoLoginAsync could trim it.
            if (UserName.Contains(' '))
            {
                ErrorMessage = "Username cannot contain spaces.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Password is required.";
                return false;
            }
            if (!IsLoginMode)
            {
                // Applies to new passwords only. Example: "abc12" has 5 characters and is
                // rejected; "abc123" passes.
                if (Password.Length < 6)
                {
                    ErrorMessage = "Password must be at least 6 characters.";
                    return false;
                }
                if (Password != ConfirmPassword)
                {
                    ErrorMessage = "Passwords do not match.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(FirstName))
                {
                    ErrorMessage = "First name is required.";
                    return false;
                }
                // Email is optional; when it is given, only the presence of '@' is checked.
                if (!string.IsNullOrWhiteSpace(Email) && !Email.Contains('@'))
                {
                    ErrorMessage = "Please enter a valid email address.";
                    return false;
                }
            }
            return true;
        }

        private void ClearForm()
        {
            Password        = string.Empty;
            ConfirmPassword = string.Empty;
            FirstName       = string.Empty;
            LastName        = string.Empty;
            Email           = string.Empty;
            Telephone       = string.Empty;
            SelectedGender  = "Male";
            ClearMessages();
        }

        private void ClearMessages()
        {
            // Each message is written only when it holds text, so an empty message is left
            // untouched.
            if (!string.IsNullOrEmpty(ErrorMessage))    ErrorMessage   = string.Empty;
            if (!string.IsNullOrEmpty(SuccessMessage))  SuccessMessage = string.Empty;
        }
    }
}
