/*
 * Loads, creates and updates academic years and manages the two flags that control them: the
 * single global IsCurrent row and each school's registration for a year. All reads share one
 * SELECT prefix that maps the AcademicYear column to Name. SetCurrentAsync relies on
 * GetReadinessAsync to refuse a switch while any active school lacks an active registration.
 * RegisterAllActiveSchoolsAsync fills those gaps for every school in one pass before a switch.
 * Inserts take their Id from the ID generator and always start as not current.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.Platform;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Reads and writes academic years (the <c>academicyears</c> table, exposed on the model as
/// <see cref="AcademicYear.Name"/>).
/// </summary>
/// <remarks>
/// <para>Two years belong here that are easy to mislabel as per-school data:</para>
/// <list type="bullet">
///   <item><description><b>Current</b> is one global pointer — <c>academicyears.IsCurrent</c>.
///         There is no per-school copy in this schema, so every school signs in to the same year.</description></item>
///   <item><description><b>Registered</b> is the per-school one: <c>schoolregistration.IsRegistered</c>.</description></item>
/// </list>
/// </remarks>
public class AcademicYearRepository : IAcademicYearRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private const string ConnName = "Default";

    /// <summary>
    /// The trailing space lets a WHERE or ORDER BY clause be appended directly, and the
    /// concatenations below stay compile-time constants.
    /// </summary>
    private const string SelectColumns = @"
        SELECT Id, AcademicYear AS Name, YearStart, YearEnd, IsRegistered, IsCurrent
        FROM academicyears ";

    public AcademicYearRepository(IDataAccess dataAccess, IIdGenerator idGenerator)
    {
        _dataAccess  = dataAccess  ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
    }

    public async Task<IReadOnlyList<AcademicYear>> GetAllAsync()
    {
        const string sql = SelectColumns + "ORDER BY YearStart;";
        return await _dataAccess.LoadDataAsync<AcademicYear, dynamic>(sql, new { }, ConnName);
    }

    public async Task<AcademicYear?> GetByIdAsync(long academicYearId)
    {
        const string sql = SelectColumns + "WHERE Id = @Id LIMIT 1;";
        return (await _dataAccess.LoadDataAsync<AcademicYear, dynamic>(sql, new { Id = academicYearId }, ConnName))
            .FirstOrDefault();
    }

    public async Task<AcademicYear?> GetCurrentAsync()
    {
        const string sql = SelectColumns + "WHERE IsCurrent = 1 LIMIT 1;";
        return (await _dataAccess.LoadDataAsync<AcademicYear, dynamic>(sql, new { }, ConnName))
            .FirstOrDefault();
    }

    /// <summary>
    /// Blank input returns null without a query; other input is trimmed before an exact match on
    /// the stored name.
    /// </summary>
    public async Task<AcademicYear?> GetByNameAsync(string academicYear)
    {
        if (string.IsNullOrWhiteSpace(academicYear)) return null;

        const string sql = SelectColumns + "WHERE AcademicYear = @Name LIMIT 1;";
        return (await _dataAccess.LoadDataAsync<AcademicYear, dynamic>(sql, new { Name = academicYear.Trim() }, ConnName))
            .FirstOrDefault();
    }

    /// <summary>
    /// COUNT(*) always yields one row, so FirstOrDefault reads the count; a missing Id gives 0 and
    /// so false.
    /// </summary>
    public async Task<bool> ExistsAsync(long academicYearId)
    {
        const string sql = "SELECT COUNT(*) FROM academicyears WHERE Id = @Id;";
        var n = (await _dataAccess.LoadDataAsync<long, dynamic>(sql, new { Id = academicYearId }, ConnName))
            .FirstOrDefault();
        return n > 0;
    }

    /// <summary>
    /// Writes the generated Id onto the passed object before saving, so the caller's instance
    /// carries it afterwards. IsCurrent is written as 0 whatever the model holds, which leaves
    /// SetCurrentAsync as the only way to make a year current.
    /// </summary>
    public async Task<long> InsertAsync(AcademicYear year)
    {
        ArgumentNullException.ThrowIfNull(year);

        year.Id = await _idGenerator.NextIdAsync("academicyears");

        const string sql = @"
            INSERT INTO academicyears (Id, AcademicYear, YearStart, YearEnd, IsRegistered, IsCurrent)
            VALUES (@Id, @Name, @YearStart, @YearEnd, @IsRegistered, 0);";

        await _dataAccess.SaveDataAsync(sql, year, ConnName);
        return year.Id;
    }

    /// <summary>
    /// Changes the name, dates and IsRegistered but never IsCurrent. Returns true when the
    /// statement reports at least one affected row.
    /// </summary>
    public async Task<bool> UpdateAsync(AcademicYear year)
    {
        ArgumentNullException.ThrowIfNull(year);

        const string sql = @"
            UPDATE academicyears
               SET AcademicYear = @Name, YearStart = @YearStart,
                   YearEnd = @YearEnd, IsRegistered = @IsRegistered
             WHERE Id = @Id;";

        return await _dataAccess.SaveDataAsync(sql, year, ConnName) > 0;
    }

    /// <summary>
    /// Lists every active school with a flag for whether it has a registered, active registration
    /// for the year. The conditions sit in the LEFT JOIN's ON clause so that schools without one
    /// still appear with Ready false, and ordering by Ready puts those schools first.
    /// </summary>
    public async Task<IReadOnlyList<YearReadinessRow>> GetReadinessAsync(long academicYearId)
    {
        const string sql = @"
            SELECT  s.Id AS SchoolId, s.SchoolName, s.SchoolCode,
                    (reg.Id IS NOT NULL) AS Ready
            FROM schools s
            LEFT JOIN schoolregistration reg
                   ON reg.SchoolId       = s.Id
                  AND reg.AcademicYearId = @AcademicYearId
                  AND reg.IsRegistered   = 1
                  AND reg.IsActive       = 1
            WHERE s.IsActive = 1
            ORDER BY Ready, s.SchoolName;";

        return await _dataAccess.LoadDataAsync<YearReadinessRow, dynamic>(sql, new { AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// Returns the rows inserted plus the rows updated. Inserting first is harmless because the new
    /// rows are already registered and active, so the update afterwards only changes rows that
    /// existed before.
    /// </summary>
    public async Task<int> RegisterAllActiveSchoolsAsync(long academicYearId)
    {
        // Set-based: each statement handles every active school at once.
        const long blockSize = 1000000000L, sliceSize = 10000000L;
        const int serverOrdinal = 99;
        // These values feed the Id formula in the insert: SchoolId × BlockSize + ServerOrdinal ×
        // SliceSize + AcademicYearId. For example, school 7 in year 3 gets 7 × 1,000,000,000 + 99
        // × 10,000,000 + 3 = 7,990,000,003.
        var parameters = new
        {
            AcademicYearId = academicYearId, BlockSize = blockSize,
            SliceSize = sliceSize, ServerOrdinal = serverOrdinal,
        };

        // Create any missing rows.
        const string insert = @"
            INSERT INTO schoolregistration
                (Id, SchoolId, AcademicYearId, IsRegistered, IsActive, LicenceCode)
            SELECT
                s.Id * @BlockSize + @ServerOrdinal * @SliceSize + @AcademicYearId,
                s.Id, @AcademicYearId, 1, 1, CONCAT('WEB-', s.Id, '-', @AcademicYearId)
            FROM schools s
            WHERE s.IsActive = 1
              AND NOT EXISTS (
                    SELECT 1 FROM schoolregistration r
                     WHERE r.SchoolId = s.Id AND r.AcademicYearId = @AcademicYearId);";
        // NOT EXISTS skips any school that already holds a row for the year, active or not, so
        // reruns never add duplicates and those rows are left to the update. LicenceCode is built
        // from the same inputs, for example 'WEB-7-3'.
        var created = await _dataAccess.SaveDataAsync(insert, parameters, ConnName);

        // Then flip any existing-but-unregistered or deactivated rows.
        const string update = @"
            UPDATE schoolregistration
               SET IsRegistered = 1, IsActive = 1
             WHERE AcademicYearId = @AcademicYearId
               AND (IsRegistered = 0 OR IsActive = 0)
               AND SchoolId IN (SELECT Id FROM schools WHERE IsActive = 1);";
        // Reactivates only rows of schools that are still active. Rows already registered and
        // active are not touched and not counted.
        var flipped = await _dataAccess.SaveDataAsync(update, parameters, ConnName);

        return created + flipped;
    }

    /// <summary>
    /// Unless force is set, refuses while GetReadinessAsync reports any active school as not ready.
    /// For example, 2 unregistered schools out of 10 throws "2 active school(s)…", and force skips
    /// the check entirely.
    /// </summary>
    public async Task<bool> SetCurrentAsync(long academicYearId, bool force = false)
    {
        if (!force)
        {
            var rows   = await GetReadinessAsync(academicYearId);
            var notReady = rows.Count(r => !r.Ready);
            if (notReady > 0)
                throw new InvalidOperationException(
                    $"{notReady} active school(s) have no registration for this year. Making it current " +
                    $"would lock them out of sign-in immediately. Register them first.");
        }

        // IsCurrent is global — clear the old current row and set the new one.
        // IsRegistered is set along with IsCurrent so the two cannot disagree.
        const string clear = "UPDATE academicyears SET IsCurrent = 0 WHERE IsCurrent = 1;";
        // The clear runs first so that at most one row stays current. If the Id matches no row,
        // the set statement returns false after the old current year has already been cleared.
        await _dataAccess.SaveDataAsync(clear, new { }, ConnName);

        const string set = "UPDATE academicyears SET IsCurrent = 1, IsRegistered = 1 WHERE Id = @Id;";
        return await _dataAccess.SaveDataAsync(set, new { Id = academicYearId }, ConnName) > 0;
    }
}
