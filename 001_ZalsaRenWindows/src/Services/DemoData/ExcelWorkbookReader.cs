/*
 * Parses every non-empty worksheet of an .xlsx file into WorkbookSheet objects. The first used row
 * supplies the column headers, and each later used row becomes a header-to-value dictionary. Sheet
 * names and column keys are case-insensitive, so the importer finds Schools as schools and id as
 * Id.
 */
using ClosedXML.Excel;
using ZalsaRen.Windows;

namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Read-only in-memory representation of a single Excel worksheet.
/// Headers come from the first row; subsequent rows are dictionaries keyed by column name.
/// </summary>
public sealed class WorkbookSheet
{
    public string Name { get; }
    public IReadOnlyList<string> Headers { get; }
    /// <summary>
    /// Each row holds one entry per header, with null for empty cells. Rows whose header columns
    /// were all empty never reach this list.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows { get; }

    public WorkbookSheet(string name, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows)
    {
        Name = name;
        Headers = headers;
        Rows = rows;
    }
}

/// <summary>
/// Loads an entire workbook into memory using ClosedXML. All workbook I/O happens here so the
/// database transaction window only contains inserts.
/// </summary>
public sealed class ExcelWorkbookReader
{
    public Dictionary<string, WorkbookSheet> Read(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Demo workbook not found: {filePath}", filePath);

        using var wb = new XLWorkbook(filePath);
        var result = new Dictionary<string, WorkbookSheet>(StringComparer.OrdinalIgnoreCase);

        // Worksheets with no used range, or whose first used row has no non-blank text, are left
        // out of the result entirely.
        foreach (var ws in wb.Worksheets)
        {
            var range = ws.RangeUsed();
            if (range is null)
                continue;

            var headerCells = range.FirstRow()
                .Cells()
                .Select((c, idx) => (Name: c.GetString().Trim(), Column: idx + 1))
                .Where(h => !string.IsNullOrWhiteSpace(h.Name))
                .ToList();
            var headers = headerCells.Select(h => h.Name).ToList();

            if (headers.Count == 0)
                continue;

            var rows = new List<IReadOnlyDictionary<string, object?>>();
            foreach (var row in range.RowsUsed().Skip(1))
            {
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                bool any = false;
                for (int i = 0; i < headers.Count; i++)
                {
                    // Cell positions are relative to the used range. If the data starts in column
                    // B, range column 1 is column B.
                    var cell = row.Cell(headerCells[i].Column);
                    var value = ExtractCellValue(cell);
                    if (value is not null) any = true;
                    // When two headers share a name, ignoring case, the later column's value
                    // overwrites the earlier one.
                    dict[headers[i]] = value;
                }
                if (any) rows.Add(dict);
            }

            // Because keys ignore case, of two sheets whose names differ only in case, the later
            // one is kept.
            result[ws.Name] = new WorkbookSheet(ws.Name, headers, rows);
        }

        return result;
    }

    /// <summary>
    /// Returns a CLR object suitable for direct binding through the chosen ADO.NET provider.
    /// SQLite/MySQL/Postgres all accept bool, DateTime, TimeSpan, decimal, double, string natively.
    /// </summary>
    private static object? ExtractCellValue(IXLCell cell)
    {
        if (cell.IsEmpty())
            return null;

        // Numbers always come back as double, even whole ones such as 100. GenericTableImporter
        // turns whole doubles back into long before inserting.
        return cell.DataType switch
        {
            XLDataType.Boolean => cell.GetBoolean(),
            XLDataType.Number => cell.GetDouble(),
            XLDataType.DateTime => cell.GetDateTime(),
            XLDataType.TimeSpan => cell.GetTimeSpan(),
            _ => cell.GetString()
        };
    }
}
