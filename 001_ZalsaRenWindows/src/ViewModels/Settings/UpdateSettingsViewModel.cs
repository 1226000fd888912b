/*
 * The Settings page's updates section. It shows the version installed and what the update host
 * last found, follows the coordinator's status as it changes, runs a check on demand, and hands a
 * downloaded update to the installer; once the installer has started, the program closes so it
 * can be replaced. Services are resolved from the provider when the section is first loaded.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Services.Updates;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.Updates;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// Every value the page shows is derived from `_status`, which only `Show` replaces, so a new
/// `UpdateStatus` always arrives through `Show`.
/// </summary>
public sealed class UpdateSettingsViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Stays null until `LoadAsync` first runs, so the page subscribes to `Changed` once however
    /// often it is loaded.
    /// </summary>
    private UpdateHostService? _host;
    /// <summary>
    /// Null before the first status; the properties below then fall back to empty text, `Idle`,
    /// zero and false.
    /// </summary>
    private UpdateStatus? _status;
    private bool _isChecking;
    private string _message = string.Empty;

    public UpdateSettingsViewModel(IServiceProvider services, ILocalizationService localization)
    {
        _services = services;
        _localization = localization;
        // The check command is disabled while `IsChecking` is true; the `IsChecking` setter asks
        // WPF to requery, so the button re-enables afterwards.
        CheckNowCommand = new AsyncRelayCommand(_ => CheckNowAsync(), _ => !IsChecking);
        InstallCommand = new RelayCommand(_ => Install(), _ => CanInstall);
    }

    public string InstalledVersion => _status?.Installed.ToString() ?? string.Empty;
    public string OfferedVersion => _status?.Offered.ToString() ?? string.Empty;
    public UpdateStage Stage => _status?.Stage ?? UpdateStage.Idle;
    public double Progress => _status?.Progress ?? 0;
    public bool HasNews => _status?.HasNews == true;
    /// <summary>
    /// Also false during a check, so install cannot start while a new status is being fetched.
    /// </summary>
    public bool CanInstall => _status?.CanInstallNow == true && !IsChecking;

    public string Message { get => _message; private set => SetField(ref _message, value); }

    public bool IsChecking
    {
        get => _isChecking;
        private set { if (SetFieldChanged(ref _isChecking, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public ICommand CheckNowCommand { get; }
    public ICommand InstallCommand { get; }

    public Task LoadAsync()
    {
        if (_host is null)
        {
            _host = _services.GetRequiredService<UpdateHostService>();
            // `Show` is queued on the application dispatcher rather than run on the raising
            // thread; when `Application.Current` is null the status is dropped.
            _host.Changed += (_, status) => Application.Current?.Dispatcher.InvokeAsync(() => Show(status));
        }
        Show(_host.Status);
        return Task.CompletedTask;
    }

    private async Task CheckNowAsync()
    {
        // Ensures `_host` is set before `RunAsync`, which is why the null-forgiving operator below
        // holds.
        await LoadAsync();
        IsChecking = true;
        Message = _localization.Translate("Settings_Updates_Checking", "Checking for updates…");
        try
        {
            Show(await _host!.RunAsync());
        }
        finally
        {
            // Runs even if `RunAsync` throws, so the command never stays disabled; the exception
            // still reaches the command.
            IsChecking = false;
        }
    }

    private void Install()
    {
        // The coordinator is resolved at each install rather than held in a field.
        var result = _services.GetRequiredService<UpdateCoordinator>().Install();
        if (result.Started)
        {
            // A started installer must replace the program, so the application ends here;
            // otherwise the refusal reason is shown.
            Application.Current?.Shutdown();
            return;
        }
        Message = result.Reason;
    }

    private void Show(UpdateStatus status)
    {
        _status = status;
        Message = status.Message;
        // Each derived property reads `_status`, so each is raised by name after the swap.
        OnPropertyChanged(nameof(InstalledVersion));
        OnPropertyChanged(nameof(OfferedVersion));
        OnPropertyChanged(nameof(Stage));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(HasNews));
        OnPropertyChanged(nameof(CanInstall));
        CommandManager.InvalidateRequerySuggested();
    }
}
