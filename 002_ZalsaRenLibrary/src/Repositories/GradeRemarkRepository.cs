/*
 * Keeps the bands that map an average range to English and French remarks and a code, either
 * school-wide (ClassId null) or for one class. Reads come in three shapes: every active band of
 * the school, a class's bands together with the school-wide ones, and one exact scale that
 * includes inactive rows. ReplaceScaleAsync is the bulk editor. It normalises the submitted bands,
 * compares them with the stored scale from GetScaleAsync, and then calls DeleteAsync, UpdateAsync
 * and InsertAsync, so each row change is logged with ISyncTracker on its own.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// CRUD + scale replacement for the <c>graderemarks</c> table via Dapper.
/// A row with a ClassId overrides the school-wide rows (ClassId NULL).
/// </summary>
public class GradeRemarkRepository : IGradeRemarkRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public GradeRemarkRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<GradeRemark>> GetAllBySchoolAsync(long schoolId)
    {
        // School-wide bands and every class's active bands are mixed in one list ordered by lower
        // bound.
        const string sql = @"SELECT Id, SchoolId, ClassId, MinAverage, MaxAverage, RemarkEn, RemarkFr, Code, IsActive
                    FROM graderemarks
                    WHERE SchoolId = @SchoolId AND IsActive = 1
                    ORDER BY MinAverage;";
        return await _dataAccess.LoadDataAsync<GradeRemark, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<List<GradeRemark>> GetByClassAsync(long schoolId, long classId)
    {
        // (ClassId IS NOT NULL) is 1 for class rows and 0 for school-wide ones, so DESC lists the
        // class's own bands first, each group ordered by MinAverage. Example: a class band
        // 10–11.99 and a school-wide band 10–11.99 both come back, the class band first.
        const string sql = @"SELECT Id, SchoolId, ClassId, MinAverage, MaxAverage, RemarkEn, RemarkFr, Code, IsActive
                    FROM graderemarks
                    WHERE SchoolId = @SchoolId AND IsActive = 1
                      AND (ClassId = @ClassId OR ClassId IS NULL)
                    ORDER BY (ClassId IS NOT NULL) DESC, MinAverage;";
        return await _dataAccess.LoadDataAsync<GradeRemark, object>(sql, new { SchoolId = schoolId, ClassId = classId }, ConnName);
    }

    public async Task<List<GradeRemark>> GetScaleAsync(long schoolId, long? classId)
    {
        // Neither query filters on IsActive, so ReplaceScaleAsync also sees inactive rows and
        // deletes any that are not resubmitted.
        const string schoolWideSql = @"SELECT Id, SchoolId, ClassId, MinAverage, MaxAverage, RemarkEn, RemarkFr, Code, IsActive
                FROM graderemarks
                WHERE SchoolId = @SchoolId AND ClassId IS NULL
                ORDER BY MinAverage;";
        const string classSpecificSql = @"SELECT Id, SchoolId, ClassId, MinAverage, MaxAverage, RemarkEn, RemarkFr, Code, IsActive
                FROM graderemarks
                WHERE SchoolId = @SchoolId AND ClassId = @ClassId
                ORDER BY MinAverage;";

        // A separate query handles a null classId because ClassId = NULL matches no row in SQL.
        var sql = classId is null ? schoolWideSql : classSpecificSql;
        return await _dataAccess.LoadDataAsync<GradeRemark, object>(sql,
            new { SchoolId = schoolId, ClassId = classId }, ConnName);
    }

    public async Task ReplaceScaleAsync(long schoolId, long? classId, IReadOnlyList<GradeRemark> bands)
    {
        if (bands is null) throw new ArgumentNullException(nameof(bands));

        // Normalise up front before comparing against the stored scale.
        var kept = bands.ToList();
        // The loop changes the caller's band objects, not copies. Each band is forced onto this
        // school and scale and made active, and its texts are trimmed, with null becoming empty.
        foreach (var b in kept)
        {
            b.SchoolId = schoolId;
            b.ClassId = classId;
            b.IsActive = true;
            b.Code = (b.Code ?? string.Empty).Trim();
            b.RemarkEn = (b.RemarkEn ?? string.Empty).Trim();
            b.RemarkFr = (b.RemarkFr ?? string.Empty).Trim();
        }
        // This runs after normalisation and before any database call, on the same objects that are
        // written below.
        GradeRemarkScale.CloseRanges(kept);

        var existing = await GetScaleAsync(schoolId, classId);

        // 1) Delete any existing row whose Id is NOT in the kept set.
        var keptIds = kept.Where(b => b.Id > 0).Select(b => b.Id).ToHashSet();
        // Ids of zero or below count as new and keep no stored row. Example: stored Ids 4, 5 and 6
        // with submitted Ids 5, 0 and 9 delete rows 4 and 6.
        foreach (var row in existing.Where(r => !keptIds.Contains(r.Id)))
            await DeleteAsync(schoolId, row.Id);

        // 2) Update kept rows whose Id exists; insert all others.
        var existingIds = existing.Select(r => r.Id).ToHashSet();
        foreach (var band in kept.OrderBy(b => b.MinAverage))
        {
            // Continuing the example, band 5 is updated, while 0 and 9 are inserted, and 9 gets a
            // fresh Id because it is not in this scale. Writes run in ascending MinAverage after
            // all deletes. Each call is separate, so an exception part way leaves the earlier
            // changes in place. An empty list deletes the whole scale.
            if (band.Id > 0 && existingIds.Contains(band.Id))
                await UpdateAsync(schoolId, band);
            else
                await InsertAsync(schoolId, band);
        }
    }

    public async Task<long> InsertAsync(long schoolId, GradeRemark remark)
    {
        if (remark == null) throw new ArgumentNullException(nameof(remark));

        remark.SchoolId = schoolId;
        // Any Id already on the remark is overwritten, which is how a band with an unknown Id ends
        // up with a new one.
        remark.Id = await _idGenerator.NextIdAsync("graderemarks", schoolId);

        const string sql = @"INSERT INTO graderemarks (Id, SchoolId, ClassId, MinAverage, MaxAverage, RemarkEn, RemarkFr, Code, IsActive)
                    VALUES (@Id, @SchoolId, @ClassId, @MinAverage, @MaxAverage, @RemarkEn, @RemarkFr, @Code, @IsActive);";
        await _dataAccess.SaveDataAsync(sql, remark, ConnName);
        try { await _syncTracker.LogChangeAsync("graderemarks", "INSERT", schoolId, remark.Id, remark); } catch { }
        return remark.Id;
    }

    public async Task<bool> UpdateAsync(long schoolId, GradeRemark remark)
    {
        if (remark == null) throw new ArgumentNullException(nameof(remark));

        remark.SchoolId = schoolId;
        // ClassId is in the SET list, so an update can move a band between a class scale and the
        // school-wide scale. The WHERE binds the schoolId argument through remark.SchoolId.
        const string sql = @"UPDATE graderemarks
                    SET ClassId    = @ClassId,
                        MinAverage = @MinAverage,
                        MaxAverage = @MaxAverage,
                        RemarkEn   = @RemarkEn,
                        RemarkFr   = @RemarkFr,
                        Code       = @Code,
                        IsActive   = @IsActive
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, remark, ConnName);
        try { await _syncTracker.LogChangeAsync("graderemarks", "UPDATE", schoolId, remark.Id, remark); } catch { }
        // True comes back once the statement runs without throwing, whether or not a row matched.
        return true;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        // Always filter by SchoolId so an admin can't delete another school's row.
        const string sql = "DELETE FROM graderemarks WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("graderemarks", "DELETE", schoolId, id, null); } catch { }
        return true;
    }
}
