/*
 * Reads a filled enrollment workbook back into plain objects. Parse maps each sheet's row-6
 * captions to column keys through StudentTemplateLayout.ColumnFor and skips any sheet without a
 * First-name column. It takes the class metadata from column B and then reads one
 * StudentTemplateRow per body row until the first blank first name. Fields are read by key through
 * that map, so a missing optional column yields empty values rather than an error.
 */
using ClosedXML.Excel;
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Services.StudentImport;

/// <summary>
/// One sheet of a multi-class enrollment workbook. The class code / name / year come from the
/// sheet's metadata block, so each field applies to every student row beneath it.
/// </summary>
public sealed partial class StudentTemplateSheet
{
    /// <summary>
    /// This is the worksheet's own name, which the writer derived from the class code and may have
    /// suffixed to keep it unique.
    /// </summary>
    public string SheetName { get; set; } = string.Empty;

    public string ClassCode { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string AcademicYear { get; set; } = string.Empty;

    public List<StudentTemplateRow> Students { get; set; } = new();
}

public sealed class StudentTemplateRow
{
    /// <summary>The row on the sheet, so errors point at something an admin can find.</summary>
    public int ExcelRow { get; set; }

    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }

    /// <summary>
    /// Whatever the sheet holds, canonicalised into the stored value where it is recognised,
    /// otherwise the trimmed text as typed.
    /// </summary>
    public string Gender { get; set; } = string.Empty;

    /// <summary>Null when the cell is blank OR unparseable (then <see cref="UnparsedDateOfBirth"/> is set).</summary>
    public DateTime? DateOfBirth { get; set; }

    /// <summary>
    /// The raw text when the cell holds something that is not a date (e.g. "14 March 2012"),
    /// so the importer can report it instead of silently dropping the value.
    /// </summary>
    public string? UnparsedDateOfBirth { get; set; }

    public string? PlaceOfBirth { get; set; }
    public string? Address { get; set; }
    public string? GovUniqueIdentifier { get; set; }
}

public sealed class StudentTemplateWorkbookReader
{
    /// <summary>
    /// Reads every class sheet of a filled-in enrollment workbook: one
    /// <see cref="StudentTemplateSheet"/> per worksheet that has a First-name column, each
    /// carrying that sheet's class metadata plus its student rows.
    /// </summary>
    public List<StudentTemplateSheet> Read(string filePath)
    {
        // Checked first so that a missing path surfaces as a FileNotFoundException naming the
        // file, before ClosedXML tries to open it.
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Workbook not found: " + filePath, filePath);

        using var workbook = new XLWorkbook(filePath);
        return Parse(workbook);
    }

    public List<StudentTemplateSheet> Read(Stream source)
    {
        // The workbook is disposed once parsed. The returned sheets hold only strings, dates and
        // numbers, so they remain usable after that.
        using var workbook = new XLWorkbook(source);
        return Parse(workbook);
    }

