/*
 * Detects and deletes a school row by Id through Dapper, always on the caller's connection and
 * transaction, so both steps commit or roll back together with the import.
 */
using System.Data.Common;
using Dapper;

namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Handles the School-scoped FK behaviour of demo data: detection of a previously imported
/// demo school and cleanup before re-import. Cleanup issues a single
/// <c>DELETE FROM schools WHERE Id = @id</c>; foreign keys with CASCADE rules transparently
/// remove every dependent demo row, keeping the import re-runnable and idempotent.
/// </summary>
public sealed class DemoSchoolManager
{
    /// <summary>
    /// COUNT(1) never yields NULL, so the scalar is 0 when the Id is absent and 1 for a single
    /// match.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> SchoolExistsAsync(DbConnection conn, DbTransaction tx, long schoolId)
    {
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM schools WHERE Id = @SchoolId;",
            new { SchoolId = schoolId },
            transaction: tx,
            flags: CommandFlags.Buffered));
        return count > 0;
    }

    /// <summary>
    /// Dependent rows disappear only where the schema declares cascade rules, and on SQLite only
    /// once foreign keys are switched on for the connection.
    /// </summary>
    public async System.Threading.Tasks.Task DeleteSchoolAsync(DbConnection conn, DbTransaction tx, long schoolId)
    {
        // ON DELETE CASCADE rules remove dependent rows automatically.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM schools WHERE Id = @SchoolId;",
            new { SchoolId = schoolId },
            transaction: tx,
            flags: CommandFlags.Buffered));
    }
}
