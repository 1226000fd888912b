using System.Data;
using Dapper;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Orders tables so parents are written before the rows that reference them.
///
/// <para>
/// The order is derived from the local schema's foreign keys rather than
/// kept as a second, hand-maintained list that would have to agree with them.
/// </para>
///
/// <para>
/// An edge to a table outside the input set constrains nothing and is
/// dropped rather than waited on. Self-references are dropped for the same
/// reason: a table cannot be ordered against itself.
/// </para>
/// </summary>
public static class SqliteTableOrder
{
    /// <summary>
    /// Sorts <paramref name="tables"/> parents-first.
    /// Returns every requested table that exists in the database.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ResolveAsync(
        IDbConnection connection, IEnumerable<string> tables)
    {
        // Names compare case-insensitively, so requested names differing only in case collapse
        // into one, and the output uses the spelling stored in sqlite_master.
        var wanted = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);

        // Only tables that actually exist. A caller may legitimately list a
        // table this database predates, and ordering must not fail on it.
        var present = (await connection.QueryAsync<string>(
            "SELECT name FROM sqlite_master WHERE type = 'table';"))
            .Where(wanted.Contains)
            .ToList();

        var dependencies = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in present)
        {
            var parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // foreign_key_list says which table each foreign key references.
            var fks = await connection.QueryAsync(
                $"PRAGMA foreign_key_list(\"{table.Replace("\"", "\"\"")}\");");

            // Dapper's untyped rows can be read as dictionaries keyed by column name.
            foreach (IDictionary<string, object> row in fks)
            {
                var parent = row.TryGetValue("table", out var t) ? t?.ToString() : null;
                if (!string.IsNullOrEmpty(parent)
                    && !parent.Equals(table, StringComparison.OrdinalIgnoreCase)
                    && present.Contains(parent, StringComparer.OrdinalIgnoreCase))
                {
                    parents.Add(parent);
                }
            }

            // Every present table gets an entry, even with no parents, because TopologicalSort
            // indexes the dictionary directly and would throw on a missing key.
            dependencies[table] = parents;
        }

        return TopologicalSort(present, dependencies);
    }

    /// <summary>
    /// Kahn's algorithm, deterministic: ties break on table name so the
    /// same schema always yields the same order. A cycle — which a circular
    /// foreign key can genuinely produce — falls back to name order for the
    /// remaining tables rather than dropping them.
    /// </summary>
    private static List<string> TopologicalSort(
        List<string> tables, Dictionary<string, HashSet<string>> dependencies)
    {
        var result = new List<string>(tables.Count);
        var satisfied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var remaining = new List<string>(tables.OrderBy(t => t, StringComparer.OrdinalIgnoreCase));

        while (remaining.Count > 0)
        {
            // Readiness is judged only against tables placed in earlier rounds. A table whose
            // parent becomes ready in this same round waits for the next one.
            var ready = remaining
                .Where(t => dependencies[t].All(satisfied.Contains))
                .ToList();

            // If x and y reference each other, neither is ever ready, so they and any table
            // waiting on them are appended in name order.
            if (ready.Count == 0)
            {
                // Every remaining table waits on another remaining table —
                // there is no valid order (a real cycle). Emit in place.
                result.AddRange(remaining);
                break;
            }

            // Example: for tables a, b and c where c references a, round one emits a then b and
            // round two emits c, giving a, b, c.
            foreach (var t in ready)
            {
                result.Add(t);
                satisfied.Add(t);
            }
            remaining.RemoveAll(ready.Contains);
        }

        return result;
    }
}
