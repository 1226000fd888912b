/*
 * Reads and writes rows of the schools table through IDataAccess on the "Default" connection. When
 * only schools registered for the current academic year are wanted, it joins schoolregistration
 * and academicyears. Insert and full update first run SchoolCodeExistsAsync, so a code stays
 * unique among all rows, active or not, and the update also calls SchoolExistsAsync first. Insert
 * takes its Id from IIdGenerator before writing. Each insert or update builds one anonymous
 * snapshot that serves both as the SQL parameters and as the ISyncTracker payload, so the logged
 * change matches what was written. Deactivation sets IsActive to 0 instead of removing the row.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class SchoolRepository : ISchoolRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every IDataAccess call in this class.
    /// </summary>
    private const string ConnName = "Default";

    // Explicit column list shared by the SELECTs on the schools table.
    private const string Cols = @"
        Id, SchoolCode, SchoolName, Address, LogoUrl,
        RegistrationNumber, TaxCode, IsActive, Telephone, Email,
        Motto, Description, Level";

    public SchoolRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// Only active schools are counted; COUNT(*) returns one row, and FirstOrDefault would give 0
    /// for an empty result anyway.
    /// </summary>
    public async Task<int> GetTotalSchoolCountAsync() =>
        (await _dataAccess.LoadDataAsync<int, object>(
            "SELECT COUNT(*) FROM schools WHERE IsActive = 1;",
            new { }, ConnName, false)).FirstOrDefault();

    /// <summary>
    /// The student IsActive test sits inside the LEFT JOIN's ON clause, so a school with no active
    /// students is kept rather than dropped. COUNT(st.Id) skips the NULL student columns, so that
    /// school shows StudentCount 0. The largest schools come first.
    /// </summary>
    public async Task<IEnumerable<SchoolStudentCountDto>> GetSchoolStudentCountsAsync()
    {
        const string sql = @"
            SELECT s.SchoolCode, s.SchoolName, COUNT(st.Id) AS StudentCount
            FROM schools s
            LEFT JOIN students st ON st.SchoolId = s.Id AND st.IsActive = 1
            WHERE s.IsActive = 1
            GROUP BY s.Id, s.SchoolCode, s.SchoolName
            ORDER BY StudentCount DESC;";
        return await _dataAccess.LoadDataAsync<SchoolStudentCountDto, object>(sql, new { }, ConnName, false);
    }

    public async Task<IEnumerable<School>> GetAllSchoolsAsync()
    {
        string sql = $"SELECT {Cols} FROM schools WHERE IsActive = 1 ORDER BY SchoolName;";
        return await _dataAccess.LoadDataAsync<School, object>(sql, new { }, ConnName, false);
    }

    // Resolves an active school that is registered (a schoolregistration row)
    // for the current academic year.
    public async Task<School?> GetPublicSchoolByCodeAsync(string schoolCode)
    {
        // A blank code yields null here rather than throwing, unlike GetSchoolByCodeAsync.
        if (string.IsNullOrWhiteSpace(schoolCode))
            return null;

        const string sql = @"
            SELECT s.Id, s.SchoolCode, s.SchoolName, s.Address, s.LogoUrl,
                   s.RegistrationNumber, s.TaxCode, s.IsActive, s.Telephone, s.Email,
                   s.Motto, s.Description, s.Level
            FROM schools s
            INNER JOIN schoolregistration sr ON s.Id = sr.SchoolId
            INNER JOIN academicyears ay ON sr.AcademicYearId = ay.Id
            WHERE s.SchoolCode = @SchoolCode
              AND s.IsActive = 1 AND sr.IsRegistered = 1 AND sr.IsActive = 1 AND ay.IsCurrent = 1
            LIMIT 1;";
        // The code is trimmed, so " ABC " matches ABC; GetSchoolByCodeAsync passes its code
        // unchanged.
        var parameters = new { SchoolCode = schoolCode.Trim() };
        // LIMIT 1 together with FirstOrDefault gives at most one school even if several
        // registration rows match, and null when none do.
        return (await _dataAccess.LoadDataAsync<School, object>(sql, parameters, ConnName, false)).FirstOrDefault();
    }

    /// <summary>
    /// Lists active schools that have an active, registered row in an academic year marked current,
    /// ordered by name.
    /// </summary>
    public async Task<IEnumerable<School>> GetRegisteredSchoolsAsync()
    {
        const string sql = @"
            SELECT s.Id, s.SchoolCode, s.SchoolName, s.Address, s.LogoUrl,
                   s.RegistrationNumber, s.TaxCode, s.IsActive, s.Telephone, s.Email,
                   s.Motto, s.Description, s.Level
            FROM schools s
            INNER JOIN schoolregistration sr ON s.Id = sr.SchoolId
            INNER JOIN academicyears ay ON sr.AcademicYearId = ay.Id
            WHERE s.IsActive = 1 AND sr.IsRegistered = 1 AND sr.IsActive = 1 AND ay.IsCurrent = 1
            ORDER BY s.SchoolName;";
        return await _dataAccess.LoadDataAsync<School, object>(sql, new { }, ConnName, false);
    }

    public async Task<School?> GetSchoolByIdAsync(long schoolId)
    {
        // There is no IsActive filter, so a deactivated school is still returned by its Id.
        string sql = $"SELECT {Cols} FROM schools WHERE Id = @Id;";
        return (await _dataAccess.LoadDataAsync<School, object>(sql, new { Id = schoolId }, ConnName, false)).FirstOrDefault();
    }

    public async Task<School?> GetSchoolByCodeAsync(string schoolCode)
    {
        // A blank code throws here, whereas GetPublicSchoolByCodeAsync returns null for it.
        if (string.IsNullOrWhiteSpace(schoolCode))
            throw new ArgumentException("School code cannot be empty.", nameof(schoolCode));

        string sql = $"SELECT {Cols} FROM schools WHERE SchoolCode = @SchoolCode;";
        return (await _dataAccess.LoadDataAsync<School, object>(sql, new { SchoolCode = schoolCode }, ConnName, false)).FirstOrDefault();
    }

    public async Task<long> InsertSchoolAsync(School school)
    {
        if (school == null)
            throw new ArgumentNullException(nameof(school));

        if (string.IsNullOrWhiteSpace(school.SchoolCode))
            throw new ArgumentException("School code is required.", nameof(school));

        if (string.IsNullOrWhiteSpace(school.SchoolName))
            throw new ArgumentException("School name is required.", nameof(school));

        // Uniqueness is checked against every row, including deactivated schools, so a deactivated
        // school's code cannot be reused.
        if (await SchoolCodeExistsAsync(school.SchoolCode))
            throw new InvalidOperationException($"School with code '{school.SchoolCode}' already exists.");

        // The Id comes from IIdGenerator keyed by table name rather than from the database, so it
        // is known before the INSERT and can be both written and logged.
        long id = await _idGenerator.NextIdAsync("schools");

        // This one object is the INSERT parameter set and the sync payload, so the logged data is
        // exactly what was written.
        var snapshot = new
        {
            Id = id,
            school.SchoolCode,
            school.SchoolName,
            school.Address,
            school.Motto,
            school.Description,
            school.LogoUrl,
            school.RegistrationNumber,
            school.TaxCode,
            school.IsActive,
            school.Telephone,
            school.Email,
            school.Level
        };

        await _dataAccess.SaveDataAsync(@"
            INSERT INTO schools (Id, SchoolCode, SchoolName, Address, Motto, Description, LogoUrl,
                                 RegistrationNumber, TaxCode, IsActive, Telephone, Email, Level)
            VALUES (@Id, @SchoolCode, @SchoolName, @Address, @Motto, @Description, @LogoUrl,
                    @RegistrationNumber, @TaxCode, @IsActive, @Telephone, @Email, @Level);",
            snapshot, ConnName, false);

        // For a school the owning school id and the row id are the same value, so id is passed in
        // both positions.
        await _syncTracker.LogChangeAsync("schools", "INSERT", id, id, snapshot);
        return id;
    }

    public async Task<bool> UpdateSchoolAsync(School school)
    {
        if (school == null)
            throw new ArgumentNullException(nameof(school));

        // Ids must be positive; a new, unsaved School with Id 0 is rejected before any query runs.
        if (school.Id <= 0)
            throw new ArgumentException("Invalid school ID.", nameof(school));

        // SchoolExistsAsync counts deactivated rows too, so a soft-deleted school can still be
        // updated, including setting IsActive back to 1.
        if (!await SchoolExistsAsync(school.Id))
            throw new KeyNotFoundException("That school no longer exists.");

        // Excluding the school's own Id lets it keep its current code. For example, updating
        // school 7 with code ABC, held only by school 7, counts 0 rows and passes.
        if (await SchoolCodeExistsAsync(school.SchoolCode, excludeSchoolId: school.Id))
            throw new InvalidOperationException($"School with code '{school.SchoolCode}' already exists.");

        const string sql = @"
            UPDATE schools
            SET SchoolCode = @SchoolCode, SchoolName = @SchoolName, Address = @Address,
                Motto = @Motto, Description = @Description,
                LogoUrl = @LogoUrl, RegistrationNumber = @RegistrationNumber, TaxCode = @TaxCode,
                IsActive = @IsActive, Telephone = @Telephone, Email = @Email, Level = @Level
            WHERE Id = @Id;";

        var snapshot = new
        {
            school.Id,
            school.SchoolCode,
            school.SchoolName,
            school.Address,
            school.Motto,
            school.Description,
            school.LogoUrl,
            school.RegistrationNumber,
            school.TaxCode,
            school.IsActive,
            school.Telephone,
            school.Email,
            school.Level
        };

        await _dataAccess.SaveDataAsync(sql, snapshot, ConnName, false);

        // The change is logged only after the UPDATE has run, so if SaveDataAsync throws, nothing
        // is recorded.
        await _syncTracker.LogChangeAsync("schools", "UPDATE", school.Id, school.Id, snapshot);

        return true;
    }

    public async Task<bool> UpdateLogoAsync(long schoolId, string fileName)
    {
        if (schoolId <= 0)
            throw new ArgumentException("Invalid school ID.", nameof(schoolId));

        // This snapshot serves as both the parameters and the sync payload, so the logged UPDATE
        // carries only Id and LogoUrl.
        var snapshot = new { Id = schoolId, LogoUrl = fileName };

        await _dataAccess.SaveDataAsync("UPDATE schools SET LogoUrl = @LogoUrl WHERE Id = @Id;",
            snapshot, ConnName, false);

        await _syncTracker.LogChangeAsync("schools", "UPDATE", schoolId, schoolId, snapshot);

        return true;
    }

    // Soft-delete: the school is marked IsActive = 0.
    public async Task<bool> DeleteSchoolAsync(long schoolId)
    {
        if (schoolId <= 0)
            throw new ArgumentException("Invalid school ID.", nameof(schoolId));

        // The row stays in place, so its Id and code remain taken and GetSchoolByIdAsync still
        // finds it.
        const string sql = @"UPDATE schools SET IsActive = 0 WHERE Id = @Id;";

        var snapshot = new { Id = schoolId, IsActive = false };

        await _dataAccess.SaveDataAsync(sql, snapshot, ConnName, false);

        await _syncTracker.LogChangeAsync("schools", "UPDATE", schoolId, schoolId, snapshot);

        return true;
    }

    public async Task<bool> SchoolExistsAsync(long schoolId)
    {
        // Counts the row whatever its IsActive value.
        const string sql = "SELECT COUNT(1) FROM schools WHERE Id = @Id;";

        var count = (await _dataAccess.LoadDataAsync<int, object>(sql, new { Id = schoolId }, ConnName, false)).FirstOrDefault();
        return count > 0;
    }

    public async Task<bool> SchoolCodeExistsAsync(string schoolCode, long? excludeSchoolId = null)
    {
        // With excludeSchoolId set, the row with that Id is left out of the count. Without it,
        // ExcludeId is still bound, as null, but the chosen query does not use it.
        string sql = excludeSchoolId.HasValue
            ? "SELECT COUNT(1) FROM schools WHERE SchoolCode = @SchoolCode AND Id != @ExcludeId;"
            : "SELECT COUNT(1) FROM schools WHERE SchoolCode = @SchoolCode;";

        var count = (await _dataAccess.LoadDataAsync<int, object>(
            sql,
            new { SchoolCode = schoolCode, ExcludeId = excludeSchoolId },
            ConnName, false)).FirstOrDefault();

        return count > 0;
    }
}
