/*
 * Test support: one of the stand-in servers under stubs/ (SyncApi, UpdateFeed) run as its own process
 * with `dotnet run` on a free loopback port (the test passes `--urls http(s)://127.0.0.1:0`); Url is the
 * address it reports. It is built into a folder of this test run's own and stopped on Dispose.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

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
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
