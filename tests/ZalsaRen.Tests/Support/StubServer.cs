/*
 * Test support: one of the stand-in servers under stubs/ (SyncApi, UpdateFeed) run as its own process
 * with `dotnet run` on a free loopback port (the test passes `--urls http(s)://127.0.0.1:0`); Url is the
 * address it reports. It is built into a folder of this test run's own and stopped on Dispose.
 * UpdateFeed is that feed with a release on it, and a client that trusts the feed's certificate.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalsaRen.Tests.Support;

public sealed class StubServer : IDisposable
{
    private const string Listening = "Now listening on: ";
    private static readonly string BuildFolder = Path.Combine(Path.GetTempPath(), "zalsaren-stubs-" + Environment.ProcessId);
    private readonly Process _process;

    public string Url { get; }

    static StubServer() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        try { Directory.Delete(BuildFolder, recursive: true); } catch (IOException) { }
    };

    public StubServer(string project, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "run", "--project", Path.Combine(RepositoryRoot(), "stubs", project), "--artifacts-path", BuildFolder, "--" }.Concat(args))
            start.ArgumentList.Add(arg);
        foreach (var (name, value) in LocalSchool.OriginalEnvironment ?? []) start.Environment[name] = value; // the SDK's own folders, not a test's
        _process = Process.Start(start)!;
        var output = new List<string>();
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (output) output.Add(e.Data); };
        _process.BeginErrorReadLine();
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.Contains(Listening)) lock (output) output.Add(line);
        if (line is null) lock (output) throw new InvalidOperationException($"{project} did not start:\n" + string.Join("\n", output));
        Url = line[(line.IndexOf(Listening) + Listening.Length)..].Trim();
        _ = Task.Run(() => { while (_process.StandardOutput.ReadLine() is not null) { } });
    }

    /// <summary>A new folder for a server's files, removed with the build folder when the test run ends.</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(BuildFolder, "files", Guid.NewGuid().ToString("N"))).FullName;

    private static string RepositoryRoot([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));

    public void Dispose()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(); // so nothing of it still writes to the build folder when that is removed
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// The UpdateFeed stand-in over HTTPS on a certificate of its own, serving Setup as ZalsaRenSetup-9.1.0.exe,
/// listed by manifest.json with its checksum and by bad.json with a wrong one. Trusting is a client that
/// trusts the feed's certificate, as a computer with it installed does.
/// </summary>
public sealed class UpdateFeed : IDisposable
{
    private readonly StubServer _server;

    public byte[] Setup { get; } = RandomNumberGenerator.GetBytes(4096);
    public HttpClient Trusting { get; }
    public string Url => _server.Url;

    public UpdateFeed()
    {
        var folder = StubServer.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "ZalsaRenSetup-9.1.0.exe"), Setup);
        foreach (var (name, sha) in new[] { ("manifest.json", Convert.ToHexString(SHA256.HashData(Setup))), ("bad.json", new string('0', 64)) })
            File.WriteAllText(Path.Combine(folder, name), $$"""{ "version": "9.1.0", "url": "ZalsaRenSetup-9.1.0.exe", "sha256": "{{sha.ToLowerInvariant()}}", "sizeBytes": 4096 }""");
        var certificate = Path.Combine(StubServer.NewFolder(), "feed.cer");
        _server = new StubServer("UpdateFeed", "--Feed:Folder", folder, "--Feed:CertificateFile", certificate, "--urls", "https://127.0.0.1:0");
        var trusted = X509CertificateLoader.LoadCertificateFromFile(certificate);
        Trusting = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, chain, errors) =>
            {
                if (cert is null || chain is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None) return false;
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust; // the feed's own certificate is the root
                chain.ChainPolicy.CustomTrustStore.Add(trusted);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert);
            },
        });
    }

    public void Dispose()
    {
        Trusting.Dispose();
        _server.Dispose();
    }
}
