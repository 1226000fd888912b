/*
 * Holds the outcome of one sync cycle, built through Success or Failure, with counts of pushed,
 * pulled and conflicting records and a list of detail lines for display.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Result of a synchronisation cycle.
/// </summary>
public class SyncResult
{
    /// <summary>Whether synchronisation was successful.</summary>
    public bool IsSuccess { get; set; }

    /// <summary>Number of records pushed to the remote database.</summary>
    public int RecordsPushed { get; set; }

    /// <summary>Number of records pulled from the remote database.</summary>
    public int RecordsPulled { get; set; }

    /// <summary>Number of records with conflicts.</summary>
    public int Conflicts { get; set; }

    /// <summary>Additional status or error message.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Timestamp when sync was attempted.</summary>
    public DateTime SyncTimestamp { get; set; } = DateTime.UtcNow;

    /// <summary>List of specific change details for UI feedback.</summary>
    public List<string> Details { get; set; } = new();

    /// <summary>
    /// Conflicts defaults to 0, and in both factories SyncTimestamp is set at construction from the
    /// UTC clock.
    /// </summary>
    public static SyncResult Success(int pushed, int pulled, int conflicts = 0) => new()
    {
        IsSuccess = true,
        RecordsPushed = pushed,
        RecordsPulled = pulled,
        Conflicts = conflicts
    };

    /// <summary>
    /// Failure leaves every count at 0 and Details empty.
    /// </summary>
    public static SyncResult Failure(string message) => new()
    {
        IsSuccess = false,
        ErrorMessage = message
    };
}
