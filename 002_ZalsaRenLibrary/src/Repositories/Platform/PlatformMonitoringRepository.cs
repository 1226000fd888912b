/*
 * Builds two per-school reports for platform operators, each in a single query: sync health, which
 * covers only active schools, and storage with record counts, which covers every school. Each
 * report starts from schools and left-joins per-school aggregates. A school with no devices, logs
 * or photos therefore still appears, with its counts coalesced to 0. Timestamps such as LastPullAt
 * are not coalesced and stay null when nothing has synced.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Repositories.Platform;

/// <summary>
/// Cross-school diagnostics: sync health and storage per school.
/// </summary>
public class PlatformMonitoringRepository : IPlatformMonitoringRepository
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    public PlatformMonitoringRepository(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    /// <summary>
    /// Returns one row per active school, worst backlog first, then by name.
    /// </summary>
    public async Task<IReadOnlyList<SyncHealthRow>> GetSyncHealthAsync()
    {
        // WorstBacklog is the gap between the school's NextSeq and its slowest device's
        // LastPullSeq. For example, NextSeq 120 with devices at 95 and 110 gives 25. A school with
        // no syncstate rows uses 0 as the minimum and shows the full 120. GREATEST keeps the
        // result from going below 0.
        const string sql = """
            SELECT  s.Id AS SchoolId, s.SchoolName,
                    COALESCE(seq.NextSeq, 0)          AS ServerSeq,
                    GREATEST(COALESCE(seq.NextSeq, 0) - COALESCE(st.MinLastPullSeq, 0), 0) AS WorstBacklog,
                    COALESCE(d.DeviceCount, 0)        AS DeviceCount,
                    COALESCE(d.RevokedCount, 0)       AS RevokedDevices,
                    COALESCE(st.DevicesSyncing, 0)    AS DevicesSyncing,
                    st.LastPullAt,
                    COALESCE(l.PendingLogs, 0)        AS PendingLogs,
                    COALESCE(l.FailedLogs, 0)         AS FailedLogs,
                    COALESCE(l.MaxRetry, 0)           AS MaxRetry,
                    COALESCE(z.ZeroSeqLogs, 0)        AS ZeroSeqLogs,
                    COALESCE(ret.PrunedThroughSeq, 0) AS PrunedThroughSeq,
                    COALESCE(st.BelowWatermark, 0)    AS DevicesNeedingSnapshot
            FROM schools s

            LEFT JOIN syncsequence  seq ON seq.SchoolId = s.Id
            LEFT JOIN syncretention ret ON ret.SchoolId = s.Id

            LEFT JOIN (SELECT SchoolId,
                              COUNT(DISTINCT DeviceId) AS DeviceCount,
                              COUNT(DISTINCT CASE WHEN RevokedAt IS NOT NULL THEN DeviceId END) AS RevokedCount
                       FROM deviceregistry GROUP BY SchoolId) d ON d.SchoolId = s.Id

            LEFT JOIN (SELECT ss.SchoolId,
                              COUNT(*)             AS DevicesSyncing,
                              MAX(ss.LastPullAt)   AS LastPullAt,
                              MIN(ss.LastPullSeq)  AS MinLastPullSeq,
                              SUM(CASE WHEN ss.LastPullSeq < COALESCE(r2.PrunedThroughSeq, 0)
                                       THEN 1 ELSE 0 END) AS BelowWatermark
                       FROM syncstate ss
                       LEFT JOIN syncretention r2 ON r2.SchoolId = ss.SchoolId
                       GROUP BY ss.SchoolId) st ON st.SchoolId = s.Id

            LEFT JOIN (SELECT SchoolId,
                              SUM(Status = 'Pending') AS PendingLogs,
                              SUM(Status = 'Failed')  AS FailedLogs,
                              MAX(RetryCount)         AS MaxRetry
                       FROM synchronizationlogs GROUP BY SchoolId) l ON l.SchoolId = s.Id

            LEFT JOIN (SELECT SchoolId, COUNT(*) AS ZeroSeqLogs
                       FROM synchronizationlogs WHERE ServerSeq = 0
                       GROUP BY SchoolId) z ON z.SchoolId = s.Id

            WHERE s.IsActive = 1
            ORDER BY WorstBacklog DESC, s.SchoolName;
            """;

        // In MySQL, comparisons such as Status = 'Pending' evaluate to 1 or 0, so their SUM counts
        // the matching logs. ZeroSeqLogs has its own subquery because it filters on ServerSeq, not
        // Status. DevicesNeedingSnapshot counts devices whose LastPullSeq is below the school's
        // PrunedThroughSeq, such as a device at 40 when pruning has reached 50.
        return await _dataAccess.LoadDataAsync<SyncHealthRow, object>(sql, new { }, ConnName);
    }

    /// <summary>
    /// Unlike the health report, this includes inactive schools; rows are ordered by live photo
    /// bytes, largest first.
    /// </summary>
    public async Task<IReadOnlyList<SchoolStorageRow>> GetStorageAsync()
    {
        // Photo figures split on IsDeleted. PhotoCount and PhotoBytes cover only live photos, so a
        // school whose photos are all deleted shows 0 bytes while DeletedPhotos still counts them.
        const string sql = """
            SELECT  s.Id AS SchoolId, s.SchoolName,
                    COALESCE(p.PhotoCount, 0)    AS PhotoCount,
                    COALESCE(p.PhotoBytes, 0)    AS PhotoBytes,
                    COALESCE(p.DeletedPhotos, 0) AS DeletedPhotos,
                    COALESCE(st.Students, 0)     AS Students,
                    COALESCE(e.Employees, 0)     AS Employees,
                    COALESCE(l.SyncLogs, 0)      AS SyncLogs
            FROM schools s

            LEFT JOIN (SELECT SchoolId,
                              SUM(IsDeleted = 0)                                  AS PhotoCount,
                              SUM(CASE WHEN IsDeleted = 0 THEN ByteSize ELSE 0 END) AS PhotoBytes,
                              SUM(IsDeleted = 1)                                  AS DeletedPhotos
                       FROM photoassets GROUP BY SchoolId) p ON p.SchoolId = s.Id

            LEFT JOIN (SELECT SchoolId, COUNT(*) AS Students  FROM students  GROUP BY SchoolId) st ON st.SchoolId = s.Id
            LEFT JOIN (SELECT SchoolId, COUNT(*) AS Employees FROM employees GROUP BY SchoolId) e  ON e.SchoolId  = s.Id
            LEFT JOIN (SELECT SchoolId, COUNT(*) AS SyncLogs
                       FROM synchronizationlogs GROUP BY SchoolId) l ON l.SchoolId = s.Id

            ORDER BY PhotoBytes DESC, s.SchoolName;
            """;

        // Students, employees and sync logs are plain row counts per school, with no status
        // filter.
        return await _dataAccess.LoadDataAsync<SchoolStorageRow, object>(sql, new { }, ConnName);
    }
}
