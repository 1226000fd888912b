/*
 * The sample class catalogue: one sheet per option, naming the option and its department in
 * column B of rows 1 to 4, with a header row 6 (ClassCode, ClassName) and class rows from row 7
 * down to the first blank code. Sheets without an option code or a ClassCode header are dropped.
 */
using ClosedXML.Excel;

namespace ZalsaRen.Library.Services.ClassImport;

/// <summary>One option's sample sheet with its ready-made classes.</summary>
public sealed class SampleClassSheet
{
    public string OptionCode { get; init; } = string.Empty;
    public string OptionName { get; init; } = string.Empty;
    public string DepartmentCode { get; init; } = string.Empty;
    public string DepartmentName { get; init; } = string.Empty;
    public List<SampleClassRow> Classes { get; init; } = [];
}

/// <summary>One ready-made class.</summary>
public sealed class SampleClassRow
{
    public string ClassCode { get; init; } = string.Empty;
    public string ClassName { get; init; } = string.Empty;
}

/// <summary>Reads the sample class workbook; columns are found by their header text.</summary>
public sealed class SampleClassWorkbookReader
{
    private const int OptionCodeRow = 1, OptionNameRow = 2, DepartmentCodeRow = 3,
        DepartmentNameRow = 4, HeaderRow = 6, FirstDataRow = 7;

    public List<SampleClassSheet> Read(Stream source)
    {
        using XLWorkbook workbook = new(source);
        var list = new List<SampleClassSheet>();
        foreach (IXLWorksheet ws in workbook.Worksheets)
        {
            string optionCode = ws.Cell(OptionCodeRow, 2).GetString().Trim();
            if (string.IsNullOrWhiteSpace(optionCode)) continue;

            var colByHeader = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (IXLCell c in ws.Row(HeaderRow).CellsUsed())
                if (!string.IsNullOrWhiteSpace(c.GetString())) colByHeader[c.GetString().Trim()] = c.Address.ColumnNumber;
            if (!colByHeader.TryGetValue("ClassCode", out int codeCol)) continue;
            colByHeader.TryGetValue("ClassName", out int nameCol);

            var classes = new List<SampleClassRow>();
            for (int r = FirstDataRow; ; r++)
            {
                string code = ws.Cell(r, codeCol).GetString().Trim();
                if (string.IsNullOrWhiteSpace(code)) break;
                classes.Add(new SampleClassRow
                {
                    ClassCode = code,
                    ClassName = nameCol > 0 ? ws.Cell(r, nameCol).GetString().Trim() : string.Empty,
                });
            }

            list.Add(new SampleClassSheet
            {
                OptionCode     = optionCode,
                OptionName     = ws.Cell(OptionNameRow, 2).GetString().Trim(),
                DepartmentCode = ws.Cell(DepartmentCodeRow, 2).GetString().Trim(),
                DepartmentName = ws.Cell(DepartmentNameRow, 2).GetString().Trim(),
                Classes        = classes,
            });
        }
        return list;
    }
}