    private static List<StudentTemplateSheet> Parse(XLWorkbook workbook)
    {
        var result = new List<StudentTemplateSheet>();

        foreach (var ws in workbook.Worksheets)
        {
            // Map the header row to columns by caption, not by position -- see ColumnFor. A
            // file whose column was relocated reads correctly. Header key -> column number,
            // so data rows can be read by name.
            var colByHeader = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Only used cells are visited. When two captions map to the same key, the later column
            // wins because the assignment overwrites the earlier one.
            foreach (var cell in ws.Row(StudentTemplateLayout.HeaderRow).CellsUsed())
            {
                var column = StudentTemplateLayout.ColumnFor(cell.GetString());

                if (column != null)
                    colByHeader[column.Key] = cell.Address.ColumnNumber;
            }

            // A sheet is within this feature's remit only if it carries a First-name column;
            // a sheet of an unrelated workbook is left to whoever owns it.
            if (!colByHeader.TryGetValue(StudentTemplateLayout.ColFirstName, out int firstNameCol))
                continue;

            // Metadata is read by position in column 2, so it is found whatever language the
            // labels are in. The school-code row is not read.
            var sheet = new StudentTemplateSheet
            {
                SheetName = ws.Name,
                ClassCode = ws.Cell(StudentTemplateLayout.ClassCodeRow, 2).GetString().Trim(),
                ClassName = ws.Cell(StudentTemplateLayout.ClassNameRow, 2).GetString().Trim(),
                AcademicYear = ws.Cell(StudentTemplateLayout.AcademicYearRow, 2).GetString().Trim()
            };

            int row = StudentTemplateLayout.FirstDataRow;

            while (true)
            {
                // The loop has no end row of its own and reads past the template's last body row
                // while names continue. A single blank first name stops it, so rows after a gap
                // are not returned.
                var firstName = ws.Cell(row, firstNameCol).GetString().Trim();
                if (string.IsNullOrWhiteSpace(firstName))
                    break;

                var (dob, dobText) = ReadDate(ws, row, colByHeader, StudentTemplateLayout.ColDateOfBirth);

                // Gender is the one text field not turned to null. A missing or blank Sex cell
                // reaches NormalizeGender as an empty string.
                sheet.Students.Add(new StudentTemplateRow
                {
                    ExcelRow = row,
                    FirstName = firstName,
                    LastName = NullIfBlank(GetString(ws, row, colByHeader, StudentTemplateLayout.ColLastName)),
                    Gender = NormalizeGender(GetString(ws, row, colByHeader, StudentTemplateLayout.ColGender)),
                    DateOfBirth = dob,
                    UnparsedDateOfBirth = dobText,
                    PlaceOfBirth = NullIfBlank(GetString(ws, row, colByHeader, StudentTemplateLayout.ColPlaceOfBirth)),
                    Address = NullIfBlank(GetString(ws, row, colByHeader, StudentTemplateLayout.ColAddress)),
                    GovUniqueIdentifier = NullIfBlank(GetString(ws, row, colByHeader, StudentTemplateLayout.ColGovId)),
                });

                row++;
            }

            result.Add(sheet);
        }

        return result;
    }

    /// <summary>
    /// Canonicalise a spreadsheet's sex token into the stored value; text that is not
    /// recognised is kept as typed, trimmed.
    /// </summary>
    private static string NormalizeGender(string raw) =>
        Models.Genders.Store(raw) ?? raw.Trim();

    /// <summary>
    /// The text forms a date of birth is accepted in, tried under the invariant culture:
    /// the template's own ISO form first, then the common slash, dash and dot forms.
    /// </summary>
    private static readonly string[] TextDateFormats =
    {
        StudentTemplateLayout.DateParseFormat,
        "yyyy/MM/dd",
        "dd/MM/yyyy",
        "dd-MM-yyyy",
        "dd.MM.yyyy",
    };

    /// <summary>
    /// A blank cell or a missing column gives no date and no raw text. A real Excel date is
    /// taken as is; text is parsed against <see cref="TextDateFormats"/>, and kept as raw
    /// text when it matches none of them.
    /// </summary>
    private static (DateTime? Date, string? RawText) ReadDate(
        IXLWorksheet ws,
        int row,
        Dictionary<string, int> colByHeader,
        string header)
    {
        // A sheet with no Date-of-birth column reads every row as having no date rather than
        // failing.
        if (!colByHeader.TryGetValue(header, out int col))
            return (null, null);

        var cell = ws.Cell(row, col);

        if (cell.IsEmpty())
            return (null, null);

        // A cell Excel stores as a date is taken as it is, with any time of day dropped.
        if (cell.DataType == XLDataType.DateTime)
            return (cell.GetDateTime().Date, null);

        // Anything else, text or a number, is read as its string form and trimmed. A cell holding
        // only spaces counts as blank.
        var text = cell.GetString().Trim();
        if (text.Length == 0)
            return (null, null);

        // Exact matching tries the patterns in order, and the slash, dash and dot forms are
        // day-first. For example, "05/06/2012" reads as day 5, month 6.
        if (DateTime.TryParseExact(text, TextDateFormats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return (parsed.Date, null);
        }

        return (null, text);
    }

    private static string GetString(IXLWorksheet ws, int row, Dictionary<string, int> colByHeader, string header)
    {
        // A column absent from the header map reads as an empty string on every row.
        return colByHeader.TryGetValue(header, out int col)
            ? ws.Cell(row, col).GetString().Trim()
            : string.Empty;
    }

    /// <summary>
    /// Whitespace-only values become null too, so an optional field is either null or non-blank
    /// trimmed text.
    /// </summary>
    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
