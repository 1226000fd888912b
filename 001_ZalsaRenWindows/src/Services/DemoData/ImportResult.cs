/*
 * The outcome of a demo data import: whether it committed, a message for the user, how many rows
 * went in and how long it took.
 */
namespace ZalsaRen.Windows.Services.DemoData;

public sealed class ImportResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;
    public long TotalRowsInserted { get; init; }
    public TimeSpan Elapsed { get; init; }
}
