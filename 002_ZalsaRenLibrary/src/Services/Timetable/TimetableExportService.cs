/*
 * Builds two exports of one school's timetable from the same repository grid rows, one as CSV text
 * and one as a standalone HTML page. The CSV path sorts the rows by day and slot order and writes
 * one line per entry, escaping each field through Csv. The HTML path also loads the timetable
 * record and the school's time slots, then lays the rows out as a grid with one row per non-break
 * slot and one column per day. The byte variants only encode the finished text, and the CSV one
 * adds a byte-order mark first.
 */
using System.Net;
using System.Text;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Exports a timetable to CSV (UTF-8 BOM, Excel-compatible) and self-contained HTML.
/// </summary>
public sealed class TimetableExportService : ITimetableExportService
{
    /// <summary>
    /// Read-only repositories injected once, and shared by every export method; the class keeps no
    /// other state between calls.
    /// </summary>
    private readonly ITimetableRepository _timetables;
    private readonly ITimetableEntryRepository _entries;
    private readonly ITimeSlotRepository _slots;

    public TimetableExportService(
        ITimetableRepository timetables,
        ITimetableEntryRepository entries,
        ITimeSlotRepository slots)
    {
        _timetables = timetables ?? throw new ArgumentNullException(nameof(timetables));
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
    }

