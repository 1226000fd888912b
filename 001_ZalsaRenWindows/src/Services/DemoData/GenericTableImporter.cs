/*
 * Writes one WorkbookSheet into a database table, using a connection and transaction owned by the
 * caller. ImportSheetAsync builds a single INSERT from the sheet's headers. For each row it
 * creates a command, binds every header as a parameter after converting Excel values into types
 * the drivers accept, and executes it. The first failing row stops the sheet with an error naming
 * the table and worksheet row, and rollback is left to the caller.
 */
using System.Data.Common;
using System.Text;

namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Reflection-free, provider-agnostic INSERT generator. Builds the INSERT string once per
/// sheet from its header row and executes it with one parameterised command per row.
///
/// Identifier-quoting is provider-aware: MySQL connections get backticks, everything else gets
/// double-quotes (works for System.Data.SQLite, Microsoft.Data.Sqlite and Npgsql).
/// </summary>
public sealed class GenericTableImporter
{
    private readonly DbConnection _connection;
    private readonly DbTransaction _transaction;
    /// <summary>
    /// Decided from the connection's type name at construction; it only selects the identifier
    /// quote character.
    /// </summary>
    private readonly bool _isMySql;

    public GenericTableImporter(DbConnection connection, DbTransaction transaction)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
        _isMySql = connection.GetType().Name.IndexOf("MySql", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Inserts every row of the sheet into <paramref name="tableName"/>. Returns the count actually inserted.
    /// </summary>
    /// <param name="tableName">Exact database table name (case-sensitive for Postgres).</param>
    /// <param name="sheet">Header names that match database column names.</param>
    /// <param name="rowProgress">Reports rows-inserted-so-far after each row.</param>
    public async System.Threading.Tasks.Task<long> ImportSheetAsync(
        string tableName,
        WorkbookSheet sheet,
        IProgress<long>? rowProgress,
        CancellationToken cancellationToken)
    {
        // An empty sheet returns 0 without building SQL or reporting progress.
        if (sheet.Rows.Count == 0)
            return 0;

        IReadOnlyList<string> columns = sheet.Headers;
        // Built once per sheet; every row reuses the same text and differs only in parameter
        // values.
        string sql = BuildInsertSql(tableName, columns);
        long inserted = 0;
        int rowIndex = 1; // worksheet row number of the header; data rows start at 2

        foreach (var row in sheet.Rows)
        {
            // With the header counted as row 1, the third data row is reported as row 4.
            rowIndex++;
            cancellationToken.ThrowIfCancellationRequested();

            // A fresh command is created for each row and disposed at the end of the iteration, so
            // parameters never carry over between rows.
            await using var cmd = _connection.CreateCommand();
            cmd.Transaction = _transaction;
            cmd.CommandText = sql;

            foreach (var col in columns)
            {
                var param = cmd.CreateParameter();
                // The parameter name is the raw header text, matching the placeholders
                // BuildInsertSql writes from the same header list.
                param.ParameterName = "@" + col;
                // A row lacking the key leaves raw null, which CoerceValue turns into DBNull.
                row.TryGetValue(col, out var raw);
                param.Value = CoerceValue(raw);
                cmd.Parameters.Add(param);
            }

            try
            {
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                inserted++;
                // Reports the running count after each successful row; the caller decides how
                // often to surface it.
                rowProgress?.Report(inserted);
            }
            catch (Exception ex)
            {
                // The driver's exception is kept as InnerException, and the message adds the table
                // and row needed to find the bad cell.
                throw new InvalidOperationException(
                    $"Failed to insert into '{tableName}' at row {rowIndex}: {ex.Message}", ex);
            }
        }

        return inserted;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private string BuildInsertSql(string tableName, IReadOnlyList<string> columns)
    {
        // For table students with headers Id and Name on a non-MySQL connection, this yields
        // INSERT INTO "students" ("Id", "Name") VALUES (@Id, @Name);
        var sb = new StringBuilder();
        sb.Append("INSERT INTO ").Append(QuoteIdentifier(tableName)).Append(" (");

        for (int i = 0; i < columns.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(QuoteIdentifier(columns[i]));
        }

        sb.Append(") VALUES (");

        for (int i = 0; i < columns.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append('@').Append(columns[i]);
        }

        sb.Append(");");
        return sb.ToString();
    }

    private string QuoteIdentifier(string identifier)
    {
        // Identifiers come from table names and workbook headers; embedded quote characters
        // are doubled so they cannot break out of the quoted identifier.
        if (_isMySql)
            return "`" + identifier.Replace("`", "``") + "`";
        // For example, a header a"b becomes "a""b", while on MySQL the table students becomes
        // `students`.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Reconciles Excel cell types with the CLR types each driver expects.
    /// Bool → int (SQLite has no native bool), DateTime/TimeSpan formatted as text, double with no
    /// fractional part → long (avoids accidental REAL values being inserted into INTEGER primary
    /// keys), empty strings → NULL, "true"/"false" strings → 1/0.
    /// </summary>
    private static object? CoerceValue(object? raw)
    {
        // Worked cases: 42.0 becomes 42L, 2.5 stays 2.5, true and the text TRUE both become 1, an
        // empty string becomes DBNull, and 1e20 stays a double because it lies beyond the long
        // range.
        if (raw is null) return DBNull.Value;
        return raw switch
        {
            bool b => b ? 1 : 0,
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss"),
            TimeSpan ts => ts.ToString(@"hh\:mm\:ss"),
            double dbl when !double.IsNaN(dbl)
                         && !double.IsInfinity(dbl)
                         && dbl == Math.Floor(dbl)
                         && dbl >= long.MinValue
                         && dbl <= long.MaxValue => (long)dbl,
            double dblOriginal => dblOriginal,
            string s when string.IsNullOrEmpty(s) => DBNull.Value,
            string s2 when string.Equals(s2, "true", StringComparison.OrdinalIgnoreCase) => 1,
            string s3 when string.Equals(s3, "false", StringComparison.OrdinalIgnoreCase) => 0,
            _ => raw
        };
    }
}
