/*
 * Backs the main window. It builds the sidebar modules and turns a change of sidebar selection
 * into page navigation. It mirrors the theme, language and amount-visibility services into
 * bindable properties, and holds the signed-in user, the school name and the logo. A shared
 * _suppressNavigation flag lets SelectedItem change without navigating: the constructor raises it
 * while building, and a language switch keeps it raised until a queued dispatcher callback
 * restores the page. SetUser runs after login to fill the user data and load the logo and amount
 * preference. DoLogout clears the user data and raises LogoutRequested for the host.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Preferences;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels
{
    /// <summary>
    /// Root ViewModel for the main application window.
    /// Manages navigation, theme, and user info in the sidebar.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly INavigationService _navigationService;
        private readonly IThemeService _themeService;
        private readonly IAuthenticationService _authService;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localizationService;
        private readonly IHelpService _helpService;
        private readonly ILogoService _logoService;
        private readonly ISummaryVisibility _amountVisibility;
        private readonly IWriterContext _writerContext;
        private ObservableCollection<NavigationItem> _navigationItems;
        /// <summary>
        /// The language callback writes _selectedItem directly, so it can restore the selection
        /// without going through the navigating setter.
        /// </summary>
        private NavigationItem? _selectedItem;
        private bool _isSidebarExpanded;
        private bool _isDarkMode;
        /// <summary>
        /// While true, SelectedItem stores a new item but does not call NavigateTo.
        /// </summary>
        private bool _suppressNavigation;
        private string _userFullName = string.Empty;
        private string _userInitials = string.Empty;
        private string _schoolName = string.Empty;
        private System.Windows.Media.ImageSource? _schoolLogo;
        /// <summary>
        /// The constructor replaces this default from the localization service before any binding
        /// reads it.
        /// </summary>
        private string _currentLanguageCode = "EN";
        private bool _isUserLoggedIn;

        public string UserFullName
        {
            get => _userFullName;
            set => SetField(ref _userFullName, value);
        }

        public string UserInitials
        {
            get => _userInitials;
            set => SetField(ref _userInitials, value);
        }

        public string SchoolName
        {
            get => _schoolName;
            set
            {
                // SetFieldChanged returns true only on a real change, so AppTitle is re-raised
                // only when the name differs.
                if (SetFieldChanged(ref _schoolName, value))
                    OnPropertyChanged(nameof(AppTitle));
            }
        }

        public bool IsUserLoggedIn
        {
            get => _isUserLoggedIn;
            set => SetField(ref _isUserLoggedIn, value);
        }

        /// <summary>Two-letter code for the language-switch pill ("EN" / "FR").</summary>
        public string CurrentLanguageCode
        {
            get => _currentLanguageCode;
            private set => SetField(ref _currentLanguageCode, value);
        }

        /// <summary>
        /// School logo for the toolbar badge. Null when the current school has
        /// no logo.
        /// </summary>
        public System.Windows.Media.ImageSource? SchoolLogo
        {
            get => _schoolLogo;
            private set => SetField(ref _schoolLogo, value);
        }

        /// <summary>Dynamic window title: "ZalsaRen - SchoolName"</summary>
        public string AppTitle => !string.IsNullOrEmpty(SchoolName) ? $"ZalsaRen - {SchoolName}" : "ZalsaRen";

        public ObservableCollection<NavigationItem> NavigationItems
        {
            get => _navigationItems;
            set => SetField(ref _navigationItems, value);
        }

        public NavigationItem? SelectedItem
        {
            // Navigation happens only when the value changes and navigation
            // is not suppressed (construction, language switch).
            get => _selectedItem;
            set
            {
                // SetFieldChanged raises PropertyChanged on a real change, so bindings follow
                // selections made from code. Selecting the already-selected item returns false and
                // does not navigate again. A null value is stored but never navigated to.
                if (SetFieldChanged(ref _selectedItem, value) && value != null && !_suppressNavigation)
                    _navigationService.NavigateTo(value.PageName);
            }
        }

        public bool IsSidebarExpanded
        {
            get => _isSidebarExpanded;
            set => SetField(ref _isSidebarExpanded, value);
        }


        public bool IsDarkMode
        {
            get => _isDarkMode;
            set
            {
                // When ThemeChanged sets this to the service's own value, the comparison is false
                // and SetTheme is not called again, so the two never loop.
                if (SetFieldValue(ref _isDarkMode, value))
                    _themeService.SetTheme(value);
            }
        }


        public ICommand ToggleSidebarCommand { get; }
        public ICommand ToggleThemeCommand { get; }

        /// <summary>
        /// Global eye toggle for finance summary visibility. Flips the
        /// persisted preference via <see cref="ISummaryVisibility.SetAsync"/>;
        /// the Changed event drives the eye icon refresh below.
        /// </summary>
        public ICommand ToggleAmountsCommand { get; }
        public ICommand ToggleLanguageCommand { get; }

        /// <summary>
        /// Logout. Clears the user info and raises <see cref="LogoutRequested"/>.
        /// </summary>
        public ICommand LogoutCommand { get; }

        /// <summary>Raised when the user clicks Logout. The host handles re-showing the login window.</summary>
        public event System.Action? LogoutRequested;

        /// <summary>
        /// Mirrors <see cref="ISummaryVisibility.IsOn"/>. Bound by pages
        /// that render a balance/written/received strip.
        /// </summary>
        public bool AmountsHidden => _amountVisibility.IsOn;

        /// <summary>
        /// Material icon kind for the toolbar eye. Closed-eye = "hidden"
        /// (click to reveal); open-eye = "shown" (click to mask).
        /// </summary>
        public string AmountsEyeIcon => _amountVisibility.IsOn ? "EyeOff" : "Eye";

        public MainWindowViewModel(
            INavigationService navigationService,
            IThemeService themeService,
            IAuthenticationService authService,
            ISchoolContext schoolContext,
            ILocalizationService localizationService,
            IHelpService helpService,
            ILogoService logoService,
            ISummaryVisibility amountVisibility,
            IWriterContext writerContext)
        {
            // The amount service is stored and subscribed first, so any Changed it raises later
            // refreshes both amount bindings together.
            _amountVisibility = amountVisibility;
            _writerContext = writerContext;
            // AmountsHidden and AmountsEyeIcon are computed properties with no backing field, so
            // this handler is their only change notification.
            _amountVisibility.Changed += (_, _) =>
            {
                OnPropertyChanged(nameof(AmountsHidden));
                OnPropertyChanged(nameof(AmountsEyeIcon));
            };
            _navigationService = navigationService;
            _themeService = themeService;
            _authService = authService;
            _schoolContext = schoolContext;
            _localizationService = localizationService;
            _helpService = helpService;
            _logoService = logoService;
            _navigationItems = new ObservableCollection<NavigationItem>();
            // Set on the field rather than the property, since nothing is bound yet during
            // construction.
            _isSidebarExpanded = true;

            // Suppress setter side-effects (auto-navigation) during initial construction.
            _suppressNavigation = true;

            // Initialize navigation items (labels looked up against current language)
            InitializeNavigationItems();

            // Initial badge state.
            _currentLanguageCode = _localizationService.CurrentLanguage == Language.French ? "FR" : "EN";

            // Re-localize nav labels and restore the current page when the user
            // flips language. Navigation stays suppressed until the dispatcher
            // callback has run.
            _localizationService.LanguageChanged += (s, lang) =>
            {
                // The private setter raises PropertyChanged, which updates the language pill.
                CurrentLanguageCode = lang == Language.French ? "FR" : "EN";
                // Captured before relabelling, so the callback can put the selection back if
                // restoring the page leaves it null.
                var saved = _selectedItem;
                // Raised again here so that any selection change during relabelling or page
                // restoring does not navigate.
                _suppressNavigation = true;
                RelabelNavigationItems();
                // DispatcherPriority.Loaded queues the callback behind pending data-binding and
                // render work for the relabelled items.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(
                    () =>
                    {
                        try
                        {
                            // If _selectedItem is null afterwards but an item was selected before,
                            // that item is restored and SelectedItem is re-announced without
                            // navigating.
                            _navigationService.RestoreCurrentPage();
                            if (_selectedItem == null && saved != null)
                            {
                                _selectedItem = saved;
                                OnPropertyChanged(nameof(SelectedItem));
                            }
                        }
                        finally
                        {
                            // The finally block lifts suppression even when RestoreCurrentPage
                            // throws, so later sidebar clicks navigate again.
                            _suppressNavigation = false;
                        }
                    },
                    System.Windows.Threading.DispatcherPriority.Loaded);
            };

            // Initialize commands
            ToggleSidebarCommand = new RelayCommand(_ => IsSidebarExpanded = !IsSidebarExpanded);
            ToggleThemeCommand = new RelayCommand(_ => IsDarkMode = !IsDarkMode);
            // Writes the negation of the current IsOn for the current school and user. The task is
            // not awaited; the eye icon changes only when the service raises Changed.
            ToggleAmountsCommand = new RelayCommand(_ =>
                _ = _amountVisibility.SetAsync(_schoolContext.CurrentSchoolId, _writerContext.CurrentUserId, !_amountVisibility.IsOn));
            // The task is not awaited; the LanguageChanged handler above does all the UI work once
            // the language flips.
            ToggleLanguageCommand = new RelayCommand(_ => _ = _localizationService.ToggleAsync());
            LogoutCommand = new RelayCommand(_ => DoLogout());
            OpenHelpCommand = new RelayCommand(_ => _helpService.OpenTo());

            // Sync dark mode state whenever the service changes it
            _themeService.ThemeChanged += (s, e) => IsDarkMode = _themeService.IsDarkMode;

            // Set initial state
            _isDarkMode = _themeService.IsDarkMode;

            // Select home by default.
            if (NavigationItems.Count > 0)
                SelectedItem = NavigationItems[0];

            // From here on, every change of SelectedItem navigates, including the first click
            // after start-up.
            _suppressNavigation = false;
        }

        /// <summary>Open the Help window.</summary>
        public ICommand OpenHelpCommand { get; }

        private void InitializeNavigationItems()
        {
            // The order of these adds is the sidebar order, and the first entry is the one
            // selected at construction. The third argument is the PageName that navigation and
            // SelectModuleByPageName match against.
            NavigationItems.Add(new NavigationItem(NavLabel("Home"), "Home", "Home", 1));
            NavigationItems.Add(new NavigationItem(NavLabel("Registration"), "PersonAdd", "Registration", 2));
            NavigationItems.Add(new NavigationItem(NavLabel("Finance"), "CurrencyUsd", "Finance", 3));
            NavigationItems.Add(new NavigationItem(NavLabel("FinanceReport"), "BarChart", "FinanceReport", 4));
            NavigationItems.Add(new NavigationItem(NavLabel("Academics"), "BookOpen", "Academics", 5));
            NavigationItems.Add(new NavigationItem(NavLabel("AcademicReport"), "FileChart", "AcademicReport", 6));
            NavigationItems.Add(new NavigationItem(NavLabel("Management"), "Cog", "Management", 7));
        }

        /// <summary>
        /// For example, "Finance" looks up the key "Nav_Module_Finance", with "Finance" passed as
        /// the second argument.
        /// </summary>
        private string NavLabel(string pageName)
            => _localizationService.Translate("Nav_Module_" + pageName, pageName);

        /// <summary>Refresh sidebar labels for the new language while preserving
        /// the currently selected PageName. SelectedItem is reset in the
        /// caller who re-runs RestoreCurrentPage on the dispatcher.</summary>
        private void RelabelNavigationItems()
        {
            // The items are updated in place, so the collection and the object held in
            // _selectedItem stay the same.
            foreach (var item in NavigationItems)
                item.Title = NavLabel(item.PageName);
        }

        /// <summary>Select the sidebar module whose PageName matches (case-insensitive).</summary>
        public void SelectModuleByPageName(string pageName)
        {
            // Null, empty or whitespace names are ignored.
            if (string.IsNullOrWhiteSpace(pageName))
                return;

            // The comparison is ordinal and ignores case, so "finance" selects the "Finance" item.
            // An unknown name changes nothing.
            var item = NavigationItems.FirstOrDefault(n => string.Equals(n.PageName, pageName, StringComparison.OrdinalIgnoreCase));
            if (item != null)
                SelectedItem = item;
        }

        private void DoLogout()
        {
            // The service logout runs first, then the bound fields are cleared. The event fires
            // last, so the host sees the emptied state; clearing SchoolName also resets AppTitle
            // to "ZalsaRen".
            _authService.Logout();
            IsUserLoggedIn = false;
            UserFullName = string.Empty;
            UserInitials = string.Empty;
            SchoolName = string.Empty;
            LogoutRequested?.Invoke();
        }

        /// <summary>
        /// Derive initials and set the user name when a login succeeds. Eagerly
        /// pre-loads the summary-visibility preference for the current school and user.
        /// </summary>
        public void SetUser(string fullName, string schoolName)
        {
            // fullName must not be null, because it is split below.
            UserFullName = fullName;
            SchoolName = schoolName;
            IsUserLoggedIn = true;

            // Extract initials from first + last name
            var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries guarantees that every part has at least one character, so [0] is
            // safe. Only spaces split the name, and the first two words are used: "mary ann smith"
            // gives "MA", "bob" gives "B", and an empty or all-space name gives "?".
            UserInitials = parts.Length >= 2
                ? $"{parts[0][0]}{parts[1][0]}".ToUpper()
                : parts.Length == 1 ? parts[0][..1].ToUpper() : "?";

            // This is async void and is not awaited: SetUser continues as soon as the logo fetch
            // yields.
            RefreshLogo();

            // Only load once the school context is initialized and a user is known.
            if (_schoolContext.IsInitialized && _writerContext.CurrentUserId > 0)
                _ = _amountVisibility.LoadAsync(_schoolContext.CurrentSchoolId, _writerContext.CurrentUserId);

            // AppTitle is raised here even when SchoolName did not change.
            OnPropertyChanged(nameof(AppTitle));
        }

        /// <summary>
        /// Pull the logo for the current school and decode it to an
        /// ImageSource. Falls back to null on any failure.
        /// </summary>
        public async void RefreshLogo()
        {
            try
            {
                // A school id of 0 or less skips the fetch and clears the logo.
                long schoolId = _schoolContext.CurrentSchoolId;
                byte[]? bytes = schoolId > 0 ? await _logoService.GetBytesAsync(schoolId) : null;
                if (bytes is null || bytes.Length == 0)
                {
                    SchoolLogo = null;
                    return;
                }
                var bi = new BitmapImage();
                using var ms = new MemoryStream(bytes);
                bi.BeginInit();
                // OnLoad decodes the whole image during EndInit. The stream is disposed when the
                // try block ends, so the bitmap must not need it later.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread.
                bi.Freeze();
                SchoolLogo = bi;
            }
            catch { SchoolLogo = null; }
        }

        /// <summary>
        /// It assigns the field and reports whether the value changed, but raises no
        /// PropertyChanged, unlike SetField and SetFieldChanged. Equality uses
        /// EqualityComparer&lt;T&gt;.Default, so NavigationItem compares by its Equals, which is
        /// reference equality unless overridden.
        /// </summary>
        private bool SetFieldValue<T>(ref T field, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                return true;
            }
            return false;
        }
    }
}
