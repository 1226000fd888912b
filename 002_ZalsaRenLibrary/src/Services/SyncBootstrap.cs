/*
 * Holds the outcome of a first-time data load, and decides for a failed change batch whether to
 * retry it and what plain-language reason to show staff. Both classifier methods key only on the
 * MySqlException error code. They share no state and can be called in any order. BootstrapResult
 * is a mutable holder with no logic of its own.
 */
namespace ZalsaRen.Library.Services;

using System;
using MySqlConnector;

/// <summary>Outcome of a first-time bootstrap run.</summary>
public sealed class BootstrapResult
{
    /// <summary>
    /// Defaults to false and the counts to zero, so a result reads as failed with nothing copied
    /// until a caller sets these properties; Error and OrphanBreakdown stay null unless assigned.
    /// </summary>
    public bool Succeeded { get; set; }
    public long RowsCopied { get; set; }
    public long WatermarkSeq { get; set; }
    public string? Error { get; set; }
    public int OrphanedRows { get; set; }
    public string? OrphanBreakdown { get; set; }
}

/// <summary>
/// Stateless and static, so both methods are safe to call from any thread without setup.
/// </summary>
public static class SyncFailureClassifier
{
    /// <summary>
    /// True when a failed change-batch is worth an automatic retry: a transient MySQL error
    /// (lock timeout / deadlock) or a non-MySQL error (lost connection etc). False for the
    /// structural MySQL errors that will never succeed on retry — the row must be dead-lettered.
    /// </summary>
    public static bool IsRetryable(Exception ex)
    {
        // The type test looks only at the exception itself and not its inner exceptions, so a
        // MySqlException wrapped in another exception counts as retryable; a null argument also
        // fails the test and returns true.
        if (ex is not MySqlException my) return true;
        // The decision rests on the error code alone: a deadlock (1213) yields true, a duplicate
        // key (1062) yields false, and any code not listed falls to the default and yields true.
        return my.ErrorCode switch
        {
            // Transient — timeout, deadlock, or a referenced parent that has not arrived yet
            // (parent/child push racing in one batch).
            MySqlErrorCode.LockWaitTimeout       /* 1205 */
            or MySqlErrorCode.LockDeadlock       /* 1213 */
            or MySqlErrorCode.NoReferencedRow    /* 1216: parent genuinely still in flight */
            or MySqlErrorCode.NoReferencedRow2   /* 1452: parent genuinely still in flight */
                => true,

            MySqlErrorCode.RowIsReferenced       /* 1217 */
            or MySqlErrorCode.RowIsReferenced2   /* 1451 */
                => true,

            // Structural — retrying the identical delta reproduces the exact failure.
            MySqlErrorCode.BadFieldError         /* 1054 */
            or MySqlErrorCode.DuplicateKeyEntry  /* 1062 */
            or MySqlErrorCode.NoSuchTable        /* 1146 */
            or MySqlErrorCode.TruncatedWrongValue    /* 1292 */
            or MySqlErrorCode.TruncatedWrongValueForField /* 1366 */
            or MySqlErrorCode.WarningDataOutOfRange    /* 1264 */
                => false,

            // Anything else from MySQL: retry.
            _ => true,
        };
    }

    /// <summary>Human-readable reason to store against a dead-lettered batch row, so the
    /// pending-changes panel can explain what happened instead of just saying "0 rows".</summary>
    public static string Describe(Exception ex)
    {
        // Uses the same type test as IsRetryable, so null or wrapped exceptions get the generic
        // message.
        if (ex is not MySqlException my) return "Server failed to apply this change.";
        // Every code that IsRetryable maps to false has its own text here; codes without specific
        // text, such as lock timeout and deadlock, get the generic message shared with non-MySQL
        // failures.
        return my.ErrorCode switch
        {
            MySqlErrorCode.BadFieldError => "Server rejected this change: it contains a field the server does not recognise. This usually means the app is sending a computed value as if it were a stored column.",
            MySqlErrorCode.NoReferencedRow or MySqlErrorCode.NoReferencedRow2 => "Server rejected this change: a record it depends on has not reached the server yet. If this keeps happening, that related record's table is probably not being synced at all.",
            MySqlErrorCode.RowIsReferenced or MySqlErrorCode.RowIsReferenced2 => "Server rejected this deletion: other records still refer to this one.",
            MySqlErrorCode.DuplicateKeyEntry => "Server rejected this change: another record already uses one of its unique values.",
            MySqlErrorCode.NoSuchTable => "Server rejected this change: the table it targets does not exist on the server.",
            MySqlErrorCode.TruncatedWrongValue or MySqlErrorCode.TruncatedWrongValueForField or MySqlErrorCode.WarningDataOutOfRange => "Server rejected this change: one of its values is not valid for the column it targets (most often a date or number in a format the server will not accept).",
            _ => "Server failed to apply this change.",
        };
    }
}
