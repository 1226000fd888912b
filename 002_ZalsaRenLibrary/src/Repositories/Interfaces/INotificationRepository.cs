using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Data access for in-app user notifications.
/// A row is addressed to a (user, school) pair. This interface carries no SQL.
/// </summary>
public interface INotificationRepository
{
    /// <summary>
    /// The badge number: unread rows for this user at this school.
    /// </summary>
    Task<int> GetUnreadCountAsync(long userId, long schoolId);

    /// <summary>
    /// The most recent notifications for the dropdown, newest first.
    /// </summary>
    Task<IEnumerable<Notification>> GetRecentAsync(long userId, long schoolId, int limit = 20);

    /// <summary>
    /// Marks one notification read and stamps read_at. True when the row
    /// actually flipped unread -> read.
    /// </summary>
    Task<bool> MarkReadAsync(long notificationId);

    /// <summary>
    /// Bulk read for one user within one school: the dropdown's
    /// mark-all-read button. Returns true when at least one row was marked.
    /// </summary>
    Task<bool> MarkAllReadAsync(long userId, long schoolId);

    /// <summary>
    /// Add one notification row from the model you build. Returns the new id.
    /// </summary>
    Task<long> InsertAsync(Notification notification);

    /// <summary>
    /// Broadcasts one notification to every active user of a school.
    /// Returns the number of notifications written.
    /// </summary>
    Task<int> InsertForSchoolAsync(long schoolId, string title, string message);
}
