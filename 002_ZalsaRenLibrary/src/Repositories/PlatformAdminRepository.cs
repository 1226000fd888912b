/*
 * Reads and writes platform administrator accounts and their audit log, issuing one statement per
 * call with no transaction. Lookups return null when no row matches, and the update methods report
 * whether the data layer saw any row changed. New admins get an Id above both a reserved base and
 * the current highest Id, computed by a separate query before the insert. Audit entries are only
 * inserted and read back newest first, optionally filtered to one school.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Platform;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories;

public class PlatformAdminRepository(IDataAccess dataAccess) : IPlatformAdminRepository
{
    private readonly IDataAccess _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));

    private const string ConnName = "Default";
    /// <summary>
    /// Ends after the FROM clause with a trailing space, so each query appends its own WHERE or
    /// ORDER BY.
    /// </summary>
    private const string SelectColumns = @"
        SELECT Id, UserName, PasswordHash, PasswordSalt, FullName, Email,
               IsActive, MustChangePassword, LastLoginAt, CreatedAt
        FROM platformadmins ";

    public async Task<PlatformAdmin?> GetByUserNameAsync(string userName)
    {
        // Blank or whitespace-only input returns null without a query; otherwise the name is
        // trimmed before matching, so " admin " finds "admin".
        if (string.IsNullOrWhiteSpace(userName)) return null;
        var rows = await _dataAccess.LoadDataAsync<PlatformAdmin, object>(
            SelectColumns + " WHERE UserName = @UserName LIMIT 1;",
            new { UserName = userName.Trim() }, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<PlatformAdmin?> GetByIdAsync(long id)
    {
        var rows = await _dataAccess.LoadDataAsync<PlatformAdmin, object>(
            SelectColumns + " WHERE Id = @Id LIMIT 1;",
            new { Id = id }, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<IReadOnlyList<PlatformAdmin>> GetAllAsync()
    {
        return await _dataAccess.LoadDataAsync<PlatformAdmin, object>(
            SelectColumns + " ORDER BY UserName;",
            new { }, ConnName);
    }

    public async Task<bool> AnyExistAsync()
    {
        var rows = await _dataAccess.LoadDataAsync<long, object>(
            "SELECT COUNT(*) FROM platformadmins;",
            new { }, ConnName);
        // True when platformadmins has at least one row; if no count row came back, FirstOrDefault
        // gives 0 and the result is false.
        return (rows.FirstOrDefault()) > 0;
    }

    public async Task<long> InsertAsync(PlatformAdmin admin)
    {
        ArgumentNullException.ThrowIfNull(admin);
        // Mint the primary key outside any transaction, in a dedicated admin id space
        // (values above 900,000,000), allocated explicitly via MAX(Id)+1.
        var allocated = await _dataAccess.LoadDataAsync<long, object>(
            "SELECT GREATEST(COALESCE(MAX(Id), 0), @Base) + 1 FROM platformadmins;",
            new { Base = 900000000L }, ConnName);
        // GREATEST keeps the result above the base. On an empty table it gives 900000001, and with
        // a highest Id of 900000005 it gives 900000006. Any Id already set on the object is
        // overwritten.
        admin.Id = allocated.FirstOrDefault();
        // CreatedAt is filled from the clock only when the caller left it at its default value.
        if (admin.CreatedAt == default) admin.CreatedAt = DateTime.UtcNow;
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO platformadmins
                (Id, UserName, PasswordHash, PasswordSalt, FullName, Email,
                 IsActive, MustChangePassword, LastLoginAt, CreatedAt)
            VALUES
                (@Id, @UserName, @PasswordHash, @PasswordSalt, @FullName, @Email,
                 @IsActive, @MustChangePassword, @LastLoginAt, @CreatedAt);",
            admin, ConnName);
        return admin.Id;
    }

    public async Task<bool> UpdatePasswordAsync(long id, string hash, string salt, bool mustChange)
    {
        var rows = await _dataAccess.SaveDataAsync(@"
            UPDATE platformadmins
               SET PasswordHash = @Hash, PasswordSalt = @Salt, MustChangePassword = @MustChange
             WHERE Id = @Id;",
            new { Id = id, Hash = hash, Salt = salt, MustChange = mustChange }, ConnName);
        // False when the data layer reports no affected rows, for example for an unknown Id.
        return rows > 0;
    }

    /// <summary>
    /// Sets LastLoginAt to the current UTC time. The task is returned without awaiting, so any
    /// exception surfaces where the caller awaits it.
    /// </summary>
    public Task RecordSignInAsync(long id) => _dataAccess.SaveDataAsync(
        "UPDATE platformadmins SET LastLoginAt = @At WHERE Id = @Id;",
        new { Id = id, At = DateTime.UtcNow }, ConnName);

    public async Task<bool> SetActiveAsync(long id, bool isActive)
    {
        var rows = await _dataAccess.SaveDataAsync(
            "UPDATE platformadmins SET IsActive = @IsActive WHERE Id = @Id;",
            new { Id = id, IsActive = isActive }, ConnName);
        // True when the data layer reports at least one row changed.
        return rows > 0;
    }

    public async Task<long> WriteAuditAsync(PlatformAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A default CreatedAt is replaced with the current UTC time; Id is not in the column list,
        // so the table assigns it.
        if (entry.CreatedAt == default) entry.CreatedAt = DateTime.UtcNow;
        // Returns whatever SaveDataAsync yields for this insert.
        return await _dataAccess.SaveDataAsync(@"
            INSERT INTO platformauditlog
                (PlatformUserId, ActionType, TargetSchoolId, Description, IpAddress, CreatedAt)
            VALUES
                (@PlatformUserId, @ActionType, @TargetSchoolId, @Description, @IpAddress, @CreatedAt);",
            entry, ConnName);
    }

    public async Task<IReadOnlyList<PlatformAuditEntry>> GetAuditAsync(long? targetSchoolId, int limit)
    {
        // A null targetSchoolId makes the first condition true, returning entries for every
        // school. Entries with the same CreatedAt are ordered by Id descending, and limit caps the
        // number of rows.
        return await _dataAccess.LoadDataAsync<PlatformAuditEntry, object>(@"
            SELECT Id, PlatformUserId, ActionType, TargetSchoolId, Description, IpAddress, CreatedAt
            FROM platformauditlog
            WHERE (@TargetSchoolId IS NULL OR TargetSchoolId = @TargetSchoolId)
            ORDER BY CreatedAt DESC, Id DESC
            LIMIT @Limit;",
            new { TargetSchoolId = targetSchoolId, Limit = limit }, ConnName);
    }
}
