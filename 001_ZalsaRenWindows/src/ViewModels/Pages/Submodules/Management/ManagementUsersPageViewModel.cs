/*
 * Backs the Management ▸ Users page: the roles and permissions screen of UserPermissionsViewModel
 * (user list with search, role chips, permission matrix), with a search box that folds away and a
 * command that opens the staff-account window (create, reset, block, approve). Closing that window
 * reloads the page, since accounts and roles may have changed there.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

public class ManagementUsersPageViewModel : UserPermissionsViewModel, INavigable
{
    private readonly IUserRepository _userRepo;
    private readonly IRoleRepository _roleRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private readonly ILocalizationService _localization;
    private bool _isSearchExpanded;

    public ManagementUsersPageViewModel(
        IUserRepository userRepo,
        IRoleRepository roleRepo,
        ISchoolContext schoolContext,
        ISyncTracker syncTracker,
        IUserSessionService session,
        ILocalizationService localization)
        : base(userRepo, roleRepo, schoolContext, syncTracker, session, localization)
    {
        _userRepo = userRepo;
        _roleRepo = roleRepo;
        _schoolContext = schoolContext;
        _session = session;
        _localization = localization;

        ToggleSearchCommand = new RelayCommand(_ => ToggleSearch());
        ManageAccountsCommand = new RelayCommand(_ => OpenManageUsers());
    }

    /// <summary>Collapsing the search clears it, so the whole list shows again.</summary>
    public bool IsSearchExpanded
    {
        get => _isSearchExpanded;
        private set => SetField(ref _isSearchExpanded, value);
    }

    public ICommand ToggleSearchCommand { get; }
    public ICommand ManageAccountsCommand { get; }

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    private void ToggleSearch()
    {
        if (IsSearchExpanded) UserSearchText = string.Empty;
        IsSearchExpanded = !IsSearchExpanded;
    }

    private void OpenManageUsers()
    {
        var services = App.Services;
        var vm = new ManageUsersViewModel(
            _userRepo, _roleRepo, services.GetRequiredService<IRoleApplicationRepository>(),
            _schoolContext, _session, _localization,
            services.GetRequiredService<IReportOverlayService>(),
            services.GetRequiredService<ISynchronizationService>(),
            this);
        new ManageUsersWindow(vm, services.GetService<IReportOverlayService>()) { Owner = Application.Current?.MainWindow }.ShowDialog();
        _ = LoadAsync();
    }
}
