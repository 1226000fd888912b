/*
 * Swaps pages inside one ContentControl by name. Page types are registered under case-insensitive
 * names, resolved from the service provider on every navigation and set as the host's content. A
 * navigation requested before SetContentHost is held and replayed once the host arrives. On each
 * navigation, INavigable on the old and new page's DataContext, or else on the page itself, is
 * called on tasks that are not awaited and whose exceptions are discarded; a page's own hooks run
 * on the page's dispatcher, the others on the thread pool.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.Views.Pages;
using ZalsaRen.Windows.Views.Pages.Submodules.AcademicReport;
using ZalsaRen.Windows.Views.Pages.Submodules.Academics;
using ZalsaRen.Windows.Views.Pages.Submodules.Finance;
using ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport;
using ZalsaRen.Windows.Views.Pages.Submodules.Management;
using ZalsaRen.Windows.Views.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Navigation;

public class NavigationService : INavigationService
{
    private ContentControl? _contentHost;
    private readonly IServiceProvider _serviceProvider;
    private readonly Dictionary<string, Type> _pageRegistry;
    /// <summary>
    /// Only one pending navigation is held; a later NavigateTo before the host exists overwrites
    /// it.
    /// </summary>
    private string? _pendingPageName;
    private object? _pendingParameter;

    // Track the currently active page so we can clean it up on navigation
    private UserControl? _currentPage;
    private string? _currentPageName;

    public string? CurrentPageName => _currentPageName;

    /// <summary>
    /// Re-attaches the remembered page to the content host.
    /// </summary>
    public void RestoreCurrentPage()
    {
        // Does nothing before a host is set or before the first navigation.
        if (_contentHost is null || _currentPage is null) return;
        _contentHost.Content = _currentPage;
    }

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _pageRegistry = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
    }

    public void RegisterPage(string pageName, Type pageType)
    {
        // Registering a name again replaces its type, and names that differ only in case are the
        // same entry.
        _pageRegistry[pageName] = pageType;
    }

    /// <summary>
    /// Registers every module and submodule page under its type name without the "Page" suffix:
    /// the names the sidebar, the submodule table's PageName column and NavigateTo calls use.
    /// </summary>
    public void RegisterPages()
    {
        Type[] pages =
        {
            typeof(HomePage), typeof(RegistrationPage), typeof(FinancePage), typeof(FinanceReportPage),
            typeof(AcademicsPage), typeof(AcademicReportPage), typeof(ManagementPage),
            typeof(RegistrationStudentsPage), typeof(RegistrationSubjectsPage), typeof(RegistrationClassesPage),
            typeof(RegistrationEmployeesPage), typeof(RegistrationRegistrationsPage), typeof(RegistrationExamsPage),
            typeof(FinanceFeeCollectionPage), typeof(FinanceServiceCollectionPage), typeof(FinanceCashPaymentPage),
            typeof(FinanceOtherIncomePage), typeof(FinanceAccountManagementPage),
            typeof(FinanceReportAnalysisPage), typeof(FinanceReportFeeControlPage), typeof(FinanceReportPersonnelPage),
            typeof(FinanceReportStatementsPage), typeof(FinanceReportOtherPage),
            typeof(AcademicsCourseEnrollmentPage), typeof(AcademicsMarkEntryPage), typeof(AcademicsMarkDeadlinesPage),
            typeof(AcademicsDisciplinePage), typeof(AcademicsOtherPage), typeof(AcademicsTimeTablePage),
            typeof(AcademicReportTimeTablePage), typeof(AcademicReportResultsPage), typeof(AcademicReportCardsPage),
            typeof(AcademicReportTranscriptsPage),
            typeof(ManagementUsersPage), typeof(ManagementStudentsPage), typeof(ManagementEmployeesPage),
            typeof(ManagementSettingsPage), typeof(ManagementPostsPage),
        };
        foreach (var page in pages)
            RegisterPage(page.Name[..^"Page".Length], page);
    }

    public bool IsPageRegistered(string pageName)
        => !string.IsNullOrWhiteSpace(pageName) && _pageRegistry.ContainsKey(pageName);

    /// <summary>
    /// Unlike NavigateTo, this returns null for blank, unknown or unresolvable names. It never
    /// changes the current page or calls the navigation hooks.
    /// </summary>
    public UserControl? ResolvePage(string pageName)
    {
        if (string.IsNullOrWhiteSpace(pageName))
            return null;

        if (!_pageRegistry.TryGetValue(pageName, out var pageType))
            return null;

        return _serviceProvider.GetService(pageType) as UserControl;
    }

    public void SetContentHost(ContentControl contentHost)
    {
        _contentHost = contentHost ?? throw new ArgumentNullException(nameof(contentHost));

        // Process any pending navigation queued before the host was available.
        if (!string.IsNullOrWhiteSpace(_pendingPageName))
        {
            var pendingPage = _pendingPageName;
            var pendingParam = _pendingParameter;
            _pendingPageName = null;
            _pendingParameter = null;

            try
            {
                // NavigateTo already checked the pending name, so a failure here comes from
                // resolving the page. It is dropped, and the host stays empty.
                NavigateToInternal(pendingPage!, pendingParam);
            }
            catch
            {
                // Swallow; nothing to do if navigation truly fails at startup.
            }
        }
    }

    public void NavigateTo(string pageName, object? parameter = null)
    {
        // The name is checked before queuing, so an unknown name fails at the call even before a
        // host exists.
        if (!_pageRegistry.TryGetValue(pageName, out var pageType))
            throw new KeyNotFoundException($"Page '{pageName}' is not registered.");

        if (_contentHost is null)
        {
            // Host not yet ready — queue the navigation.
            _pendingPageName = pageName;
            _pendingParameter = parameter;
            return;
        }

        NavigateToInternal(pageName, parameter);
    }

    private void NavigateToInternal(string pageName, object? parameter)
    {
        if (_contentHost is null)
            throw new InvalidOperationException("Content host has not been set. Call SetContentHost first.");

        if (!_pageRegistry.TryGetValue(pageName, out var pageType))
            throw new KeyNotFoundException($"Page '{pageName}' is not registered.");

        // The page is resolved before any state changes, so a failure leaves the current page
        // shown.
        var page = _serviceProvider.GetService(pageType) as UserControl;
        if (page is null)
            throw new InvalidOperationException($"Could not resolve page of type '{pageType.FullName}'.");

        // Fire-and-forget cleanup on the current page/ViewModel (best-effort).
        try
        {
            if (_currentPage is not null)
            {
                var prevTarget = _currentPage.DataContext as INavigable ?? _currentPage as INavigable;
                if (prevTarget is not null && ReferenceEquals(prevTarget, _currentPage))
                {
                    // A page's own hook may touch its elements, so it runs on the page's dispatcher.
                    _ = _currentPage.Dispatcher.InvokeAsync(new Func<Task>(async () =>
                    {
                        try { await prevTarget.OnNavigatedFromAsync(); } catch { }
                    }));
                }
                else if (prevTarget is not null)
                {
                    // The leave hook runs on a thread-pool thread with ConfigureAwait(false). It
                    // can overlap the new page's enter hook, and it runs even when navigating to
                    // the same page name.
                    _ = Task.Run(async () =>
                    {
                        try { await prevTarget.OnNavigatedFromAsync().ConfigureAwait(false); } catch { }
                    });
                }
            }
        }
        catch { }

        // Set content synchronously on UI thread so navigation appears immediate and deterministic.
        _contentHost.Content = page;
        // These are updated only after the content is set, so CurrentPageName always names the
        // page being shown.
        _currentPage = page;
        _currentPageName = pageName;

        // Run OnNavigatedToAsync in background (best-effort) without awaiting to avoid UI hang.
        try
        {
            var target = page.DataContext as INavigable ?? page as INavigable;
            if (target is not null && ReferenceEquals(target, page))
            {
                // A page's own hook may touch its elements, so it runs on the page's dispatcher.
                _ = page.Dispatcher.InvokeAsync(new Func<Task>(async () =>
                {
                    try { await target.OnNavigatedToAsync(parameter); } catch { }
                }));
            }
            else if (target is not null)
            {
                _ = Task.Run(async () =>
                {
                    // The parameter is passed through unchanged. Exceptions from the hook are
                    // swallowed, so a page that fails to load raises no error here.
                    try { await target.OnNavigatedToAsync(parameter).ConfigureAwait(false); } catch { }
                });
            }
        }
        catch { }
    }
}
