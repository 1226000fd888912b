/*
 * Gives platform operators an administrative view of schools: profile, registration for the
 * current academic year, sync approval, device and member counts, students and sync position.
 * SelectSql is shared by the list read and the single-school read. Each of these looks up the
 * current academic year first, passes its id as @CurrentYearId, and then appends its own ORDER BY
 * or WHERE. Devices for one school are read separately, along with each device's holder and last
 * pull.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Repositories.Platform;

public class PlatformSchoolRepository : IPlatformSchoolRepository
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    /// <summary>
    /// Must end after its joins with no WHERE or ORDER BY, because GetAllAsync and GetAsync append
    /// those clauses directly. HighestOrdinal is the largest WriterOrdinal in userschools and stays
    /// null for a school with no members.
    /// </summary>
    private const string SelectSql = """
        SELECT  s.Id, s.SchoolCode, s.SchoolName, s.Level, s.Address, s.Telephone, s.Email, s.Motto,
                s.LogoUrl, s.IsActive,
                (reg.Id IS NOT NULL)        AS RegisteredForCurrentYear,
                reg.LicenceCode             AS LicenceCode,
                app.ApprovedAt              AS SyncApprovedAt,
                COALESCE(dev.ActiveDevices, 0)  AS ActiveDevices,
                COALESCE(dev.RevokedDevices, 0) AS RevokedDevices,
                COALESCE(usr.Members, 0)        AS Members,
                usr.HighestOrdinal          AS HighestOrdinal,
                COALESCE(stu.StudentCount, 0)   AS StudentCount,
                COALESCE(seq.NextSeq, 0)        AS ServerSeq,
                pull.LastPullAt             AS LastPullAt
        FROM schools s

        -- The registration that SchoolContext demands on every sign-in: for the
        -- CURRENT year, registered and active. Anything else reads as absent,
        -- because anything else fails that check.
        LEFT JOIN schoolregistration reg
               ON reg.SchoolId       = s.Id
              AND reg.AcademicYearId = @CurrentYearId
              AND reg.IsRegistered   = 1
              AND reg.IsActive       = 1

        LEFT JOIN schoolsyncapproval app ON app.SchoolId = s.Id

        LEFT JOIN (SELECT SchoolId,
                          COUNT(DISTINCT CASE WHEN RevokedAt IS NULL     THEN DeviceId END) AS ActiveDevices,
                          COUNT(DISTINCT CASE WHEN RevokedAt IS NOT NULL THEN DeviceId END) AS RevokedDevices
                   FROM deviceregistry GROUP BY SchoolId) dev ON dev.SchoolId = s.Id

        LEFT JOIN (SELECT SchoolId, COUNT(*) AS Members, MAX(WriterOrdinal) AS HighestOrdinal
                   FROM userschools GROUP BY SchoolId) usr ON usr.SchoolId = s.Id

        LEFT JOIN (SELECT SchoolId, COUNT(*) AS StudentCount
                   FROM students GROUP BY SchoolId) stu ON stu.SchoolId = s.Id

        LEFT JOIN syncsequence seq ON seq.SchoolId = s.Id

        LEFT JOIN (SELECT SchoolId, MAX(LastPullAt) AS LastPullAt
                   FROM syncstate GROUP BY SchoolId) pull ON pull.SchoolId = s.Id
        """;

    public PlatformSchoolRepository(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    public async Task<IReadOnlyList<SchoolAdminRow>> GetAllAsync()
    {
        var currentYear = await GetCurrentAcademicYearAsync();

        // When no year is flagged current, CurrentYearId is null, the registration join's equality
        // never matches, and every school reads as not registered.
        return await _dataAccess.LoadDataAsync<SchoolAdminRow, object>(
            SelectSql + " ORDER BY s.SchoolName;", new { CurrentYearId = currentYear?.Id }, ConnName);
    }

    public async Task<SchoolAdminRow?> GetAsync(long schoolId)
    {
        var currentYear = await GetCurrentAcademicYearAsync();

        // Returns null when the id matches no school.
        return (await _dataAccess.LoadDataAsync<SchoolAdminRow, object>(
            SelectSql + " WHERE s.Id = @SchoolId LIMIT 1;",
            new { CurrentYearId = currentYear?.Id, SchoolId = schoolId }, ConnName)).FirstOrDefault();
    }

    public async Task<(long Id, string Name)?> GetCurrentAcademicYearAsync()
    {
        // If several years carry IsCurrent = 1, LIMIT 1 with no ORDER BY returns whichever row the
        // database reads first.
        const string sql = """
            SELECT Id, AcademicYear AS Name
              FROM academicyears
             WHERE IsCurrent = 1
             LIMIT 1;
            """;

        var row = (await _dataAccess.LoadDataAsync<CurrentYear, object>(sql, new { }, ConnName)).FirstOrDefault();
        // Null when no year is flagged current; callers pass the Id on as a nullable parameter.
        return row is null ? null : (row.Id, row.Name);
    }

    public async Task<IReadOnlyList<SchoolDeviceRow>> GetDevicesAsync(long schoolId)
    {
        // A device's holder is the school member whose WriterOrdinal equals the device's Ordinal;
        // with no such member, the holder columns are null. CONCAT_WS skips null name parts, and
        // NULLIF turns an all-blank result into null, so a user with neither name gives a null
        // HolderName. COLLATE makes the DeviceId comparison with syncstate use a single collation.
        const string sql = """
            SELECT  dr.DeviceId, dr.Ordinal, dr.EnrolledAt, dr.RevokedAt, dr.RevokedBy,
                    u.UserName                                  AS HolderUser,
                    NULLIF(TRIM(CONCAT_WS(' ', u.FirstName, u.LastName)), '') AS HolderName,
                    ss.LastPullAt, ss.LastPullSeq
            FROM deviceregistry dr
            LEFT JOIN userschools us ON us.SchoolId = dr.SchoolId AND us.WriterOrdinal = dr.Ordinal
            LEFT JOIN users       u  ON u.Id        = us.UserId
            LEFT JOIN syncstate   ss ON ss.DeviceId = dr.DeviceId COLLATE utf8mb4_0900_ai_ci
                                    AND ss.SchoolId = dr.SchoolId
            WHERE dr.SchoolId = @SchoolId
            ORDER BY dr.Ordinal;
            """;

        // Rows come back in ordinal order, revoked devices included.
        return await _dataAccess.LoadDataAsync<SchoolDeviceRow, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    private sealed class CurrentYear
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
