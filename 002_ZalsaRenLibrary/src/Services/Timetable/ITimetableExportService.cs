/*
 * Each format comes both as a string and as bytes; only the HTML forms take the optional
 * schoolName.
 */
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>Writes a timetable out as CSV or HTML, as text or as bytes.</summary>
public interface ITimetableExportService
{
    Task<string> ExportToCsvAsync(long schoolId, long timetableId);

    Task<string> ExportToHtmlAsync(long schoolId, long timetableId, string? schoolName = null);

    Task<byte[]> ExportToCsvBytesAsync(long schoolId, long timetableId);

    Task<byte[]> ExportToHtmlBytesAsync(long schoolId, long timetableId, string? schoolName = null);
}
