/*
 * The sync cycle and the questions the settings pages ask about it: what is still waiting to go
 * out, what failed, and sending one change again.
 */
namespace ZalsaRen.Library.Services;

/// <summary>Which way a sync cycle moves changes.</summary>
public enum SyncDirection
{
    Push,
    Pull,
    Both
}

public interface ISynchronizationService
{
    Task<SyncResult> SyncSchoolDataAsync(int schoolId, SyncDirection direction = SyncDirection.Both);
    Task<SyncBacklog> GetBacklogAsync(int schoolId);
    Task<int> RetryStalledAsync(int schoolId);
    Task<bool> IsChangePendingAsync(int schoolId, string entityName, long entityId);
    Task<IReadOnlyList<SyncProblemRow>> GetProblemsAsync(int schoolId, int limit = 100);
    Task<SyncResendOutcome> ResendAsync(int schoolId, long logId);
}
