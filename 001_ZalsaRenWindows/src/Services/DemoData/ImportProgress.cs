/*
 * Immutable snapshot of import progress. RowsProcessed and TotalRows refer to the current table,
 * while TableIndex is that table's zero-based position in ImportOrder, not its position among the
 * sheets actually present.
 */
namespace ZalsaRen.Windows.Services.DemoData;

public sealed class ImportProgress
{
    public string CurrentTable { get; init; } = string.Empty;
    public int TableIndex { get; init; }
    public int TotalTables { get; init; }
    public long RowsProcessed { get; init; }
    public long TotalRows { get; init; }
    /// <summary>Sum of every row inserted across all tables, including the current one.</summary>
    public long CumulativeRows { get; init; }
    public TimeSpan Elapsed { get; init; }
    public string Message { get; init; } = string.Empty;
}
