/*
 * Records role applications in roleapplications and moves them from Pending to Approved or
 * Rejected. SubmitAsync first looks for an earlier row for the same user, school and role, and
 * either resets that row or inserts a new one. SetStatusAsync first looks up the application's
 * school, because the change log needs it. Every write runs before its sync log call and passes
 * the same anonymous object as both the SQL parameters and the logged snapshot, so a failed write
 * is never logged. Reads join schools and roles, and the pending list also joins users, to fill in
 * display names.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>Dapper implementation of <see cref="IRoleApplicationRepository"/>.</summary>
public class RoleApplicationRepository : IRoleApplicationRepository
{
    /// <summary>
    /// Runs every query against the connection named by ConnName.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Supplies ids per table and school, so a new row's id is known before it is inserted and
    /// logged.
    /// </summary>
    private readonly IIdGenerator _idGenerator;
    /// <summary>
    /// Receives one entry after each successful write, tagged with table, operation, school and row
    /// id.
    /// </summary>
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public RoleApplicationRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// Returns the id of the application that is now pending, whether that row was reused or newly
    /// created.
    /// </summary>
    public async Task<long> SubmitAsync(RoleApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        // An earlier application for the same user, school and role is reset
        // to pending instead of inserting a duplicate row.
        long? existing = await FindExistingIdAsync(application.UserId, application.SchoolId, application.RoleId);
        // The pattern matches only when a row was found and binds its id.
        if (existing is long id)
        {
            var update = new
            {
                Id = id,
                Status = "Pending",
                application.Note,
                RequestedAt = DateTime.UtcNow
            };

            // Clearing ReviewedBy and ReviewedAt makes a previously approved or rejected
            // application look unreviewed again. UserId, SchoolId and RoleId are left alone
            // because they are what matched.
            await _dataAccess.SaveDataAsync(
                @"UPDATE roleapplications
                SET Status = @Status, Note = @Note, RequestedAt = @RequestedAt,
                    ReviewedBy = NULL, ReviewedAt = NULL
                WHERE Id = @Id;", update, ConnName);

            // The logged payload is the update object, so it carries Id, Status, Note and
            // RequestedAt.
            await _syncTracker.LogChangeAsync("roleapplications", "UPDATE",
                application.SchoolId, id, update);
            return id;
        }

        // The id comes from the generator rather than the database, so the INSERT states it
        // explicitly.
        long newId = await _idGenerator.NextIdAsync("roleapplications", application.SchoolId);

        var snapshot = new
        {
            Id = newId,
            application.SchoolId,
            application.UserId,
            application.RoleId,
            Status = "Pending",
            application.Note,
            RequestedAt = DateTime.UtcNow
        };
        await _dataAccess.SaveDataAsync(
            @"INSERT INTO roleapplications
                (Id, SchoolId, UserId, RoleId, Status, Note, RequestedAt, ReviewedBy, ReviewedAt)
            VALUES
                (@Id, @SchoolId, @UserId, @RoleId, @Status, @Note, @RequestedAt, NULL, NULL);",
            snapshot, ConnName);
        // The insert is logged with the full row snapshot, with SchoolId taken from the
        // application.
        await _syncTracker.LogChangeAsync("roleapplications", "INSERT",
            application.SchoolId, newId, snapshot);
        return newId;
    }

    /// <summary>
    /// Newest first. Because the joins are inner joins, an application whose school or role row is
    /// missing is left out.
    /// </summary>
    public async Task<IEnumerable<RoleApplication>> GetForUserAsync(long userId)
        => await _dataAccess.LoadDataAsync<RoleApplication, dynamic>(
            @"SELECT ra.Id, ra.SchoolId, ra.UserId, ra.RoleId, ra.Status, ra.Note,
                   ra.RequestedAt, ra.ReviewedBy, ra.ReviewedAt,
                   s.SchoolName, r.RoleName
            FROM roleapplications ra
            INNER JOIN schools s ON s.Id = ra.SchoolId
            INNER JOIN roles   r ON r.Id = ra.RoleId
            WHERE ra.UserId = @UserId
            ORDER BY ra.RequestedAt DESC;", new { UserId = userId }, ConnName);

    /// <summary>
    /// Oldest first. UserFullName is trimmed, so FirstName "Ann" with a null LastName gives "Ann"
    /// rather than "Ann ", and two nulls give an empty string.
    /// </summary>
    public async Task<IEnumerable<RoleApplication>> GetPendingForSchoolAsync(long schoolId)
    {
        const string sql = @"
            SELECT ra.Id, ra.SchoolId, ra.UserId, ra.RoleId, ra.Status, ra.Note,
                   ra.RequestedAt, ra.ReviewedBy, ra.ReviewedAt,
                   s.SchoolName, r.RoleName,
                   -- Pipes, not CONCAT(): the bundled SQLCipher is SQLite 3.39, and
                   -- CONCAT() only arrived in 3.44, so this query used to fail outright
                   -- with a no-such-function error on every desktop install.
                   -- MySqlDataAccess sets PIPES_AS_CONCAT so this runs on MySQL too.
                   TRIM(COALESCE(u.FirstName, '') || ' ' ||
                        COALESCE(u.LastName, '')) AS UserFullName
            FROM roleapplications ra
            INNER JOIN schools s ON s.Id = ra.SchoolId
            INNER JOIN roles   r ON r.Id = ra.RoleId
            INNER JOIN users   u ON u.Id = ra.UserId
            WHERE ra.SchoolId = @SchoolId AND ra.Status = @Status
            ORDER BY ra.RequestedAt;";
        return await _dataAccess.LoadDataAsync<RoleApplication, dynamic>(sql,
            new { SchoolId = schoolId, Status = "Pending" }, ConnName);
    }

    /// <summary>
    /// COUNT(*) is read as int, and FirstOrDefault gives 0 when nothing comes back. Only rows still
    /// at Pending count, so a reviewed application returns false.
    /// </summary>
    public async Task<bool> HasPendingAsync(long userId, long schoolId, long roleId)
        => (await _dataAccess.LoadDataAsync<int, dynamic>(
            @"SELECT COUNT(*) FROM roleapplications
            WHERE UserId = @UserId AND SchoolId = @SchoolId
              AND RoleId = @RoleId AND Status = @Status;",
            new { UserId = userId, SchoolId = schoolId, RoleId = roleId,
                  Status = "Pending" }, ConnName)).FirstOrDefault() > 0;

    /// <summary>
    /// Returns false when no application has this id, and true once the update and its log have
    /// run.
    /// </summary>
    public async Task<bool> SetStatusAsync(long applicationId, string status, long reviewedBy)
    {
        // The comparison is ordinal and case-sensitive, so "approved" or "Pending" throws before
        // any query runs.
        if (status != "Approved" && status != "Rejected")
            throw new ArgumentException($"'{status}' is not a decision.", nameof(status));

        // The caller gives only the application id, so this lookup supplies the school for the
        // sync entry. It also acts as the existence check.
        long? schoolId = await SchoolIdOfAsync(applicationId);
        if (schoolId is null)
            return false;

        var snapshot = new
        {
            Id = applicationId,
            Status = status,
            ReviewedBy = reviewedBy,
            ReviewedAt = DateTime.UtcNow
        };
        // Note and RequestedAt are left untouched. Only the decision and reviewer fields change.
        await _dataAccess.SaveDataAsync(
            @"UPDATE roleapplications
            SET Status = @Status, ReviewedBy = @ReviewedBy, ReviewedAt = @ReviewedAt
            WHERE Id = @Id;", snapshot, ConnName);
        await _syncTracker.LogChangeAsync("roleapplications", "UPDATE",
            schoolId.Value, applicationId, snapshot);
        return true;
    }

    /// <summary>
    /// Id of an existing application for this user+school+role, whatever
    /// its current state - or <c>null</c> when there is none.
    /// </summary>
    private async Task<long?> FindExistingIdAsync(long userId, long schoolId, long roleId)
    {
        // No Status filter, so approved and rejected rows are found too and can be resubmitted.
        var ids = await _dataAccess.LoadDataAsync<long, dynamic>(
            @"SELECT Id FROM roleapplications
            WHERE UserId = @UserId AND SchoolId = @SchoolId AND RoleId = @RoleId
            LIMIT 1;",
            new { UserId = userId, SchoolId = schoolId, RoleId = roleId }, ConnName);
        // A null return sends SubmitAsync down the insert path.
        return ids.Count > 0 ? ids[0] : null;
    }

    /// <summary>
    /// School of the given application, or <c>null</c> when it does not exist.
    /// </summary>
    private async Task<long?> SchoolIdOfAsync(long applicationId)
    {
        // A null return makes SetStatusAsync stop with false before writing.
        var ids = await _dataAccess.LoadDataAsync<long, dynamic>(
            "SELECT SchoolId FROM roleapplications WHERE Id = @Id LIMIT 1;",
            new { Id = applicationId }, ConnName);
        return ids.Count > 0 ? ids[0] : null;
    }
}
