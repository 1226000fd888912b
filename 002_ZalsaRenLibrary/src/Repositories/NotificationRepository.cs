/*
 * Stores per-user notifications for a school: counting and listing them, marking them read, and
 * writing new ones either one at a time or as a broadcast to every active member of a school. Ids
 * come from the id generator under the "notifications" key. Timestamps are stamped in UTC here,
 * overwriting whatever the caller set. Reads and MarkAllReadAsync are scoped by both user and
 * school, while MarkReadAsync targets a single notification by id.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    public class NotificationRepository : INotificationRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        private const string ConnName = "Default";
        private const string Cols = "Id, UserId, SchoolId, Title, Message, IsRead, CreatedAt";

        public NotificationRepository(IDataAccess dataAccess, IIdGenerator idGenerator)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        }

        public async Task<int> GetUnreadCountAsync(long userId, long schoolId)
        {
            const string sql = "SELECT COUNT(*) FROM notifications WHERE UserId = @UserId AND SchoolId = @SchoolId AND IsRead = 0;";
            // COUNT(*) yields one row; FirstOrDefault falls back to 0 if none comes back.
            return (await _dataAccess.LoadDataAsync<int, object>(sql, new { UserId = userId, SchoolId = schoolId }, ConnName)).FirstOrDefault();
        }

        public async Task<IEnumerable<Notification>> GetRecentAsync(long userId, long schoolId, int limit = 20)
        {
            // Newest first by CreatedAt, capped at limit (20 by default).
            const string sql = "SELECT " + Cols + " FROM notifications WHERE UserId = @UserId AND SchoolId = @SchoolId ORDER BY CreatedAt DESC LIMIT @Limit;";
            return await _dataAccess.LoadDataAsync<Notification, object>(sql, new { UserId = userId, SchoolId = schoolId, Limit = limit }, ConnName);
        }

        public async Task<bool> MarkReadAsync(long notificationId)
        {
            const string sql = "UPDATE notifications SET IsRead = 1 WHERE Id = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = notificationId }, ConnName);
            // Returns true once the update runs, whether or not any row had that id.
            return true;
        }

        public async Task<bool> MarkAllReadAsync(long userId, long schoolId)
        {
            // The IsRead = 0 filter means only rows still unread are touched.
            const string sql = "UPDATE notifications SET IsRead = 1 WHERE UserId = @UserId AND SchoolId = @SchoolId AND IsRead = 0;";
            await _dataAccess.SaveDataAsync(sql, new { UserId = userId, SchoolId = schoolId }, ConnName);
            return true;
        }

        public async Task<long> InsertAsync(Notification notification)
        {
            // Mutates the passed notification: its Id and CreatedAt are replaced, so the caller
            // sees the stored values afterwards. IsRead is taken from the object as given.
            notification.Id = await _idGenerator.NextIdAsync("notifications", notification.SchoolId);
            notification.CreatedAt = DateTime.UtcNow;
            const string sql = @"
            INSERT INTO notifications (Id, UserId, SchoolId, Title, Message, IsRead, CreatedAt)
            VALUES (@Id, @UserId, @SchoolId, @Title, @Message, @IsRead, @CreatedAt);";
            await _dataAccess.SaveDataAsync(sql, notification, ConnName);
            return notification.Id;
        }

        public async Task<int> InsertForSchoolAsync(long schoolId, string title, string message)
        {
            // DISTINCT gives each user one notification even if several active userschools rows
            // link them to the school.
            const string recipientsSql = @"
            SELECT DISTINCT UserId FROM userschools
             WHERE SchoolId = @SchoolId AND IsActive = 1;";
            var recipients = (await _dataAccess.LoadDataAsync<long, object>(
                recipientsSql,
                new { SchoolId = schoolId },
                ConnName)).ToList();

            // With no active members, nothing is written and 0 is returned before a transaction is
            // opened.
            if (recipients.Count == 0)
            {
                return 0;
            }

            // One timestamp is shared by the whole broadcast, so every copy sorts together.
            var createdAt = DateTime.UtcNow;
            var written = 0;
            await using var scope = _dataAccess.BeginTransaction(ConnName);
            foreach (var userId in recipients)
            {
                var id = await _idGenerator.NextIdAsync("notifications", schoolId);
                // Each recipient gets its own row and id, always inserted unread.
                await _dataAccess.SaveDataAsync(@"
            INSERT INTO notifications (Id, UserId, SchoolId, Title, Message, IsRead, CreatedAt)
            VALUES (@Id, @UserId, @SchoolId, @Title, @Message, 0, @CreatedAt);",
                    new
                    {
                        Id = id,
                        UserId = userId,
                        SchoolId = schoolId,
                        Title = title,
                        Message = message,
                        CreatedAt = createdAt
                    },
                    ConnName);
                written++;
            }

            // Commit comes after the loop; if any insert throws, execution never reaches it. The
            // return value equals the recipient count, so three active users give 3.
            await scope.CommitAsync();
            return written;
        }
    }
}
