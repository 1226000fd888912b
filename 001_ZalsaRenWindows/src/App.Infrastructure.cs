/*
 * Runs the application from start to exit. OnStartup reads the database password from
 * appsettings.json and prepares the database. It then builds the service container into the static
 * Services, applies language and theme, and hands off to RouteStartupAsync. That method may
 * require the school setup dialog and then calls ShowLoginThenMain, which signs the user in,
 * starts the session, sync and updates, and shows the main window. Logout closes the main window
 * without quitting and re-enters ShowLoginThenMain; any other close shuts down, and OnExit stops
 * sync and disposes the container.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.Updates;
using ZalsaRen.Windows.Services.Setup;
using ZalsaRen.Windows.ViewModels;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views;
using ZalsaRen.Windows.Views.Setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ZalsaRen.Windows;

public partial class App : Application
{
    /// <summary>
    /// Set only while a main window is shown; logout and closing clear it.
    /// </summary>
    private MainWindow? _mainWindow;
    private UpdateHostService? _updates;
    /// <summary>
    /// True from a logout request until the next main window, so OnMainWindowClosed does not treat
    /// the logout's own Close as a request to quit.
    /// </summary>
    private bool _isLoggingOut = false;

    /// <summary>
    /// Assigned once in OnStartup after the container is built; it is null before that despite the
    /// non-nullable type.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // These two calls sit outside the try, so a failure here is not reported by the startup
        // error box.
        ModalWindowService.Initialize();
        WindowSizing.Install();

        try
        {
            DatabaseHelper.EnsureBatteriesInitialized();

            IConfiguration configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            // A missing password throws here and reaches the catch below, which shows the message
            // and exits with code 1.
            string password = configuration["Database:Password"] ?? throw new InvalidOperationException("Database:Password is not configured in appsettings.json.");

            // Initialize DB helpers
            DatabaseHelper.InitializeDatabase(password);
            string connectionString = DatabaseHelper.BuildConnectionString(password);

            // Build service container
            ServiceCollection services = new();

            // override connection string from configuration
            configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:Default"] = connectionString })
                .Build();

            // The configuration passed here was rebuilt with an in-memory source after the JSON
            // file; later sources win, so ConnectionStrings:Default is the string built from the
            // password, whatever appsettings.json holds.
            services.AddApplicationServices(configuration);
            services.AddTransient<MainWindow>();
            // MainWindow is registered as transient, so each sign-in resolves a new window
            // instance.
            Services = services.BuildServiceProvider();
            Busy.Use(Services.GetRequiredService<IBusyService>());

            Services.GetRequiredService<NavigationService>().RegisterPages();

            ILocalizationService loc = Services.GetRequiredService<ILocalizationService>();
            // Not awaited: startup goes on without waiting for the saved language to load.
            _ = loc.LoadPersistedLanguageAsync();
            GenderChoices.Follow(loc);

            // Only the concrete ThemeService exposes TryApplyPending; any other IThemeService
            // implementation skips theme setup here.
            if (Services.GetRequiredService<IThemeService>() is ThemeService ts)
            {
                ts.TryApplyPending();
                ts.SetTheme(ts.IsDarkMode);
            }

            // Not awaited, so RouteStartupAsync has its own try/catch; failures after its first
            // await no longer reach the catch below.
            RouteStartupAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to start application:\n\n{ex.Message}",
                "Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(1);
        }
    }

    /// <summary>
    /// The startup sequence runs in this order: logo migration, the routing decision, an optional
    /// setup dialog, then sign-in. Any exception closes the splash, shows an error and exits with
    /// code 1.
    /// </summary>
    private async void RouteStartupAsync()
    {
        SplashWindow? splash = SplashWindow.Begin(Str("Loading_Initializing", "Initializing System..."));
        try
        {
            await Services.GetRequiredService<LogoMigration>().RunAsync();

            splash?.Say(Str("Loading_Connecting", "Connecting to Database..."));
            StartupRouter.Decision decision = await Services.GetRequiredService<StartupRouter>().DecideAsync();
            splash?.Done();

            // Only a SchoolSetup decision shows the setup dialog; closing it without a true result
            // ends the application instead of going on to sign-in.
            if (decision == StartupRouter.Decision.SchoolSetup)
            {
                SchoolSetupWindow setup = Services.GetRequiredService<SchoolSetupWindow>();
                if (setup.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }

            ShowLoginThenMain();
        }
        catch (Exception ex)
        {
            splash?.Done();
            MessageBox.Show(
                $"Startup routing failed:\n\n{ex.Message}",
                "Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(1);
        }
    }

    /// <summary>
    /// Looks up a localised string resource by key; a missing key or a resource that is not a
    /// string yields the fallback text.
    /// </summary>
    private static string Str(string key, string fallback) =>
        Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// Started after each sign-in, then stopped and cleared on logout and on exit.
    /// </summary>
    private ZalsaRen.Library.Services.ISyncWorker? _syncWorker;

    /// <summary>
    /// Runs at startup and again after each logout. Cancelling the sign-in dialog, or closing it
    /// without a successful Result, ends the application.
    /// </summary>
    private void ShowLoginThenMain()
    {
        LoginWindow loginWindow = Services.GetRequiredService<LoginWindow>();

        bool? dialogResult = loginWindow.ShowDialog();

        if (dialogResult != true)
        {
            Shutdown();
            return;
        }

        // The dialog's view model holds the login outcome, and the typed user name and password
        // that are reused for sync sign-in below.
        LoginWindowViewModel vm = (LoginWindowViewModel)loginWindow.DataContext;
        var result = vm.Result;

        if (result?.IsSuccess != true)
        {
            Shutdown();
            return;
        }

        SplashWindow? splash = SplashWindow.Begin(Str("Loading_Preparing", "Preparing Results..."));

        MainWindowViewModel mainViewModel = Services.GetRequiredService<MainWindowViewModel>();
        var ctx = Services.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>();

        IUserSessionService sessionService = Services.GetRequiredService<IUserSessionService>();
        sessionService.InitializeFromPermissions(result.User, ctx.CurrentSchoolId,
            ctx.CurrentSchoolName, result.Permissions);

        mainViewModel.SetUser(result.User.FullName,
                              ctx.CurrentSchoolName);

        // sign in to the sync server when the transport requires it
        splash?.Say(Str("Loading_Synchronizing", "Synchronizing Data..."));
        var transport = Services.GetService<ZalsaRen.Library.Services.ISyncTransport>();
        // Only transports that need their own sign-in enter this block; others go straight to the
        // restore offer.
        if (transport is ZalsaRen.Library.Services.IAuthenticatedSyncTransport apiTransport)
        {
            // Copied into locals so the background task captures fixed values.
            string username = vm.UserName, password = vm.Password;
            long schoolId = ctx.CurrentSchoolId;
            var authTask = System.Threading.Tasks.Task.Run(() =>
                apiTransport.AuthenticateAsync(username, password, schoolId));

            // Blocks the UI thread for at most five seconds. A timeout or a false result is
            // recorded as a sync status error, and startup continues without sync sign-in.
            if (!authTask.Wait(TimeSpan.FromSeconds(5)) || !authTask.Result)
            {
                // Only ApiSyncTransport exposes LastAuthError; for other transports, or when it is
                // null, the timeout text is used.
                string err = (apiTransport as ZalsaRen.Library.Services.ApiSyncTransport)
                             ?.LastAuthError ?? "no response within 5s";
                Services.GetRequiredService<ZalsaRen.Library.Services.ISyncStatusService>()
                        .SetError($"Sync sign-in failed: {err}");
            }
        }

        // offer a restore from the server before live sync begins
        OfferRestoreFromServer(ctx.CurrentSchoolId, splash);

        // Started after the modal restore offer has returned, so live sync begins only once any
        // restore dialog is closed.
        _syncWorker = Services.GetRequiredService<ZalsaRen.Library.Services.ISyncWorker>();
        _syncWorker.Start(ctx.CurrentSchoolId);

        _updates = Services.GetRequiredService<UpdateHostService>();
        _updates.Start();

        _isLoggingOut = false;

        _mainWindow = Services.GetRequiredService<MainWindow>();

        // Both handlers are detached in OnLogoutRequested before the window closes, and attached
        // again here after the next sign-in.
        mainViewModel.LogoutRequested += OnLogoutRequested;
        _mainWindow.Closed += OnMainWindowClosed;

        splash?.Say(Str("Loading_AlmostReady", "Almost Ready..."));
        _mainWindow.WindowState = WindowState.Maximized;
        _mainWindow.Show();
        splash?.Done();
    }

    /// <summary>
    /// Every step is best effort. Failing to resolve the bootstrap service, or a failed or slow
    /// seeding or probe, lets sign-in carry on without the restore dialog.
    /// </summary>
    private void OfferRestoreFromServer(long schoolId, SplashWindow? splash = null)
    {
        ZalsaRen.Library.Services.SyncBootstrapService bootstrap;
        try { bootstrap = Services.GetRequiredService<ZalsaRen.Library.Services.SyncBootstrapService>(); }
        catch { return; }

        // The wait result is discarded, so seeding that takes longer than ten seconds keeps
        // running in the background while startup goes on.
        try
        {
            // seed the local ID sequence from the server
            _ = System.Threading.Tasks.Task.Run(() => bootstrap.SeedIdSequenceFromServerAsync(schoolId))
                                     .Wait(TimeSpan.FromSeconds(10));
        }
        catch (Exception) { }

        try
        {
            RestoreFromServerViewModel vm = Services.GetRequiredService<RestoreFromServerViewModel>();
            var probe = System.Threading.Tasks.Task.Run(() => vm.PrepareAsync());
            // The dialog appears only when PrepareAsync finishes within fifteen seconds and
            // returns true.
            if (!probe.Wait(TimeSpan.FromSeconds(15)) || !probe.Result)
                return;                             // no answer in time or nothing to offer

            splash?.Done();                                       // hide the splash before surfacing the dialog
            new Views.Forms.RestoreFromServerWindow(vm).ShowDialog();
        }
        catch (Exception) { }                       // skip quietly
    }

    /// <summary>
    /// Unhooking Closed and setting _isLoggingOut keeps OnMainWindowClosed from calling Shutdown
    /// when the window closes below.
    /// </summary>
    private void OnLogoutRequested()
    {
        if (_mainWindow == null)
            return;

        _isLoggingOut = true;

        _mainWindow.Closed -= OnMainWindowClosed;
        Services.GetRequiredService<MainWindowViewModel>().LogoutRequested -= OnLogoutRequested;

        // Errors while clearing the session are ignored so the rest of logout still runs.
        try { Services.GetRequiredService<IUserSessionService>().Clear(); } catch { }
        _syncWorker?.Stop();        // stop syncing until the next login
        _syncWorker = null;

        _mainWindow.Close();
        _mainWindow = null;

        // Queued on the dispatcher rather than called directly, so the sign-in dialog opens after
        // the current close has finished.
        Dispatcher.BeginInvoke(new Action(ShowLoginThenMain));
    }

    /// <summary>
    /// A user closing the main window quits the application; during logout this handler is already
    /// detached, and the flag also returns early.
    /// </summary>
    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        if (_isLoggingOut)
            return;

        _mainWindow = null;
        Shutdown();
    }

    /// <summary>
    /// Stops the sync worker before the container is disposed; disposal errors are ignored so
    /// base.OnExit always runs.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        _syncWorker?.Stop();
        try
        {
            if (Services is IAsyncDisposable ad) await ad.DisposeAsync();
            else if (Services is IDisposable d) d.Dispose();
        }
        catch { }
        base.OnExit(e);
    }
}
