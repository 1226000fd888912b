/*
 * Reads user design patches through a cache, with a preempt slot on top of the repository.
 * PrimeAsync warms the cache off the UI thread, and Find and FingerprintOf then read it. Both must
 * see the same state, so that a cache key always matches the patch it names. Invalidate forces a
 * reload after a save. Preempt overrides one design with an unsaved draft until ClearPreempt drops
 * it.
 */
using ZalsaRen.Windows.Reporting.Core.Definitions;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The durable side of report-design customisation — Settings' user designs,
/// whose patches live on the user's school as vs_admin documents. Find,
/// FingerprintOf and Preempt are main-thread and synchronous; the same
/// reading must be visible to the cache key and to the runner that resolves,
/// or a mid-print save hands fresh patch objects to a cached build.
/// </summary>
public interface IReportDesignPatchProvider
{
    /// <summary>Loads the user's saved designs and patches — MainWindow_Loaded
    /// starts this, off the UI thread, so the first print finds them warm.</summary>
    Task PrimeAsync();

    /// <summary>
    /// A null result means no patch applies to that report type and design code.
    /// </summary>
    TemplatePatch? Find(string reportType, string designCode);

    /// <summary>The fingerprint of what Find returns for one design, so the
    /// picker's first preview and the resolve at print time share one cache
    /// entry.</summary>
    string FingerprintOf(string reportType, string designCode);

    /// <summary>Drops the cache, so the next reading reloads from the
    /// repository — the Design dialog calls this after every save.</summary>
    void Invalidate();

    /// <summary>
    /// Hands the runner a patch for one design ahead of the repository —
    /// the Design dialog's own style, which must preview the unsaved draft,
    /// never the disk it changes. Main thread.
    /// </summary>
    void Preempt(string reportType, string designCode, TemplatePatch? patch);

    /// <summary>
    /// Removes what Preempt set, so the next reading comes from the cache or the repository again.
    /// </summary>
    void ClearPreempt();
}
