/*
 * Turns a sync log entry into parameterised SQL statements and runs them on one connection and
 * transaction. BuildStatements checks the table name, parses the JSON payload by operation type
 * and produces one statement per affected row. ReplayAsync then checks single-row operations
 * against the syncrowstate ledger and skips any that are not strictly newer. It runs each
 * statement, using an existence probe so that an UPDATE with no matching row becomes an INSERT.
 * Finally it advances the ledger only for the operations it applied. BuildRowUpsert exposes the
 * same upsert builder for plain .NET rows, producing a single self-contained statement on SQLite.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Applies SyncLog operations to the local database by splitting them into
/// discrete SQL statements, each passed to Dapper as a Sql/Parameters pair.
/// </summary>
public partial class SyncReplayEngine
{
    /// <summary>
    /// Tables that replays are allowed to target. An entity name outside this
    /// set is rejected before any SQL is built, so a poisoned SyncLog row can
    /// never direct a transaction at an arbitrary identifier.
    /// </summary>
    public static readonly HashSet<string> AllowedTables =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "schools", "users", "roles", "permissions", "rolepermissions",
            "commands", "structures", "academicyears", "activitylogs",
            "userschools", "userschoolroles", "roleapplications",
            "schoolstructure", "schoolregistration", "departments", "options",
            "classes", "students", "studentregistration", "subjectcategories",
            "subjects", "subjectregistration", "subjectcompetences", "employees",
            "subjectteachers", "teachingrequests", "sessions", "examinations",
            "examregistration", "courseenrollment", "markhistory", "accounts",
            "services", "serviceregistration", "serviceenrollment",
            "schoolfees", "discounts", "posts", "postimages", "parents",
            "reporttypes", "reportdesigns", "reportpreferences",
            "reportdesignoverrides", "userpreferences", "schoolsettings",
            "markdeadlines", "markdeadlineextensions", "subjectexemptions",
            "userwhatsapp", "enrolmentdrops", "schoolreportprofiles",
            "schoolsignatories", "schoolsigningkeys", "documentissues",
            "fees", "collections", "payments", "graderemarks",
            "promotionrules", "schoolschedulesettings",
            "timetabletypes", "timeslots", "timeslotdays",
            "timetables", "timetableentries", "teachinggroups",
            "teachinggroupmembers", "teachinggroupteachers",
            "rooms", "teacheravailability",
            "payrollgrades", "paycomponents", "employeepayprofile",
            "employeecomponentoverrides", "payrollperiods",
            "payrollentries", "payrollentrylines", "salaryadvances",
            "payrollhistory"
        };

    /// <summary>Whether <paramref name="tableName"/> is in <see cref="AllowedTables"/>.</summary>
    public static bool IsTableAllowed(string tableName) =>
        AllowedTables.Contains(tableName);

    /// <summary>
    /// Rejects anything that is not a plain ASCII-ish identifier before it is
    /// interpolated into SQL. Doubles as defence in depth behind
    /// <see cref="IsTableAllowed"/>.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,63}$")]
    private static partial Regex SafeIdentifierRegex();
    /// <summary>
    /// The pattern requires a letter or underscore first, then at most 63 letters, digits or
    /// underscores, so 64 characters is the limit. For example, "school_fees" passes, while "1abc",
    /// "a b" and a name containing a quote or backtick fail, as do null and empty.
    /// </summary>
    public static bool IsSafeIdentifier(string? identifier) =>
        !string.IsNullOrEmpty(identifier) && SafeIdentifierRegex().IsMatch(identifier);

    /// <summary>
    /// Maximum columns accepted for one UPSERT payload. Keeps a corrupt or
    /// hostile PayloadSQL from materialising an unbounded dictionary.
    /// </summary>
    private const int MaxPayloadColumns = 128;

    /// <summary>Maximum rows a single batch operation may carry.</summary>
    private const int MaxBatchRows = 1000;

    /// <summary>Result of replaying one SyncLog operation.</summary>
    public enum ReplayOutcome
    {
        /// <summary>
        /// Applied is also returned for batch operations, which never reach the ledger check.
        /// </summary>
        Applied = 0,
        /// <summary>
        /// Returned only when a ledger row already exists for the same row key and the incoming
        /// operation does not beat it.
        /// </summary>
        SkippedStale = 1
    }

    /// <summary>
    /// The Sql/Parameters pair produced for each operation. When
    /// <see cref="ExistsSql"/> and <see cref="InsertSql"/> are both set, the
    /// statement is an UPDATE that must fall back to the INSERT when the
    /// existence probe finds no row.
    /// </summary>
    public readonly record struct ReplayStatement(
        string Sql,
        DynamicParameters Parameters,
        string? ExistsSql = null,
        string? InsertSql = null)
    {
        /// <summary>
        /// Only the non-self-contained path of BuildUpsertCore sets both fields; deletes and SQLite
        /// self-contained upserts leave them null and run Sql directly.
        /// </summary>
        public bool RequiresPrimaryKeyTargeting => ExistsSql != null && InsertSql != null;
    }

    /// <summary>Last applied state of one row in the <c>syncrowstate</c> ledger.</summary>
    private readonly record struct RowState(DateTime LastChangeAt, long LastLogId, bool IsDeleted);

    /// <summary>
    /// Whether <paramref name="operation"/> is a delete, single or batch.
    /// Matched on <c>EndsWith("DELETE")</c>.
    /// </summary>
    private static bool IsDeleteOperation(string operation) =>
        (operation ?? "").Trim().EndsWith("DELETE", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="operation"/> addresses multiple rows.</summary>
    private static bool IsBatchOperation(string operation) =>
        (operation ?? "").Trim().StartsWith("BATCH_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether <paramref name="incoming"/> is strictly newer than the
    /// <paramref name="applied"/> state for the same row.
    /// Ordering key is <c>(CreatedAt, Id)</c>: timestamp first, then the log
    /// id as a tiebreak so two ops stamped at the same time still resolve
    /// deterministically. An equal key loses, which makes re-delivery idempotent.
    /// </summary>
    private static bool Wins(SyncLogDto incoming, RowState applied) =>
        incoming.CreatedAt > applied.LastChangeAt ||
        (incoming.CreatedAt == applied.LastChangeAt &&
         incoming.Id > applied.LastLogId);

    /// <summary>
    /// The single-row tombstone/version state for
    /// <c>(SchoolId,EntityName,EntityId)</c>, read inside the caller's open
    /// transaction so the comparison sees the same snapshot as the subsequent
    /// write.
    /// </summary>
    private static async Task<RowState?> ReadRowStateAsync(
        System.Data.IDbConnection connection,
        System.Data.IDbTransaction transaction,
        SyncLogDto log,
        DbDialect dialect,
        CancellationToken cancellationToken)
    {
        // The same three columns form the conflict key in WriteRowStateAsync, so this lookup finds
        // at most one ledger row.
        const string sql = @"SELECT LastChangeAt, LastLogId, IsDeleted
FROM syncrowstate
WHERE SchoolId = @SchoolId AND EntityName = @EntityName AND EntityId = @EntityId;";
        var rows = await connection.QueryAsync<(DateTime LastChangeAt, long LastLogId, bool IsDeleted)>(
            new CommandDefinition(
                sql,
                new
                {
                    SchoolId = log.SchoolId,
                    EntityName = log.EntityName,
                    EntityId = log.EntityId
                },
                transaction: transaction,
                cancellationToken: cancellationToken));
        // The cast to a nullable struct matters. Without it, FirstOrDefault on an empty result
        // would give a default RowState with the minimum timestamp and id 0, instead of null
        // meaning "no prior state".
        return rows
            .Select(r => (RowState?)new RowState(r.LastChangeAt, r.LastLogId, r.IsDeleted))
            .FirstOrDefault();
    }

    /// <summary>
    /// Upserts the ledger row, but only inside the winning branch, so it
    /// advances only when the log op was applied and stays put when it lost.
    /// </summary>
    private static async Task WriteRowStateAsync(
        System.Data.IDbConnection connection,
        System.Data.IDbTransaction transaction,
        SyncLogDto log,
        bool isDelete,
        DbDialect dialect,
        CancellationToken cancellationToken)
    {
        // Both branches rewrite the whole ledger row for the key. A newer insert or update after a
        // delete therefore sets IsDeleted back to false. SQLite reads the new values through
        // excluded, while the other dialect uses VALUES().
        string insertSql = dialect == DbDialect.SQLite
            ? @"INSERT INTO syncrowstate (SchoolId, EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted)
VALUES (@SchoolId, @EntityName, @EntityId, @LastChangeAt, @LastLogId, @IsDeleted)
ON CONFLICT(SchoolId, EntityName, EntityId) DO UPDATE SET
    LastChangeAt = excluded.LastChangeAt,
    LastLogId    = excluded.LastLogId,
    IsDeleted    = excluded.IsDeleted;"
            : @"INSERT INTO syncrowstate (SchoolId, EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted)
VALUES (@SchoolId, @EntityName, @EntityId, @LastChangeAt, @LastLogId, @IsDeleted)
ON DUPLICATE KEY UPDATE
    LastChangeAt = VALUES(LastChangeAt),
    LastLogId    = VALUES(LastLogId),
    IsDeleted    = VALUES(IsDeleted);";

        // CreatedAt and Id from the log become the stored ordering key that Wins compares on the
        // next replay of this row.
        await connection.ExecuteAsync(new CommandDefinition(
            insertSql,
            new
            {
                SchoolId = log.SchoolId,
                EntityName = log.EntityName,
                EntityId = log.EntityId,
                LastChangeAt = log.CreatedAt,
                LastLogId = log.Id,
                IsDeleted = isDelete
            },
            transaction: transaction,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Opens a connection, begins a transaction, replays the log, and commits.
    /// Opening the connection through <see cref="IDataAccess.OpenConnectionAsync"/>
    /// keeps the underlying ADO.NET type behind the Infrastructure boundary.
    /// The transaction is committed or, on any thrown exception, rolled back
    /// by the using-disposal - so a failed batch row leaves the local database
    /// untouched.
    /// </summary>
    /// <returns>
    /// Whether the op was applied or skipped by the last-write-wins guard.
    /// <see cref="ReplayOutcome.SkippedStale"/> is informational for the
    /// caller's logging; it is not an error.
    /// </returns>
    public async Task<ReplayOutcome> ReplayAsync(
        IDataAccess db, string connName, SyncLogDto log, DbDialect dialect)
    {
        // Both objects are declared with using, so they are disposed in reverse order: the
        // transaction first, then the connection.
        using var connection = await db.OpenConnectionAsync(connName);
        using var transaction = connection.BeginTransaction();
        // No cancellation token is passed here, so the inner overload runs with the default token.
        var outcome = await ReplayAsync(connection, transaction, log, dialect);
        // Commit is reached only if the inner replay did not throw. A SkippedStale outcome also
        // commits, but that transaction has performed nothing but the ledger read.
        transaction.Commit();
        return outcome;
    }

    /// <summary>
    /// Replays a single SyncLog operation against an already-open connection
    /// and transaction. Each SQL statement from <see cref="BuildStatements"/> is
    /// executed through Dapper with its corresponding <see cref="DynamicParameters"/>.
    ///
    /// A batch row that cannot be applied surfaces as an error that rolls the
    /// whole transaction back, instead of silently skipping rows.
    ///
    /// Single-row INSERT/UPDATE/DELETE are arbitrated by a per-row
    /// last-write-wins ledger (<c>syncrowstate</c>): an operation that is not
    /// strictly newer than the one already applied for the same
    /// (SchoolId,EntityName,EntityId) is skipped.
    /// Batch operations are not arbitrated.
    /// </summary>
    public async Task<ReplayOutcome> ReplayAsync(
        System.Data.IDbConnection connection,
        System.Data.IDbTransaction transaction,
        SyncLogDto log,
        DbDialect dialect,
        CancellationToken cancellationToken = default)
    {
        // Statements are built before the ledger is consulted. A table outside the allow-list, a
        // malformed payload or an unknown operation therefore throws even when the operation would
        // have been skipped as stale.
        var statements = BuildStatements(log, dialect);
        bool isDelete = IsDeleteOperation(log.OperationType);
        // Any operation not prefixed BATCH_ counts as single-row; unknown operation names have
        // already thrown inside BuildStatements.
        bool arbitrable = !IsBatchOperation(log.OperationType);

        if (arbitrable)
        {
            // The state snapshot is read on the same transaction as the
            // subsequent write. A missing row reads as "no prior state".
            var state = await ReadRowStateAsync(connection, transaction, log, dialect,
                cancellationToken);
            // For example, with the ledger at (10:00, log 7), a re-delivered (10:00, 7) is
            // skipped, (10:00, 8) wins on the id tiebreak, and (09:59, 99) loses on time.
            // IsDeleted is not consulted, so a newer update after a delete is still applied.
            if (state.HasValue && !Wins(log, state.Value))
                return ReplayOutcome.SkippedStale;
        }

        // Single-row operations yield exactly one statement. Batches run their rows in payload
        // order, and any failure aborts the rest through the exception.
        foreach (var statement in statements)
        {
            // BuildStatements always builds upserts with selfContained false. Every replayed
            // insert or update on either dialect therefore goes through this probe rather than a
            // native conflict clause.
            if (statement.RequiresPrimaryKeyTargeting &&
                !await RowExistsAsync(connection, transaction, statement, cancellationToken))
            {
                // The probe found no row with this Id, so the full-row INSERT runs instead of the
                // UPDATE.
                await connection.ExecuteAsync(new CommandDefinition(
                    statement.InsertSql!,
                    statement.Parameters,
                    transaction: transaction,
                    cancellationToken: cancellationToken));
                // Skips the UPDATE below, which would otherwise run against a row that is now
                // freshly inserted.
                continue;
            }

            // This runs a DELETE, or the UPDATE of an existing row. For a key-only payload, Sql is
            // the probe query itself, so nothing changes. A DELETE of a missing Id simply affects
            // no rows.
            await connection.ExecuteAsync(new CommandDefinition(
                statement.Sql,
                statement.Parameters,
                transaction: transaction,
                cancellationToken: cancellationToken));
        }

        // Advance the ledger only when the op was applied: an arbitrable (single-
        // row) op that reached here won the guard. A lost op returned above, so
        // its newer winner stays in place.
        if (arbitrable)
            await WriteRowStateAsync(connection, transaction, log, isDelete, dialect,
                cancellationToken);

        return ReplayOutcome.Applied;
    }

    /// <summary>
    /// Whether the row named by an UPSERT's <c>UPDATE … WHERE Id = @Id</c> still
    /// exists. Run on the same transaction as the statements that follow, so the
    /// answer reflects the local table state at that point of the replay.
    /// </summary>
    private static async Task<bool> RowExistsAsync(
        System.Data.IDbConnection connection,
        System.Data.IDbTransaction transaction,
        ReplayStatement statement,
        CancellationToken cancellationToken)
    {
        // SELECT 1 yields 1 when the row exists and no row otherwise, which ExecuteScalarAsync
        // returns as null for long?.
        var found = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            statement.ExistsSql!,
            statement.Parameters,
            transaction: transaction,
            cancellationToken: cancellationToken));

        return found.HasValue;
    }

    /// <summary>
    /// Splits a SyncLog row into the parameterised SQL statement(s) it requires.
    /// A multi-row batch becomes one statement per row.
    /// </summary>
    public IReadOnlyList<ReplayStatement> BuildStatements(SyncLogDto log, DbDialect dialect)
    {
        // The allow-list check runs first; the identifier pattern then guards how the name is
        // quoted into SQL text.
        if (!IsTableAllowed(log.EntityName))
            throw new InvalidOperationException(
                $"Table '{log.EntityName}' is not in the allowed list.");

        if (!IsSafeIdentifier(log.EntityName))
            throw new InvalidOperationException(
                $"Table name '{log.EntityName}' is not a valid SQL identifier.");

        string table = Quote(log.EntityName, dialect);
        // A null operation becomes an empty string, which falls through to the
        // unsupported-operation branch below.
        string op = (log.OperationType ?? "").Trim().ToUpperInvariant();
        // A single DELETE takes its Id from log.EntityId, while INSERT and UPDATE take it from the
        // payload's Id column; both build the same upsert. An empty batch array produces zero
        // statements, so the batch replays as a no-op.
        return op switch
        {
            "DELETE" => [BuildDelete(table, log.EntityId)],
            "INSERT" or "UPDATE" => [BuildUpsert(table, ParseRowPayload(log), dialect)],
            "BATCH_DELETE" => ParseIdArrayPayload(log)
                .Select(id => BuildDelete(table, id)).ToList(),
            "BATCH_INSERT" or "BATCH_UPDATE" => ParseRowArrayPayload(log)
                .Select(row => BuildUpsert(table, row, dialect)).ToList(),
            _ => throw new InvalidOperationException(
                $"Unsupported operation '{log.OperationType}'."),
        };
    }

    private static ReplayStatement BuildDelete(string quotedTable, long entityId)
    {
        var parameters = new DynamicParameters();
        parameters.Add("Id", entityId);
        // Only the Id is bound, so a delete never depends on payload content.
        return new ReplayStatement($"DELETE FROM {quotedTable} WHERE Id = @Id;", parameters);
    }

    /// <summary>
    /// Serves the replay path: payload values arrive as JsonElement and are resolved before sharing
    /// BuildUpsertCore with BuildRowUpsert.
    /// </summary>
    private static ReplayStatement BuildUpsert(
        string quotedTable, Dictionary<string, JsonElement> row, DbDialect dialect)
    {
        // Resolve this path's JsonElement payload values up front, then hand
        // off to the same shared builder BuildRowUpsert uses.
        var resolved = new Dictionary<string, object?>(row.Count, StringComparer.Ordinal);
        foreach (var (key, val) in row)
            resolved[key] = ResolveValue(val);

        // selfContained is false, so the statement carries the exists/insert pair and ReplayAsync
        // handles the fallback.
        return BuildUpsertCore(quotedTable, resolved, dialect, selfContained: false);
    }

    /// <summary>
    /// Builds an UPSERT for <paramref name="tableName"/> from a plain .NET
    /// value dictionary, gated on <paramref name="tableName"/> being in
    /// <see cref="AllowedTables"/>. The row's values are bound as parameters;
    /// only the table and column names are interpolated into the SQL text.
    /// On SQLite the result is a single self-contained
    /// <c>INSERT ... ON CONFLICT(Id)</c> statement.
    /// </summary>
    public static ReplayStatement BuildRowUpsert(
        string tableName, IReadOnlyDictionary<string, object?> row,
        DbDialect dialect)
    {
        if (!IsTableAllowed(tableName))
            throw new InvalidOperationException(
                $"Table '{tableName}' is not in the allowed list.");

        if (!IsSafeIdentifier(tableName))
            throw new InvalidOperationException(
                $"Table name '{tableName}' is not a valid SQL identifier.");

        // Copying into an ordinal dictionary gives BuildUpsertCore the same key type as the replay
        // path, whatever comparer the caller's dictionary used.
        var normalized = new Dictionary<string, object?>(row.Count, StringComparer.Ordinal);
        foreach (var (key, val) in row)
            normalized[key] = NormalizeValue(val);

        // selfContained true means SQLite gets one INSERT … ON CONFLICT(Id). Other dialects still
        // get the UPDATE with probe and fallback, which the caller must run as ReplayAsync does.
        return BuildUpsertCore(Quote(tableName, dialect), normalized, dialect, selfContained: true);
    }

    /// <summary>
    /// Normalises a row-value ahead of binding for <see cref="BuildRowUpsert"/>:
    /// <see cref="JsonElement"/> goes through the same resolver the sync-replay
    /// path uses (e.g. an ISO-8601 string -> DateTime); everything else passes
    /// through unchanged for Dapper to bind natively.
    /// </summary>
    public static object? NormalizeValue(object? value)
        => value is JsonElement el ? ResolveValue(el) : value;

    /// <summary>
    /// Shared core behind BuildUpsert and BuildRowUpsert. The row must carry
    /// an <c>Id</c> column. When <paramref name="selfContained"/> is set on
    /// SQLite, a single <c>INSERT ... ON CONFLICT(Id)</c> statement is
    /// produced; otherwise an <c>UPDATE ... WHERE Id = @Id</c> with an
    /// existence probe and an INSERT fallback.
    /// </summary>
    private static ReplayStatement BuildUpsertCore(
        string quotedTable, Dictionary<string, object?> row, DbDialect dialect,
        bool selfContained)
    {
        // An empty row could produce neither a column list nor an Id to target.
        if (row.Count == 0)
            throw new InvalidOperationException("Payload row is empty.");

        if (row.Count > MaxPayloadColumns)
            throw new InvalidOperationException(
                $"Payload row has {row.Count} columns; the maximum is {MaxPayloadColumns}.");

        // A payload column name is interpolated into generated SQL text, so
        // each one is checked with the same rule as the table name.
        foreach (var key in row.Keys)
        {
            // Keys are checked before any of them is quoted or turned into a parameter marker.
            if (!IsSafeIdentifier(key))
                throw new InvalidOperationException(
                    $"Payload column '{key}' is not a valid SQL identifier.");
        }

        // The Id test ignores case, as do the updateColumns filter and the key-only branch below.
        if (!row.Keys.Any(k => k.Equals("Id", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                "Payload row is missing the 'Id' column required for upsert.");

        // Each value is bound under its column name, so the @name markers built below match these
        // parameters one for one.
        var parameters = new DynamicParameters();
        foreach (var (key, val) in row)
            parameters.Add(key, val);

        var columns = row.Keys.ToList();
        // For example, columns Id and Name on MySQL give INSERT INTO `students` (`Id`, `Name`)
        // VALUES (@Id, @Name); and the update becomes SET `Name` = @Name WHERE Id = @Id.
        string insertColumnList = string.Join(", ", columns.Select(k => Quote(k, dialect)));
        string insertValueMarkers = string.Join(", ", columns.Select(k => "@" + k));
        // Id is left out of the assignments so an update never rewrites the key it targets.
        var updateColumns = columns
            .Where(k => !k.Equals("Id", StringComparison.OrdinalIgnoreCase))
            .ToList();
        string insertSql = $"INSERT INTO {quotedTable} ({insertColumnList}) VALUES ({insertValueMarkers});";
        string existsSql = $"SELECT 1 FROM {quotedTable} WHERE Id = @Id;";

        // A payload holding only Id has nothing to assign. The result can at most insert the
        // missing row.
        if (updateColumns.Count == 0)
        {
            // Nothing but the key: there is nothing to update, only to insert
            // when the row is missing.
            if (dialect == DbDialect.SQLite && selfContained)
                return new ReplayStatement(
                    $"INSERT INTO {quotedTable} ({insertColumnList}) VALUES ({insertValueMarkers}) ON CONFLICT(Id) DO NOTHING;",
                    parameters);

            // Sql and ExistsSql are the same probe. When the row exists, ReplayAsync runs it again
            // harmlessly, and when it does not, the INSERT runs.
            return new ReplayStatement(existsSql, parameters, existsSql, insertSql);
        }

        if (dialect == DbDialect.SQLite && selfContained)
        {
            // excluded refers to the row that failed to insert, so each non-key column takes the
            // incoming value.
            string conflictAssignments = string.Join(", ",
                updateColumns.Select(k => Quote(k, dialect) + " = excluded." + Quote(k, dialect)));
            return new ReplayStatement(
                $"INSERT INTO {quotedTable} ({insertColumnList}) VALUES ({insertValueMarkers}) ON CONFLICT(Id) DO UPDATE SET {conflictAssignments};",
                parameters);
        }

        string assignments = string.Join(", ",
            updateColumns.Select(k => Quote(k, dialect) + " = @" + k));
        return new ReplayStatement(
            $"UPDATE {quotedTable} SET {assignments} WHERE Id = @Id;",
            parameters, existsSql, insertSql);
    }

    private static Dictionary<string, JsonElement> ParseRowPayload(SyncLogDto log)
    {
        // Called before deserializing, so a blank payload gets a message naming the operation and
        // entity instead of a JSON parse error.
        RequirePayload(log);
        var payload = Deserialize<Dictionary<string, JsonElement>>(log.PayloadSQL);
        // A JSON null or an empty object both fail here, before BuildUpsertCore would reject the
        // empty row.
        if (payload is null || payload.Count == 0)
            throw new InvalidOperationException("Payload deserialized to an empty object.");
        return payload;
    }

    private static List<Dictionary<string, JsonElement>> ParseRowArrayPayload(SyncLogDto log)
    {
        RequirePayload(log);
        // Each array element must be a JSON object of column values; one upsert is built per
        // element.
        var rows = Deserialize<List<Dictionary<string, JsonElement>>>(log.PayloadSQL);
        if (rows is null)
            throw new InvalidOperationException("Batch payload deserialized to null.");
        // The limit is checked after the full array has been deserialized; exceeding it rejects
        // the whole batch rather than truncating it.
        if (rows.Count > MaxBatchRows)
            throw new InvalidOperationException(
                $"Batch payload has {rows.Count} rows; the maximum is {MaxBatchRows}.");
        return rows;
    }

    private static List<long> ParseIdArrayPayload(SyncLogDto log)
    {
        RequirePayload(log);
        // Every element must be an integer JSON number that fits in a long; a string or fraction
        // raises a JsonException, which Deserialize wraps.
        var ids = Deserialize<List<long>>(log.PayloadSQL);
        if (ids is null)
            throw new InvalidOperationException("Batch delete payload deserialized to null.");
        if (ids.Count > MaxBatchRows)
            throw new InvalidOperationException(
                $"Batch delete payload has {ids.Count} ids; the maximum is {MaxBatchRows}.");
        return ids;
    }

    private static void RequirePayload(SyncLogDto log)
    {
        // Null, empty and whitespace-only payloads are all rejected here.
        if (string.IsNullOrWhiteSpace(log.PayloadSQL))
            throw new InvalidOperationException(
                $"Empty payload for {log.OperationType} on {log.EntityName} Id={log.EntityId}");
    }

    private static T? Deserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException innerEx)
        {
            // JSON errors surface as InvalidOperationException, the same type as every other
            // validation failure in this class.
            throw new InvalidOperationException(
                $"Payload is not valid JSON for this operation: {innerEx.Message}");
        }
    }

    /// <summary>
    /// Double quotes for SQLite, backticks otherwise. Every identifier reaching here has already
    /// passed IsSafeIdentifier, so it can contain neither quote character.
    /// </summary>
    private static string Quote(string identifier, DbDialect dialect)
        => dialect == DbDialect.SQLite ? $"\"{identifier}\"" : $"`{identifier}`";

    /// <summary>
    /// Numbers try long first, then decimal, then double. So 42 becomes long, 3.5 becomes decimal,
    /// and 1e400 falls through to double. Objects and arrays are bound as their raw JSON text.
    /// </summary>
    private static object? ResolveValue(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => ResolveString(el.GetString()),
        JsonValueKind.Number => el.TryGetInt64(out var l) ? l
            : el.TryGetDecimal(out var d) ? d : el.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => el.ToString()
    };

    private static object? ResolveString(string? value)
    {
        if (value is null) return null;
        // Only strings that begin with a full date, the letter T and a time to the second are
        // tried as dates. Date-only strings, or matches that TryParse rejects, stay strings.
        if (Iso8601DateTimeRegex().IsMatch(value) &&
            DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var dt))
            return dt;
        // Under RoundtripKind, a trailing Z yields a Utc DateTime and no zone yields Unspecified.
        return value;
    }

    /// <summary>
    /// The pattern is anchored only at the start, so fractional seconds and zone suffixes after the
    /// seconds still match.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}")]
    private static partial Regex Iso8601DateTimeRegex();
}
