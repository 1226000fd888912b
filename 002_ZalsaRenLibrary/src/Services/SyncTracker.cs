/*
 * Writes one synchronisation log row for each change, and one for each element of a batch, then
 * upserts the syncrowstate row that holds each entity's latest change. LogChangeAsync and
 * LogBatchChangeAsync check their input and build JSON payloads with PayloadJsonOptions.
 * WriteLogAsync detects MySQL or SQLite once per instance and, on MySQL, reserves a ServerSeq
 * through SyncSequenceAllocator inside the log row's transaction. Write failures are reported
 * through LogWriteFailed rather than thrown, and a successful write raises ChangeLogged. An
 * async-local flag lets a caller switch logging off for the current async flow between Suspend and
 * Resume.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;
using Dapper;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Appends one row to the shared-database synchronisation log for every
/// committed create/update/delete, reusing the current database connection.
/// Insert it inside the same transaction as the entity write so the log row
/// is persisted atomically with it.
/// </summary>
public class SyncTracker : ISyncTracker
{
    // Suspension is per async flow (ambient, like a .NET ambient transaction):
    // one request's whole unit of work — its ADO.NET transaction, every
    // SaveDataAsync and whichever service decides to bracket the work — can
    // see the flag no matter how many times Dapper re-opens the underlying
    // connection mid-flow (SQLite silently loses per-connection session state
    // across those re-opens).
    private static readonly AsyncLocal<bool> _isSuspended = new();

    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    /// <summary>
    /// Stays null until the first IsMySqlAsync call opens a connection to check. After that, every
    /// write on this instance reuses the cached answer.
    /// </summary>
    private bool? _isMySql;
    private const string ConnName = "Default";
    private const string TableName = "synchronizationlogs";

    /// <summary>
    /// An alias, so the single-change and batch paths serialise with exactly the same options.
    /// </summary>
    private static JsonSerializerOptions JsonOptions => PayloadJsonOptions;

    // Computed (getter-only) properties are not storage columns, so they are
    // left out of the payload. The filter is the serializer's own type info,
    // where the distinction between settable and computed is exact.
    public static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { DropComputedProperties },
        },
    };

    /// <summary>
    /// The serializer calls this modifier once per type while building that type's metadata.
    /// Arrays, dictionaries and primitives have no property list to trim, so they are skipped.
    /// </summary>
    private static void DropComputedProperties(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        // Projections are compiler-generated anonymous types (bulk update/
        // delete of a Select()): their properties have no setter on purpose,
        // and their values ARE the whole change — only source entities may be
        // trimmed.
        if (IsAnonymousType(typeInfo.Type))
        {
            return;
        }

        // The loop runs backwards so that RemoveAt does not shift the indexes still to be visited.
        // A getter-only property has a null Set and is dropped; an init-only property has a setter
        // and is kept.
        for (var i = typeInfo.Properties.Count - 1; i >= 0; i--)
        {
            if (typeInfo.Properties[i].Set is null)
            {
                typeInfo.Properties.RemoveAt(i);
            }
        }
    }

    // Anonymous types are recognised by shape: a generic, compiler-generated
    // type whose name contains "AnonymousType".
    private static bool IsAnonymousType(Type type) =>
        type.IsGenericType
        && type.Name.Contains("AnonymousType", StringComparison.Ordinal)
        && type.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false);

    public SyncTracker(IDataAccess dataAccess, IIdGenerator idGenerator)
    {
        // Both dependencies are required: ids come from the generator, and every write goes
        // through the data access.
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
    }

    /// <inheritdoc cref="ISyncTracker.IsSuspended"/>
    public bool IsSuspended => _isSuspended.Value;

    /// <inheritdoc cref="ISyncTracker.ChangeLogged"/>
    public event EventHandler? ChangeLogged;

    /// <inheritdoc cref="ISyncTracker.LogWriteFailed"/>
    public event EventHandler<SyncLogFailure>? LogWriteFailed;

    // Flag rather than a per-connection lock: plain async-flow state is all
    // the suppression needed (see the field comment).
    /// <inheritdoc cref="ISyncTracker.Suspend"/>
    public void Suspend() => _isSuspended.Value = true;

    /// <inheritdoc cref="ISyncTracker.Resume"/>
    public void Resume() => _isSuspended.Value = false;

    /// <inheritdoc cref="ISyncTracker.LogChangeAsync"/>
    public async Task LogChangeAsync(string tableName, string operation, long schoolId, long entityId, object? recordData)
    {
        // The suspension check runs before validation, so while logging is suspended even invalid
        // arguments return quietly.
        if (_isSuspended.Value)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new ArgumentException("Table name is required.", nameof(tableName));
        }

        if (string.IsNullOrWhiteSpace(operation))
        {
            throw new ArgumentException("Operation is required.", nameof(operation));
        }

        // Both ids must be positive; the row-state key and the per-school sequence depend on them.
        if (schoolId <= 0)
        {
            throw new ArgumentException("SchoolId must be greater than zero.", nameof(schoolId));
        }

        if (entityId <= 0)
        {
            throw new ArgumentException("EntityId must be greater than zero.", nameof(entityId));
        }

        // Deletes and null data store an empty payload, because the entity id alone identifies the
        // deleted row.
        var payload = string.Empty;
        if (recordData is not null && !operation.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
        {
            // Serialising with the runtime type rather than object includes the properties of
            // derived types, while the modifier still drops the computed ones.
            payload = JsonSerializer.Serialize(recordData, recordData.GetType(), JsonOptions);
        }

        // ChangeLogged fires only when the write really queued a row, so a failed write never
        // wakes a push.
        if (await WriteLogAsync(tableName, operation, schoolId, entityId, payload))
        {
            ChangeLogged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns whether the row was genuinely queued. A failed write is reported
    /// on LogWriteFailed for the caller to decide; the row is lost either way,
    /// and every caller treats that as non-fatal (a change already committed to
    /// the local DB should not be failed over sync bookkeeping), but it is not
    /// invisible.
    /// </summary>
    private async Task<bool> WriteLogAsync(string tableName, string operation, long schoolId, long entityId, string payload)
    {
        // The id is taken before the try block, so an exception from the id generator reaches the
        // caller instead of LogWriteFailed.
        var logId = await _idGenerator.NextIdAsync(TableName, schoolId);
        // One UTC instant is used for CreatedAt, UpdatedAt and the row state's LastChangeAt, so
        // all three agree.
        var changedAt = DateTime.UtcNow;

        // Matches SyncReplayEngine.CanonicalOperation — the enqueuing computer's
        // casing must never reach the receiving one's ordinal dispatch.
        var normalizedOperation = operation.ToUpperInvariant();

        try
        {
            // Only the MySQL statement has a ServerSeq column; the SQLite row is written without a
            // sequence.
            if (await IsMySqlAsync())
            {
                await WriteCentralLogAsync(
                    "\r\n            INSERT INTO synchronizationlogs\r\n                (Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL,\r\n                 RetryCount, LastAttemptAt, CreatedAt, UpdatedAt, SyncedAt, Status, ErrorMessage,\r\n                 ServerSeq)\r\n            VALUES\r\n                (@Id, @SchoolId, @EntityId, @EntityName, @OperationType, @PayloadSQL,\r\n                 0, NULL, @ChangedAt, @ChangedAt, NULL, 'Pending', NULL,\r\n                 @ServerSeq);",
                    new
                    {
                        Id = logId,
                        SchoolId = schoolId,
                        EntityId = entityId,
                        EntityName = tableName,
                        OperationType = normalizedOperation,
                        PayloadSQL = payload,
                        ChangedAt = changedAt,
                    },
                    schoolId);
            }
            else
            {
                await _dataAccess.SaveDataAsync(
                    "\r\n            INSERT INTO synchronizationlogs\r\n                (Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL,\r\n                 RetryCount, LastAttemptAt, CreatedAt, UpdatedAt, SyncedAt, Status, ErrorMessage)\r\n            VALUES\r\n                (@Id, @SchoolId, @EntityId, @EntityName, @OperationType, @PayloadSQL,\r\n                 0, NULL, @ChangedAt, @ChangedAt, NULL, 'Pending', NULL);",
                    new
                    {
                        Id = logId,
                        SchoolId = schoolId,
                        EntityId = entityId,
                        EntityName = tableName,
                        OperationType = normalizedOperation,
                        PayloadSQL = payload,
                        ChangedAt = changedAt
                    },
                    ConnName);
            }

            // Row state is recorded only after the log insert succeeds. Its own errors are
            // swallowed inside it, so it cannot turn a logged change into a failure.
            await RecordRowStateAsync(tableName, normalizedOperation, schoolId, entityId, changedAt, logId);
            return true;
        }
        catch (Exception ex)
        {
            // The failure reports the operation as the caller passed it, not the upper-cased form
            // that was written.
            LogWriteFailed?.Invoke(this, new SyncLogFailure
            {
                TableName = tableName,
                Operation = operation,
                EntityId = entityId,
                Error = ex.Message,
            });
            return false;
        }
    }

    private async Task<bool> IsMySqlAsync()
    {
        // Example: the first write opens a connection to check the dialect, and every later write
        // returns the cached value without connecting.
        if (_isMySql.HasValue) return _isMySql.Value;
        // This connection is used only to inspect the dialect and is disposed straight away.
        using var c = await _dataAccess.OpenConnectionAsync(ConnName);
        var v = SqlDialect.IsMySql(c);
        _isMySql = v;
        return v;
    }

    /// <summary>
    /// On a MySQL central database the log row's ServerSeq is allocated inside
    /// the same transaction as the log row itself, joining the ambient
    /// transaction when one is open and otherwise using a transaction of its own.
    /// </summary>
    private async Task WriteCentralLogAsync(string sql, object parameters, long schoolId)
    {
        // When an ambient transaction exists for this connection name, the insert enlists in it.
        // The sequence reservation and the log row then commit or roll back together with the
        // caller's entity write.
        var ambient = AmbientTransaction.For(ConnName);
        if (ambient is not null)
        {
            var (enlistedConnection, enlistedTransaction) = await ambient.EnlistAsync();
            await InsertWithSeqAsync(enlistedConnection, enlistedTransaction, sql, parameters, schoolId);
            return;
        }

        // Without an ambient transaction, the insert gets its own connection and transaction.
        // Committing releases the counter row lock; if the insert throws, the transaction is
        // disposed without Commit.
        using var connection = await _dataAccess.OpenConnectionAsync(ConnName);
        using var transaction = connection.BeginTransaction();
        await InsertWithSeqAsync(connection, transaction, sql, parameters, schoolId);
        transaction.Commit();
    }

    private static async Task InsertWithSeqAsync(IDbConnection connection, IDbTransaction transaction, string sql, object parameters, long schoolId)
    {
        // Exactly one number is reserved per log row, so a school's ServerSeq values run
        // consecutively across its log.
        var serverSeq = await SyncSequenceAllocator.ReserveAsync(connection, transaction, schoolId, 1);

        // DynamicParameters takes the anonymous object's values and adds ServerSeq, which that
        // object has no property for.
        var merged = new DynamicParameters(parameters);
        merged.Add("ServerSeq", serverSeq);

        await connection.ExecuteAsync(new CommandDefinition(sql, merged, transaction));
    }

    // The replay engine's RecordRowStateAsync narrowed to one machine's own
    // writes. Best-effort: a failure here must not fail the change, whose log
    // row and local write already committed.
    private async Task RecordRowStateAsync(string tableName, string operation, long schoolId, long entityId, DateTime changedAt, long logId)
    {
        // Batch operations record no row state of their own; their rows are
        // tracked through the per-row log entries.
        if (operation.StartsWith("BATCH_", StringComparison.OrdinalIgnoreCase))
        {
            // Example: BATCH_UPDATE and BATCH_DELETE return here, because the BATCH_ prefix test
            // ignores letter case.
            return;
        }

        // Both dialects keep one row per school, table and entity, and overwrite it with the
        // latest change's time, log id and deleted flag.
        var sql = await IsMySqlAsync()
            ? "\r\n            INSERT INTO syncrowstate (SchoolId, EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted)\r\n            VALUES (@SchoolId, @EntityName, @EntityId, @LastChangeAt, @LastLogId, @IsDeleted)\r\n            ON DUPLICATE KEY UPDATE\r\n                LastChangeAt = VALUES(LastChangeAt),\r\n                LastLogId    = VALUES(LastLogId),\r\n                IsDeleted    = VALUES(IsDeleted);"
            : "\r\n            INSERT INTO syncrowstate (SchoolId, EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted)\r\n            VALUES (@SchoolId, @EntityName, @EntityId, @LastChangeAt, @LastLogId, @IsDeleted)\r\n            ON CONFLICT(SchoolId, EntityName, EntityId) DO UPDATE SET\r\n                LastChangeAt = excluded.LastChangeAt,\r\n                LastLogId    = excluded.LastLogId,\r\n                IsDeleted    = excluded.IsDeleted;";

        try
        {
            // IsDeleted is true for DELETE and for any other operation that ends in DELETE, in any
            // letter case.
            await _dataAccess.SaveDataAsync(
                sql,
                new
                {
                    SchoolId = schoolId,
                    EntityName = tableName,
                    EntityId = entityId,
                    LastChangeAt = changedAt,
                    LastLogId = logId,
                    IsDeleted = operation.EndsWith("DELETE", StringComparison.OrdinalIgnoreCase),
                },
                ConnName);
        }
        catch (Exception)
        {
            // Non-fatal (see the method comment).
        }
    }

    /// <inheritdoc cref="ISyncTracker.LogBatchChangeAsync"/>
    public async Task LogBatchChangeAsync(string tableName, string operation, long schoolId, object batchPayload)
    {
        // As in LogChangeAsync, a suspended flow returns before any validation.
        if (_isSuspended.Value)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new ArgumentException("Table name is required.", nameof(tableName));
        }

        if (schoolId <= 0)
        {
            throw new ArgumentException("SchoolId must be greater than zero.", nameof(schoolId));
        }

        // Trim then EndsWith: " batch_delete " counts as a delete, and each of its elements is
        // then logged as a plain DELETE.
        var isDelete = operation.Trim().EndsWith("DELETE", StringComparison.OrdinalIgnoreCase);
        var written = 0;

        // Round-trip through a JsonDocument rather than reflecting each element
        // directly: works for any IEnumerable the caller hands in (List<T>,
        // T[], IQueryable results materialised with .ToList(), ...) without
        // coupling to a specific collection type, and reuses each element's
        // existing JSON shape as the per-row payload instead of re-serializing
        // it a second way.
        var rootJson = JsonSerializer.Serialize(batchPayload, batchPayload.GetType(), JsonOptions);
        JsonDocument doc;
        try
        {
            // Parsing what was just serialised turns the payload into elements whose raw JSON can
            // be reused row by row.
            doc = JsonDocument.Parse(rootJson);
        }
        catch (JsonException)
        {
            // A batch whose payload won't parse just isn't logged — same
            // fire-and-forget posture as a single change.
            return;
        }

        using (doc)
        {
            // A payload that does not serialise to a JSON array logs nothing, and no transaction
            // is opened.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // One transaction for the whole batch rather than one auto-commit
            // INSERT per element — a delete can queue a whole table's rows at once.
            var transaction = _dataAccess.BeginTransaction(ConnName);
            try
            {
                // Elements without a positive id are skipped without any report.
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    var entityId = ReadEntityId(element);
                    if (entityId <= 0)
                    {
                        continue;
                    }

                    // For non-deletes, the operation passes through unchanged; for example,
                    // BATCH_UPDATE is upper-cased in WriteLogAsync and then skipped by
                    // RecordRowStateAsync. Each element's raw JSON is already trimmed by the
                    // modifier used for the root serialisation.
                    var payload = isDelete ? string.Empty : element.GetRawText();
                    // A failed element is reported through LogWriteFailed inside WriteLogAsync and
                    // does not stop the loop, so the elements after it are still written.
                    if (await WriteLogAsync(tableName, isDelete ? "DELETE" : operation, schoolId, entityId, payload))
                    {
                        written++;
                    }
                }

                // The commit runs even when some elements failed, because those failures never
                // throw.
                await transaction.CommitAsync();
            }
            finally
            {
                // Disposal runs whether or not the commit was reached. An exception before the
                // commit leaves the transaction disposed uncommitted.
                if (transaction is not null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }

        // A batch raises ChangeLogged once, not once per row.
        if (written > 0)
        {
            ChangeLogged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Examples: the number 42 gives 42; {"id":"17"} gives 17; {"Id":null} gives 0; the number 3.5
    /// gives 0, because TryGetInt64 fails and a number is not an object.
    /// </summary>
    private static long ReadEntityId(JsonElement element)
    {
        // An element may be a bare number (the Id itself) rather than an
        // entity object with an Id property.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var directId))
        {
            return directId;
        }

        if (element.ValueKind != JsonValueKind.Object) return 0;

        foreach (var prop in element.EnumerateObject())
        {
            // The name is matched ignoring letter case, and the first matching property decides;
            // any later duplicates are never read.
            if (!string.Equals(prop.Name, "Id", StringComparison.OrdinalIgnoreCase)) continue;

            return prop.Value.ValueKind switch
            {
                JsonValueKind.Number when prop.Value.TryGetInt64(out var n) => n,
                JsonValueKind.String when long.TryParse(prop.Value.GetString(), out var n) => n,
                _ => 0,
            };
        }

        return 0;
    }
}
