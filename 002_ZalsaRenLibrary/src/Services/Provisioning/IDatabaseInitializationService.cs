/*
 * A single startup entry point that deploys files, bootstraps the database and then moves aside
 * zero-length leftovers, in that order.
 */
using System.Threading.Tasks;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// Database-creation bootstrap (GeneralForm-Class) — the only thing that writes to
/// the meta DB. Runs once at startup after <see cref="IDiagnosticLogger"/> and
/// before any other service:
///
///   1. Ensure every file is deployed, authored-always files overwritten every run (seed lists / i18n
///      JSON — which is why the app updates simply by replacing the exe);
///   2. <see cref="global::ZalsaRen.Library.Services.Data.IDatabaseBootstrap"/>:
///      enable WAL, run the embedded Schema /
///      <see cref="global::ZalsaRen.Library.Services.Data.ISchemaVersionParityService"/>,
///      then ensure the meta-root identity;
///   3. Stale-file copy-only cleanup: a file with the name of an age-obsolete one that no
///      <see cref="global::ZalsaRen.Library.Services.Data.DatabasePaths"/> resolver asks for any
///      more and that has no length is the remains of a crashed creation, moved aside with a
///      .corrupt.&lt;stamp&gt; suffix rather than deleted — move-aside and logs, never silent destructive repair.
///
/// The diagnostic section itself is deployed by <see cref="IDiagnosticLogger"/>
/// in its constructor; this service repeats the idempotent ensure so a
/// host that initializes in a different order still sees the file.
/// </summary>
public interface IDatabaseInitializationService
{
    /// <summary>
    /// Call once at startup, after the diagnostic logger is built and before any service that opens
    /// the database. The file step overwrites the always-authored files on every run, so each
    /// startup also refreshes them after the executable has been replaced.
    /// </summary>
    Task InitializeAsync();
}
