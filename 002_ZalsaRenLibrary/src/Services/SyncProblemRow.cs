/*
 * Holds one upload's state for display to staff, with the raw error left for SyncProblemExplainer
 * to phrase. IsGivenUpOn is true only when Status equals "Failed", ignoring case; any other
 * status, including an empty one, counts as still in play.
 */
namespace ZalsaRen.Library.Services;

/// <summary>One upload that the server has not accepted, as shown to staff.</summary>
public sealed class SyncProblemRow
{
    public long LogId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public long EntityId { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int RetryCount { get; set; }
    public DateTime? NextAttemptAt { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Only "Failed" has a meaning in this class; any other text leaves IsGivenUpOn false.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>True once the upload is marked as failed and no longer retried.</summary>
    public bool IsGivenUpOn => Status.Equals("Failed", StringComparison.OrdinalIgnoreCase);
}
