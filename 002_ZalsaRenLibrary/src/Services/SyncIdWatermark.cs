/*
 * Turns downloaded sync log entries into per-table, per-device-ordinal high-water marks and stores
 * them on the idsequence counter rows. From yields up to two marks for each log entry. The first
 * is for the row id under the entity's table name; for a batch step that id is the largest id in
 * its JSON payload. The second is for the log entry's own id under "synchronizationlogs". Because
 * From is an iterator, nothing is read until RecordAsync enumerates it, and RecordAsync then
 * upserts each mark inside the caller's transaction.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Records, for each device ordinal and table, the largest id this school has written or downloaded,
/// so that the id counters never fall behind a number that is already in use.
/// </summary>
public static class SyncIdWatermark
{
    public readonly record struct Entry(string TableName, int Ordinal, long MaxId);

    /// <summary>Returns the high-water marks carried by <paramref name="log"/>.</summary>
    /// <remarks>An entry that does not carry an id in a device's range yields nothing.</remarks>
    public static IEnumerable<Entry> From(SyncLogDto log)
    {
        // RowIdOf returns 0 whenever it finds no id, and Mark drops that case, so only the
        // log-table mark can remain.
        var row = Mark(log.EntityName, RowIdOf(log));
        if (row is Entry e) yield return e;

        // The step's own id is an id in a device's range as well; it is recorded under the log table.
        var step = Mark("synchronizationlogs", log.Id);
        if (step is Entry s) yield return s;
    }

    private static Entry? Mark(string tableName, long id)
    {
        // Zero and negative ids give no mark; this covers the 0 that RowIdOf returns for an empty,
        // malformed or id-less batch payload.
        if (id <= 0) return null;
        var ordinal = SchoolIdPartition.DeviceOrdinalOf(id);
        // When DeviceOrdinalOf gives no ordinal, the id lies outside every device's range and no
        // mark is made.
        return ordinal is int o ? new Entry(tableName, o, id) : null;
    }

    /// <summary>
    /// The primary key a step's row carries — <see cref="SyncLogDto.EntityId"/> — or for a batch step
    /// the largest primary key among its rows.
    /// </summary>
    private static long RowIdOf(SyncLogDto log)
    {
        // A null operation type counts as empty and so is not a batch. Leading spaces and letter
        // case are ignored, so " batch_insert" is treated as a batch.
        if (!(log.OperationType ?? "").Trim().StartsWith("BATCH_", StringComparison.OrdinalIgnoreCase))
            return log.EntityId;

        if (string.IsNullOrWhiteSpace(log.PayloadSQL)) return 0;
        // A payload that is not valid JSON is caught below and yields 0, so no row mark is made.
        try
        {
            using var doc = JsonDocument.Parse(log.PayloadSQL);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;

            long max = 0;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // Array items may be bare numbers or objects with an exact-case "Id" property, and
                // anything else is skipped. For example, [5, {"Id": 9}, "x"] gives 9.
                if (row.ValueKind == JsonValueKind.Number && row.TryGetInt64(out var id)) max = Math.Max(max, id);
                else if (row.ValueKind == JsonValueKind.Object && row.TryGetProperty("Id", out var id2)
                         && id2.ValueKind == JsonValueKind.Number
                         && id2.TryGetInt64(out var rowId)) max = Math.Max(max, rowId);
            }
            // Because max starts at 0, negative ids never win, and an empty array or one with no
            // usable ids returns 0.
            return max;
        }
        catch (JsonException) { return 0; }
    }

    /// <summary>
    /// Records each mark on the counter row for its school, ordinal and table, inside the caller's
    /// transaction.
    /// </summary>
    /// <remarks>
    /// On a duplicate key the stored value never moves backwards: <c>GREATEST</c> keeps the larger of
    /// the stored value and the new mark.
    /// </remarks>
    public static async Task RecordAsync(IDbConnection connection, IDbTransaction? transaction,
        long schoolId, IEnumerable<Entry> entries, CancellationToken cancellationToken = default)
    {
        foreach (var entry in entries)
        {
            // The mark goes into NextValue unchanged. On a repeated school, ordinal and table,
            // GREATEST keeps the stored value if it is larger, so replaying an older entry is
            // harmless.
            var command = new CommandDefinition(
                "INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)\r\n" +
                "VALUES (@SchoolId, @Ordinal, @TableName, @MaxId)\r\n" +
                "ON DUPLICATE KEY UPDATE NextValue = GREATEST(NextValue, VALUES(NextValue));",
                new { SchoolId = schoolId, Ordinal = entry.Ordinal, TableName = entry.TableName, MaxId = entry.MaxId },
                transaction, cancellationToken: cancellationToken);

            // Each mark runs as a separate statement on the caller's connection, in enumeration
            // order. If one fails, the remaining marks are not written.
            await connection.ExecuteAsync(command);
        }
    }
}