    /// <summary>
    /// Each data line has the same nine columns as the header, in the same order; null names and
    /// notes become empty fields, not the word null.
    /// </summary>
    public async Task<string> ExportToCsvAsync(long schoolId, long timetableId)
    {
        var rows = (await _entries.GetGridAsync(schoolId, timetableId)).ToList();
        var sb = new StringBuilder();
        sb.AppendLine("Day,Slot,StartTime,EndTime,Group,Subject,Teacher,Room,Notes");
        // Sorting happens here in memory, so the repository's own order does not matter; entries
        // sharing a day and slot order keep their fetched order because LINQ ordering is stable.
        foreach (var row in rows.OrderBy(r => r.DayOfWeek).ThenBy(r => r.SlotOrder))
        {
            // Day is written as a name, not a number, and is not passed through Csv; SafeDay only
            // ever returns a day name or digits, neither of which needs quoting.
            sb.Append(SafeDay(row.DayOfWeek)).Append(',');
            sb.Append(Csv(row.TimeSlotName)).Append(',');
            sb.Append(Csv(row.StartTime)).Append(',');
            sb.Append(Csv(row.EndTime)).Append(',');
            sb.Append(Csv(row.TeachingGroupName ?? string.Empty)).Append(',');
            sb.Append(Csv(row.SubjectName ?? string.Empty)).Append(',');
            sb.Append(Csv(row.TeacherName ?? string.Empty)).Append(',');
            sb.Append(Csv(row.RoomName ?? string.Empty)).Append(',');
            sb.Append(Csv(row.Notes ?? string.Empty));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public async Task<byte[]> ExportToCsvBytesAsync(long schoolId, long timetableId)
    {
        var csv = await ExportToCsvAsync(schoolId, timetableId);
        // UTF-8 BOM for Excel & Office Open parsers.
        var bom = new byte[] { 0xEF, 0xBB, 0xBF };
        // Encoding.UTF8.GetBytes never emits a preamble, so the mark has to be joined on by hand;
        // the output length is always 3 plus the encoded text length.
        var utf8 = Encoding.UTF8.GetBytes(csv);
        var output = new byte[bom.Length + utf8.Length];
        Buffer.BlockCopy(bom, 0, output, 0, bom.Length);
        Buffer.BlockCopy(utf8, 0, output, bom.Length, utf8.Length);
        return output;
    }

    /// <summary>
    /// A missing timetable record does not stop the export: the page falls back to the title
    /// "Timetable" and the status "Draft".
    /// </summary>
    public async Task<string> ExportToHtmlAsync(long schoolId, long timetableId, string? schoolName = null)
    {
        var model = await _timetables.GetByIdAsync(schoolId, timetableId);
        var rows = (await _entries.GetGridAsync(schoolId, timetableId)).ToList();
        // Break slots are dropped and the rest are sorted by SlotOrder, which sets the
        // top-to-bottom order of grid rows; entries placed in a break slot therefore never appear.
        var slots = (await _slots.GetAllAsync(schoolId))
            .Where(s => !s.IsBreak)
            .OrderBy(s => s.SlotOrder)
            .ToList();

        // Keying by day and slot id lets each grid cell be found in one lookup; entries with a day
        // outside 1 to 7 or a slot not in the list are never drawn.
        var byCell = rows.GroupBy(r => (r.DayOfWeek, r.TimeSlotId))
            .ToDictionary(g => g.Key, g => g.ToList());

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\r\n");
        sb.Append("<html lang=\"en\">\r\n<head>\r\n");
        sb.Append("<meta charset=\"utf-8\" />\r\n");
        sb.Append("<title>").Append(WebUtility.HtmlEncode(model?.Name ?? "Timetable")).Append("</title>\r\n");
        sb.Append("<style>\r\n");
        sb.Append("  body { font-family: 'Segoe UI', Arial, sans-serif; margin: 24px; color: #1f2937; }\r\n");
        sb.Append("  h1 { font-size: 20px; margin: 0 0 4px 0; }\r\n");
        sb.Append("  .meta { color: #6b7280; font-size: 12px; margin-bottom: 16px; }\r\n");
        sb.Append("  table { width: 100%; border-collapse: collapse; }\r\n");
        sb.Append("  th, td { border: 1px solid #e5e7eb; padding: 6px; vertical-align: top; font-size: 11px; }\r\n");
        sb.Append("  th { background: #f3f4f6; text-align: left; }\r\n");
        sb.Append("  td.slot { background: #f9fafb; font-weight: 600; width: 110px; }\r\n");
        sb.Append("  .entry { background: #1976D2; color: #fff; border-radius: 4px; padding: 6px; }\r\n");
        sb.Append("  .entry .grp { font-weight: 600; }\r\n");
        sb.Append("  .entry .sub { font-size: 10px; }\r\n");
        sb.Append("  .entry .tch, .entry .rm { font-size: 10px; opacity: 0.9; }\r\n");
        sb.Append("  @media print { body { margin: 0; } }\r\n");
        sb.Append("</style>\r\n</head>\r\n<body>");

        sb.Append("<h1>").Append(WebUtility.HtmlEncode(model?.Name ?? "Timetable")).Append("</h1>");
        sb.Append("<div class=\"meta\">");
        if (!string.IsNullOrWhiteSpace(schoolName))
        {
            sb.Append(WebUtility.HtmlEncode(schoolName)).Append(" — ");
        }
        // The comparison to true also covers a null model, which shows as Draft.
        sb.Append(model?.IsPublished == true ? "Published" : "Draft");
        sb.Append("</div>");

        sb.Append("<table><thead><tr><th>Slot</th>");
        // Always seven columns, Monday first, because column d reads DayNames[d - 1].
        for (int d = 1; d <= 7; d++)
        {
            sb.Append("<th>").Append(DayNames[d - 1]).Append("</th>");
        }
        sb.Append("</tr></thead><tbody>");

        foreach (var slot in slots)
        {
            sb.Append("<tr><td class=\"slot\">").Append(WebUtility.HtmlEncode(slot.Name));
            sb.Append("<br/><span style=\"font-weight:400;font-size:10px;color:#6b7280\">")
              .Append(WebUtility.HtmlEncode(slot.StartTime)).Append(" – ")
              .Append(WebUtility.HtmlEncode(slot.EndTime)).Append("</span></td>");
            for (int d = 1; d <= 7; d++)
            {
                sb.Append("<td>");
                if (byCell.TryGetValue((d, slot.Id), out var cellRows))
                {
                    // Several entries in the same cell are stacked as separate blocks, in the
                    // order they were fetched.
                    foreach (var r in cellRows)
                    {
                        // An empty colour falls back to the same blue the .entry style uses, and
                        // the chosen value is HTML-encoded before going into the style attribute.
                        var bg = string.IsNullOrWhiteSpace(r.Color) ? "#1976D2" : r.Color;
                        sb.Append("<div class=\"entry\" style=\"background:").Append(WebUtility.HtmlEncode(bg)).Append(";\">");
                        sb.Append("<div class=\"grp\">").Append(WebUtility.HtmlEncode(r.TeachingGroupName ?? string.Empty)).Append("</div>");
                        if (!string.IsNullOrWhiteSpace(r.SubjectName))
                        {
                            sb.Append("<div class=\"sub\">").Append(WebUtility.HtmlEncode(r.SubjectName)).Append("</div>");
                        }
                        if (!string.IsNullOrWhiteSpace(r.TeacherName))
                        {
                            sb.Append("<div class=\"tch\">").Append(WebUtility.HtmlEncode(r.TeacherName)).Append("</div>");
                        }
                        if (!string.IsNullOrWhiteSpace(r.RoomName))
                        {
                            sb.Append("<div class=\"rm\">@ ").Append(WebUtility.HtmlEncode(r.RoomName)).Append("</div>");
                        }
                        sb.Append("</div>");
                    }
                }
                sb.Append("</td>");
            }
            sb.Append("</tr>");
        }

        sb.Append("</tbody></table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Unlike the CSV bytes, no byte-order mark is added; the page declares utf-8 in its meta tag
    /// instead.
    /// </summary>
    public async Task<byte[]> ExportToHtmlBytesAsync(long schoolId, long timetableId, string? schoolName = null)
    {
        var utf8 = Encoding.UTF8.GetBytes(
            await ExportToHtmlAsync(schoolId, timetableId, schoolName));
        return utf8;
    }

    private static readonly string[] DayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    /// <summary>
    /// Example: 3 gives "Wednesday", while 0 or 8 come back as "0" or "8" rather than throwing.
    /// </summary>
    private static string SafeDay(int d) => (d < 1 || d > 7) ? d.ToString() : DayNames[d - 1];

    /// <summary>
    /// Null or empty gives an empty field. Example: "=1,2" first gains a leading apostrophe, then
    /// holds a comma, so it is written as "'=1,2" wrapped in double quotes; a value with an
    /// embedded quote has that quote doubled inside the wrapping quotes.
    /// </summary>
    private static string Csv(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Spreadsheet apps evaluate cells starting with these characters as formulas; keep them as text.
        if (s[0] is '=' or '+' or '-' or '@' or '\t' or '\r') s = "'" + s;
        // Fields with no comma, quote or line break are written bare.
        if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
