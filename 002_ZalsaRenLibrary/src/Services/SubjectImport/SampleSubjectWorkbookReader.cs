/*
 * Reads a catalogue workbook into one SampleSubjectSheet per worksheet. Each sheet holds its
 * option and department codes and names in column B of rows 1 to 4, and a header row locates the
 * subject columns. Sheets with no option code or no SubjectCode header are dropped. The GetString,
 * GetInt and GetNullableInt helpers share the header-to-column map built for each sheet, so a
 * header that is absent just yields its fallback value.
 */
using ClosedXML.Excel;

namespace ZalsaRen.Library.Services.SubjectImport;

/// <summary>
/// Reads sample workbooks (one sheet per filière) into structured rows.
/// Subject row columns are located by header text on row 6, not by
/// position, so extra or reordered columns are tolerated.
/// </summary>
public sealed class SampleSubjectWorkbookReader
{
    /// <summary>
    /// Rows are 1-based: rows 1–4 hold the sheet's identity, row 6 the headers and subjects start
    /// on row 7; row 5 is never read.
    /// </summary>
    private const int OptionCodeRow = 1, OptionNameRow = 2, DepartmentCodeRow = 3,
        DepartmentNameRow = 4, HeaderRow = 6, FirstDataRow = 7;

    public List<SampleSubjectSheet> Read(Stream source)
    {
        using XLWorkbook workbook = new(source);
        var list = new List<SampleSubjectSheet>();

        foreach (IXLWorksheet ws in workbook.Worksheets)
        {
            string optionCode = ws.Cell(OptionCodeRow, 2).GetString().Trim();
            // A worksheet whose option code cell is blank is skipped entirely, headers and
            // subjects included.
            if (string.IsNullOrWhiteSpace(optionCode)) continue;

            string optionName = ws.Cell(OptionNameRow, 2).GetString().Trim();
            string deptCode = ws.Cell(DepartmentCodeRow, 2).GetString().Trim();
            string deptName = ws.Cell(DepartmentNameRow, 2).GetString().Trim();

            // Header matching ignores case, so "subjectcode" finds the SubjectCode column; if the
            // same header text appears twice, the column seen last wins.
            var colByHeader = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (IXLCell c in ws.Row(HeaderRow).CellsUsed())
            {
                string h = c.GetString().Trim();
                if (!string.IsNullOrWhiteSpace(h))
                    colByHeader[h] = c.Address.ColumnNumber;
            }
            // Without a SubjectCode column there is no way to find where the rows end, so the
            // whole sheet is skipped.
            if (!colByHeader.TryGetValue("SubjectCode", out int codeCol)) continue;

            var subjects = new List<SampleSubjectRow>();
            // Reads downward until the first blank code cell, so a single empty row ends the list
            // and any rows below it are ignored.
            for (int r = FirstDataRow; ; r++)
            {
                string code = ws.Cell(r, codeCol).GetString().Trim();
                if (string.IsNullOrWhiteSpace(code)) break;

                subjects.Add(new SampleSubjectRow
                {
                    SubjectCode   = code,
                    SubjectTitle  = GetString(ws, r, colByHeader, "SubjectTitle"),
                    GceCode       = NullIfBlank(GetString(ws, r, colByHeader, "GceCode")),
                    CategoryName  = NullIfBlank(GetString(ws, r, colByHeader, "CategoryName")),
                    Coefficient   = GetInt(ws, r, colByHeader, "Coefficient", 2),
                    TotalMark     = GetNullableInt(ws, r, colByHeader, "TotalMark", 20),
                });
            }

            list.Add(new SampleSubjectSheet
            {
                OptionCode     = optionCode,
                OptionName     = optionName,
                DepartmentCode = deptCode,
                DepartmentName = deptName,
                Subjects       = subjects,
            });
        }

        return list;
    }

    /// <summary>
    /// An absent header returns an empty string, which the numeric helpers then turn into their
    /// fallback.
    /// </summary>
    private static string GetString(IXLWorksheet ws, int row,
        Dictionary<string, int> colByHeader, string header)
    {
        if (!colByHeader.TryGetValue(header, out int col)) return string.Empty;
        return ws.Cell(row, col).GetString().Trim();
    }

    private static int GetInt(IXLWorksheet ws, int row,
        Dictionary<string, int> colByHeader, string header, int fallback)
    {
        return int.TryParse(GetString(ws, row, colByHeader, header), out int v) ? v : fallback;
    }

    /// <summary>
    /// Because the only caller passes 20 as the fallback, TotalMark read by this class is never
    /// null.
    /// </summary>
    private static int? GetNullableInt(IXLWorksheet ws, int row,
        Dictionary<string, int> colByHeader, string header, int? fallback)
    {
        return int.TryParse(GetString(ws, row, colByHeader, header), out int v) ? v : fallback;
    }

    private static string? NullIfBlank(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
