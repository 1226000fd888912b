/*
 * Signals a failed optimistic-concurrency update and carries the entity kind and id that
 * conflicted, so a handler can point at the record.
 */
namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Thrown by a repository when an optimistic-concurrency check fails:
/// the UPDATE matched zero rows on an <c>id + updated_at</c> predicate
/// because the row was changed (or removed) somewhere else. The GUI
/// catches this and asks the operator to reload — saving blind is how
/// two clerks silently overwrite each other's edit.
/// </summary>
public sealed class ConcurrencyConflictException : Exception
{
    /// <summary>
    /// The message names only the entity kind; the id is kept on EntityId for the handler.
    /// </summary>
    public ConcurrencyConflictException(string entityName, long entityId)
        : base($"This {entityName} was changed somewhere else while you were editing it. " +
               $"Reload to see the current version before saving again.")
    {
        EntityName = entityName;
        EntityId   = entityId;
    }

    public string EntityName { get; }
    public long   EntityId   { get; }
}
