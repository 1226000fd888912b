/*
 * Desktop jobs (updates): the update host with its check-now and install. Restoring a school
 * from the server and the Settings sync section's problem rows make the calls Library/SyncTests
 * makes for a device's bootstrap and the sync diagnostics, and are tested there.
 */
using ZalsaRen.Library.Models.Updates;
using ZalsaRen.Library.Services.Updates;
using ZalsaRen.Windows.Services.Updates;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

public class SyncUpdateTests
{
    [Fact]
    public async Task UpdateHost_ChecksTheFeed_ButThisComputerHasNoWindowsAdministratorToInstall()
    {
        using var feed = new UpdateFeed();
        var settings = new UpdateSettings { Enabled = true, FeedUrl = feed.Url + "/manifest.json", DownloadDirectory = Path.Combine(StubServer.NewFolder(), "updates"), MaxKilobytesPerSecond = 0, SkipMeteredConnections = true };
        // As the desktop registers them: the coordinator with the Windows installer, under the update host.
        var coordinator = new UpdateCoordinator(new UpdateService(feed.Trusting, settings, () => new ReleaseVersion(9, 0, 0, 0)), new UpdateDownloader(feed.Trusting, settings), new WindowsUpdateInstaller());
        var host = new UpdateHostService(coordinator, settings);
        var changes = new List<UpdateStage>();
        host.Changed += (_, status) => changes.Add(status.Stage);
        host.Start();

        // UpdateSettingsViewModel.CheckNowAsync: the host's run, now.
        var status = await host.RunAsync();
        Assert.Equal((UpdateStage.NeedsAdministrator, "9.1.0"), (status.Stage, status.Offered.ToString()));
        Assert.Equal(feed.Setup, File.ReadAllBytes(status.InstallerPath!));
        Assert.Contains(UpdateStage.Downloading, changes);

        // InstallCommand: the installer needs an administrator, so nothing starts and the program stays open.
        var install = coordinator.Install();
        Assert.False(install.Started);
        Assert.Contains("administrator", install.Reason);
        Assert.False(new WindowsUpdateInstaller().Apply(Path.Combine(settings.DownloadDirectory, "missing.exe")).Started);

        host.Dispose(); // on exit: a later tick does not check again
        changes.Clear();
        Assert.Same(coordinator.Status, await host.RunAsync());
        Assert.Empty(changes);
    }
}
