/*
 * Holds each school's chosen settings per report type: design, signatory, stamp flag and
 * letterhead code. Every setter reads the row with GetAsync and inserts a full row through
 * InsertAsync when none exists. Otherwise it updates only the columns it owns, so settings saved
 * by one setter survive calls to the others. Each write is followed by a change log through
 * ISyncTracker.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// One row per school and report type. DesignId / SignatoryId / ShowStamp /
/// LetterheadCode are all plain columns — each setter updates only its own
/// columns, and inserts the row first if the school has none yet.
public class ReportPreferenceRepository : IReportPreferenceRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    private const string Table = "reportpreferences";
    private const string Columns = "Id, SchoolId, ReportTypeId, DesignId, SignatoryId, ShowStamp, LetterheadCode";

    public ReportPreferenceRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<ReportPreference?> GetAsync(long schoolId, long reportTypeId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND ReportTypeId = @ReportTypeId;";
        var rows = await _dataAccess.LoadDataAsync<ReportPreference, object>(sql, new { SchoolId = schoolId, ReportTypeId = reportTypeId }, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<IReadOnlyList<ReportPreference>> GetAllAsync(long schoolId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId;";
        return await _dataAccess.LoadDataAsync<ReportPreference, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// On first save the row gets no signatory, no stamp and no letterhead. Later saves change
    /// DesignId alone.
    /// </summary>
    public async Task UpsertAsync(long schoolId, long reportTypeId, long designId)
    {
        var existing = await GetAsync(schoolId, reportTypeId);
        if (existing == null)
        {
            await InsertAsync(schoolId, reportTypeId, designId, null, false, null);
            return;
        }

        existing.DesignId = designId;
        await UpdateAsync(schoolId, existing);
    }

    /// <summary>
    /// currentDesignId is used only when the row must be created, since a new row needs a DesignId.
    /// An existing row keeps its stored DesignId.
    /// </summary>
    public async Task SetSigningAsync(long schoolId, long reportTypeId, long currentDesignId, long? signatoryId, bool showStamp)
    {
        var existing = await GetAsync(schoolId, reportTypeId);
        if (existing == null)
        {
            await InsertAsync(schoolId, reportTypeId, currentDesignId, signatoryId, showStamp, null);
            return;
        }

        existing.SignatoryId = signatoryId;
        existing.ShowStamp = showStamp;
        // Only SignatoryId and ShowStamp are written, and a null signatoryId clears the stored
        // one.
        const string sql = @"UPDATE reportpreferences SET SignatoryId = @SignatoryId, ShowStamp = @ShowStamp WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, existing, ConnName);
        // The log payload is the whole row as read and changed here, not just the two updated
        // columns.
        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, existing.Id, existing); } catch { }
    }

    /// <summary>
    /// Same pattern as SetSigningAsync: currentDesignId only seeds a new row, and a null
    /// letterheadCode clears the stored value.
    /// </summary>
    public async Task SetLetterheadAsync(long schoolId, long reportTypeId, long currentDesignId, string? letterheadCode)
    {
        var existing = await GetAsync(schoolId, reportTypeId);
        if (existing == null)
        {
            await InsertAsync(schoolId, reportTypeId, currentDesignId, null, false, letterheadCode);
            return;
        }

        existing.LetterheadCode = letterheadCode;
        const string sql = @"UPDATE reportpreferences SET LetterheadCode = @LetterheadCode WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, existing, ConnName);
        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, existing.Id, existing); } catch { }
    }

    private async Task InsertAsync(long schoolId, long reportTypeId, long designId, long? signatoryId, bool showStamp, string? letterheadCode)
    {
        // The Id comes from the generator for this table and school before the insert. It is both
        // stored and used as the log key.
        var id = await _idGenerator.NextIdAsync(Table, schoolId);
        var row = new ReportPreference
        {
            Id = id, SchoolId = schoolId, ReportTypeId = reportTypeId,
            DesignId = designId, SignatoryId = signatoryId, ShowStamp = showStamp, LetterheadCode = letterheadCode
        };

        const string sql = @"INSERT INTO reportpreferences (Id, SchoolId, ReportTypeId, DesignId, SignatoryId, ShowStamp, LetterheadCode) VALUES (@Id, @SchoolId, @ReportTypeId, @DesignId, @SignatoryId, @ShowStamp, @LetterheadCode);";
        await _dataAccess.SaveDataAsync(sql, row, ConnName);
        // Exceptions from logging are discarded once the row is written, so the insert still
        // stands.
        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, id, row); } catch { }
    }

    private async Task UpdateAsync(long schoolId, ReportPreference pref)
    {
        // Only DesignId is set; the signing and letterhead columns are left as stored.
        const string sql = @"UPDATE reportpreferences SET DesignId = @DesignId WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, pref, ConnName);
        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, pref.Id, pref); } catch { }
    }
}
