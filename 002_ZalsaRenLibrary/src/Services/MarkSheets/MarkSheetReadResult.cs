/*
 * Gathers the marks, row errors and sheet names from one read.
 */
namespace ZalsaRen.Library.Services.MarkSheets;

public sealed record MarkSheetReadResult(
    IReadOnlyList<MarkSheetUpload> Marks,
    IReadOnlyList<MarkSheetRowError> Errors,
    IReadOnlyList<string> SheetsRead)
{
    /// <summary>
    /// One shared instance backed by three empty arrays.
    /// </summary>
    public static MarkSheetReadResult Empty { get; } = new(
        Array.Empty<MarkSheetUpload>(),
        Array.Empty<MarkSheetRowError>(),
        Array.Empty<string>());

    /// <summary>
    /// A single error makes the whole result unusable even when valid marks exist, and Empty counts
    /// as usable.
    /// </summary>
    public bool IsUsable => Errors.Count == 0;
}
