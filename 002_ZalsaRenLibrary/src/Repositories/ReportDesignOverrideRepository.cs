/*
 * Keeps one design patch per school, report type and design code. The patches are layered over the
 * shared designs. UpsertAsync and DeleteAsync first look the row up with GetAsync and then act on
 * its Id. Each write is followed by a change log through ISyncTracker. The patch text is stored as
 * given and is never parsed here.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// Per-school patches against the built-in designs. Upsert touches UpdatedAt every
/// time — a stale patch silently overriding a fixed base design is worse than none.
public class ReportDesignOverrideRepository : IReportDesignOverrideRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    private const string Table = "reportdesignoverrides";
    private const string Columns = "Id, SchoolId, ReportTypeId, DesignCode, Patch, UpdatedAt, UpdatedBy";

    public ReportDesignOverrideRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<ReportDesignOverride?> GetAsync(long schoolId, long reportTypeId, string designCode)
    {
        // The three key values together pick the row; if several rows matched, the first one
        // returned is used.
        const string sql = $@"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND ReportTypeId = @ReportTypeId AND DesignCode = @DesignCode;";
        var rows = await _dataAccess.LoadDataAsync<ReportDesignOverride, object>(
            sql, new { SchoolId = schoolId, ReportTypeId = reportTypeId, DesignCode = designCode }, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<IReadOnlyList<ReportDesignOverride>> GetAllAsync(long schoolId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId;";
        return await _dataAccess.LoadDataAsync<ReportDesignOverride, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// Read, then write. With no row for the key, a new one is inserted with a generated Id.
    /// Otherwise only Patch, UpdatedAt and UpdatedBy change, while Id, ReportTypeId and DesignCode
    /// stay as stored.
    /// </summary>
    public async Task UpsertAsync(long schoolId, long reportTypeId, string designCode, string patch, long? updatedBy)
    {
        var existing = await GetAsync(schoolId, reportTypeId, designCode);
        if (existing == null)
        {
            // UpdatedAt is set from DateTime.UtcNow on both paths, so the stored time is always
            // UTC.
            var row = new ReportDesignOverride { Id = await _idGenerator.NextIdAsync(Table, schoolId), SchoolId = schoolId, ReportTypeId = reportTypeId,
                DesignCode = designCode, Patch = patch, UpdatedAt = DateTime.UtcNow, UpdatedBy = updatedBy };
            const string ins = @"INSERT INTO reportdesignoverrides (Id, SchoolId, ReportTypeId, DesignCode, Patch, UpdatedAt, UpdatedBy) VALUES (@Id, @SchoolId, @ReportTypeId, @DesignCode, @Patch, @UpdatedAt, @UpdatedBy);";
            await _dataAccess.SaveDataAsync(ins, row, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, row.Id, row); } catch { }
            return;
        }

        existing.Patch = patch;
        existing.UpdatedAt = DateTime.UtcNow;
        existing.UpdatedBy = updatedBy;
        // The update matches on the Id and SchoolId of the row just read, so it changes exactly
        // that patch.
        const string upd = @"UPDATE reportdesignoverrides SET Patch = @Patch, UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(upd, existing, ConnName);
        // Logging comes after the write and its exceptions are discarded, so a logging failure
        // never fails or undoes the save.
        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, existing.Id, existing); } catch { }
    }

    public async Task<bool> DeleteAsync(long schoolId, long reportTypeId, string designCode)
    {
        // Returns false, with no write and no log, when no patch exists for the key. Returns true
        // after deleting it.
        var existing = await GetAsync(schoolId, reportTypeId, designCode);
        if (existing == null) return false;
        const string sql = "DELETE FROM reportdesignoverrides WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = existing.Id, SchoolId = schoolId }, ConnName);
        // The delete log carries only the Id.
        try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, existing.Id, new { Id = existing.Id }); } catch { }
        return true;
    }
}
