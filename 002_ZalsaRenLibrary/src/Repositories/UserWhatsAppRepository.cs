/*
 * Stores, reads and clears one messaging number per user and school in the userwhatsapp table, and
 * finds numbers for staff through the user each employee is linked to. SetAsync reads the current
 * row first and then deletes, updates or inserts it. Every write is followed by a change record
 * through the sync tracker under the same table name, and reads never record anything. New row ids
 * come from the id generator, scoped to the table and the school.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// One WhatsApp number per user, per school (<c>userwhatsapp</c>). The number
/// lives on the <i>user</i>, not the employee.
/// </summary>
public class UserWhatsAppRepository : IUserWhatsAppRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;

    private const string ConnName = "Default";
    /// <summary>
    /// Table name given to both the id generator and the sync tracker, so new ids and change
    /// records are keyed to the same table the SQL writes to.
    /// </summary>
    private const string Table = "userwhatsapp";

    public UserWhatsAppRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<string?> GetAsync(long schoolId, long userId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT Id, SchoolId, UserId, Number, UpdatedAt, UpdatedBy
              FROM userwhatsapp
             WHERE SchoolId = @SchoolId AND UserId = @UserId
             LIMIT 1;
            """;

        var rows = await _dataAccess.LoadDataAsync<Row, object>(
            sql, new { SchoolId = schoolId, UserId = userId }, ConnName);

        // Returns null when the user has no row for this school; a stored number comes back
        // already trimmed by SetAsync.
        return rows.FirstOrDefault()?.Number;
    }

    public async Task<IReadOnlyDictionary<long, string>> GetForEmployeesAsync(
        long schoolId, IReadOnlyCollection<long> employeeIds, CancellationToken ct = default)
    {
        // Null or empty input returns an empty dictionary without running the query.
        if (employeeIds == null || employeeIds.Count == 0)
            return new Dictionary<long, string>();

        // Resolved through the employee's link to its login: the number is
        // stored against the *user*, and an employee with no login has no number
        // to find.
        const string sql = """
            SELECT e.Id AS EmployeeId, w.Number
              FROM employees e
              JOIN userschools us ON us.Id = e.UserSchoolId
              JOIN userwhatsapp     w  ON w.UserId = us.UserId AND w.SchoolId = e.SchoolId
             WHERE e.SchoolId = @SchoolId AND e.Id IN @EmployeeIds;
            """;

        // Duplicate ids are removed before Dapper expands the IN list. An employee with no user
        // link or no stored number yields no row, so that employee is simply absent from the
        // result.
        var rows = await _dataAccess.LoadDataAsync<EmployeeNumber, object>(sql,
            new { SchoolId = schoolId, EmployeeIds = employeeIds.Distinct().ToArray() }, ConnName);

        // First wins.
        return rows.Where(r => !string.IsNullOrWhiteSpace(r.Number))
                   .GroupBy(r => r.EmployeeId)
                   .ToDictionary(g => g.Key, g => g.First().Number!);
    }

    public async Task SetAsync(long schoolId, long userId, string? number, long? updatedBy, CancellationToken ct = default)
    {
        // Trimming here sends both null and "   " down the clear path below, and keeps surrounding
        // spaces out of stored numbers.
        var trimmed = number?.Trim();

        const string existingSql = """
            SELECT Id, SchoolId, UserId, Number, UpdatedAt, UpdatedBy
              FROM userwhatsapp
             WHERE SchoolId = @SchoolId AND UserId = @UserId
             LIMIT 1;
            """;

        var existing = (await _dataAccess.LoadDataAsync<Row, object>(
            existingSql, new { SchoolId = schoolId, UserId = userId }, ConnName)).FirstOrDefault();

        // Empty clears.
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // Clearing a number that was never set writes nothing and logs no change.
            if (existing is null) return;

            const string del = "DELETE FROM userwhatsapp WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(del, new { Id = existing.Id, SchoolId = schoolId }, ConnName);
            // The deleted row's last state is logged as the payload, since no new row exists.
            await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, existing.Id, existing);
            return;
        }

        var row = new Row
        {
            SchoolId = schoolId,
            UserId = userId,
            Number = trimmed,
            UpdatedAt = DateTime.UtcNow,
            UpdatedBy = updatedBy
        };

        if (existing is not null)
        {
            // An update keeps the existing Id, so this change record refers to the same row as
            // earlier ones.
            row.Id = existing.Id;

            const string upd = """
                UPDATE userwhatsapp
                   SET Number = @Number, UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy
                 WHERE Id = @Id;
                """;
            await _dataAccess.SaveDataAsync(upd, row, ConnName);
            await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, existing.Id, row);
            return;
        }

        // Only reached when no row exists for this user and school; the id is taken just before
        // the insert.
        row.Id = await _idGenerator.NextIdAsync(Table, schoolId);

        const string ins = """
            INSERT INTO userwhatsapp (Id, SchoolId, UserId, Number, UpdatedAt, UpdatedBy)
            VALUES (@Id, @SchoolId, @UserId, @Number, @UpdatedAt, @UpdatedBy);
            """;
        await _dataAccess.SaveDataAsync(ins, row, ConnName);
        await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, row.Id, row);
    }

    /// <summary>
    /// Maps the userwhatsapp columns. SetAsync also uses it as the SQL parameter object and as the
    /// logged payload for updates and inserts.
    /// </summary>
    public sealed class Row
    {
        public long Id { get; set; }
        public long SchoolId { get; set; }
        public long UserId { get; set; }
        public string Number { get; set; } = string.Empty;
        public DateTime? UpdatedAt { get; set; }
        public long? UpdatedBy { get; set; }
    }

    private sealed class EmployeeNumber
    {
        public long EmployeeId { get; set; }
        public string? Number { get; set; }
    }
}
