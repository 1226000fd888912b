/*
 * Carries three separate counts of sync-log rows plus the latest error text as a snapshot for
 * reporting. Nothing here queries or updates them, so whoever fills the object decides how current
 * they are.
 */
namespace ZalsaRen.Library.Services;

/// <summary>
/// A plain answer to "is my data still syncing?", read straight off the
/// table that sync actually leaves an audit trail in.
/// </summary>
/// <remarks>
/// The numbers mean different things and they must not be added together:
/// <para>
/// <see cref="PendingPush"/> — rows not yet acknowledged. A healthy client
/// sits near zero outside a push. A large, steady number means pushes are
/// not happening at all; it shrinks one batch at a time so a large value is
/// not by itself alarming.
/// </para>
/// <para>
/// <see cref="FailedPush"/> — rows that hit a network or server error and
/// will be retried. These clear on their own when the connection returns.
/// </para>
/// <para>
/// <see cref="Quarantined"/> — rows the server refused. They will not clear
/// without a human or a code fix, and a non-zero value is the thing support
/// should ask about first.
/// </para>
/// </remarks>
public class SyncBacklog
{
    /// <summary>
    /// PendingPush takes no part in HasProblems. A backlog of unacknowledged rows, however large,
    /// never marks the report as a problem on its own; only failed or quarantined rows do.
    /// </summary>
    public int PendingPush { get; set; }
    public int FailedPush { get; set; }
    public int Quarantined { get; set; }

    /// <summary>
    /// Most recent sync error message. Present so the report is actionable
    /// on its own; never parsed by code.
    /// </summary>
    public string LastError { get; set; }

    /// <summary>True when any of these rows point at a problem, not normal churn.</summary>
    public bool HasProblems => FailedPush > 0 || Quarantined > 0;
}
