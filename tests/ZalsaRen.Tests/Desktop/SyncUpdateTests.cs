/*
 * Desktop jobs W127-W131 (sync and updates): restoring a school from the server, the Settings sync
 * section's backlog and problem rows, and the update host with its check-now and install.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Updates;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Updates;
using ZalsaRen.Windows.Services.Updates;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

public class SyncUpdateTests
{
    private sealed class Steps : IProgress<BootstrapProgress>
    {
        public List<BootstrapProgress> Seen { get; } = [];
        public void Report(BootstrapProgress value) => Seen.Add(value);
    }

    [Fact] // W127
    public async Task RestoreFromServer_SeedsTheIdCounters_CopiesTheSchool_AndIsNotOfferedAgain()
    {
        using var central = CentralDatabase.WithSchool("desk_restore");
        using (var first = new LocalSchool(settings: central.Direct(), ordinal: 1))
        {
            await first.Get<IDepartmentRepository>().InsertDepartmentAsync(1, new Department { DepartmentCode = "SCI", DepartmentName = "Science" });
            await first.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        }

        using var device = new LocalSchool(settings: central.Direct(), ordinal: 2);
        var bootstrap = device.Get<SyncBootstrapService>();
        // App.OfferRestoreFromServer: the id counters first, then what RestoreFromServerViewModel.PrepareAsync probes.
        await bootstrap.SeedIdSequenceFromServerAsync(1);
        var manifest = await bootstrap.ProbeAsync(1);
        Assert.NotNull(manifest);
        Assert.True(manifest.TotalRows > 0);

        // RestoreCommand: the copy, reporting its progress.
        var steps = new Steps();
        var result = await bootstrap.RestoreAsync(1, manifest, steps, CancellationToken.None);
        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(manifest.TotalRows, result.RowsCopied);
        Assert.Contains(steps.Seen, s => s.TableName == "departments");
        Assert.Equal("SCI", device.Scalar<string>("SELECT DepartmentCode FROM departments"));

        // Settings ▸ Sync ▸ Restore afterwards: "There is nothing to copy".
        Assert.False(await new RestoreFromServerViewModel(bootstrap, device.Get<ISchoolContext>()).PrepareAsync());
    }

    [Fact] // W129
    public async Task SyncSection_ExplainsEachStuckChange_ResendsIt_AndRetriesTheStalled()
    {
        using var central = CentralDatabase.WithSchool("desk_problems");
        using var device = new LocalSchool(settings: central.Direct(maxRetries: "1"));
        const long badId = 1_010_000_500;
        await device.Get<ISyncTracker>().LogChangeAsync("departments", "INSERT", 1, badId,
            new { Id = badId, SchoolId = 1, DepartmentCode = "BAD", DepartmentName = "Bad", Bogus = 1 });
        var sync = device.Get<ISynchronizationService>();
        await sync.SyncSchoolDataAsync(1);

        // RefreshBacklogAsync: the summary's figures, then one row per problem (at most 100).
        var backlog = await sync.GetBacklogAsync(1);
        Assert.True(backlog.HasProblems);
        Assert.Equal(1, backlog.FailedPush);
        var row = Assert.Single(await sync.GetProblemsAsync(1, 100));
        var problem = new ManagementSettingsPageViewModel.SyncProblemVm(row, logId => sync.ResendAsync(1, logId),
            SyncProblemExplainer.RecordName(row.EntityName), row.CreatedAt.ToLocalTime().ToString("dd MMM yyyy, HH:mm"));
        Assert.StartsWith(SyncProblemExplainer.RecordName("departments") + " · ", problem.Headline);
        Assert.StartsWith("The server does not recognise part of this", problem.Reason);
        Assert.Equal($"departments #{badId} · INSERT · log {row.LogId}", problem.Technical);
        Assert.True(problem.IsGivenUpOn);

        // ResendCommand runs the captured call; RetryStalledCommand queues the stalled change again.
        Assert.False((await sync.ResendAsync(1, problem.LogId)).Sent);
        Assert.Equal(1, await sync.RetryStalledAsync(1));
        Assert.False((await sync.GetBacklogAsync(1)).HasProblems);
    }

    [Fact] // W130, W131
    public async Task UpdateHost_ChecksTheFeed_ButThisComputerHasNoWindowsAdministratorToInstall()
    {
        using var db = new LocalSchool(school: false);
        var feed = Directory.CreateDirectory(Path.Combine(db.Folder, "feed")).FullName;
        var setup = RandomNumberGenerator.GetBytes(2048);
        File.WriteAllBytes(Path.Combine(feed, "ZalsaRenSetup-9.1.0.exe"), setup);
        File.WriteAllText(Path.Combine(feed, "manifest.json"),
            $$"""{ "version": "9.1.0", "url": "ZalsaRenSetup-9.1.0.exe", "sha256": "{{Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant()}}", "sizeBytes": 2048 }""");
        var certificate = Path.Combine(db.Folder, "feed.cer");
        using var server = new StubServer("UpdateFeed", "--Feed:Folder", feed, "--Feed:CertificateFile", certificate, "--urls", "https://127.0.0.1:0");
        var trusted = X509CertificateLoader.LoadCertificateFromFile(certificate);
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, chain, errors) =>
            {
                if (cert is null || chain is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None) return false;
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(trusted);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert);
            },
        });
        var settings = new UpdateSettings { Enabled = true, FeedUrl = server.Url + "/manifest.json", DownloadDirectory = Path.Combine(db.Folder, "updates"), MaxKilobytesPerSecond = 0, SkipMeteredConnections = true };
        // As the desktop registers them: the coordinator with the Windows installer, under the update host.
        var coordinator = new UpdateCoordinator(new UpdateService(http, settings, () => new ReleaseVersion(9, 0, 0, 0)), new UpdateDownloader(http, settings), new WindowsUpdateInstaller());
        var host = new UpdateHostService(coordinator, settings);
        var changes = new List<UpdateStage>();
        host.Changed += (_, status) => changes.Add(status.Stage);
        host.Start();

        // UpdateSettingsViewModel.CheckNowAsync: the host's run, now.
        var status = await host.RunAsync();
        Assert.Equal((UpdateStage.NeedsAdministrator, "9.1.0"), (status.Stage, status.Offered.ToString()));
        Assert.Equal(setup, File.ReadAllBytes(status.InstallerPath!));
        Assert.Contains(UpdateStage.Downloading, changes);

        // InstallCommand: the installer needs an administrator, so nothing starts and the program stays open.
        var install = coordinator.Install();
        Assert.False(install.Started);
        Assert.Contains("administrator", install.Reason);
        Assert.False(new WindowsUpdateInstaller().Apply(Path.Combine(db.Folder, "missing.exe")).Started);

        host.Dispose(); // on exit: a later tick does not check again
        changes.Clear();
        Assert.Same(coordinator.Status, await host.RunAsync());
        Assert.Empty(changes);
    }
}
