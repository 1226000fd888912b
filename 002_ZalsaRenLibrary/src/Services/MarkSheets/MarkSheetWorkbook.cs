/*
 * Writes the downloadable mark-sheet workbook and reads an uploaded one back into checked marks
 * and per-row errors. Write builds one protected worksheet per class and subject. Labels go in
 * rows 1 to 5, headings in row 7 and one student per row from row 8. Each exam gets an editable
 * mark column and a hidden column holding the enrolment id. Read scans every worksheet and uses
 * ExamColumns to pair each exam heading with its reference column. It then turns each non-blank
 * mark into either a MarkSheetUpload or a MarkSheetRowError. The two halves share only these fixed
 * rows and columns and the heading formats from MarkSheetLayout, so any change to where Write puts
 * something must be matched in Read and ExamColumns.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace ZalsaRen.Library.Services.MarkSheets;

/// <summary>
/// Builds and reads the mark-sheet workbook defined in <see cref="MarkSheetLayout"/>.
/// </summary>
/// <remarks>
/// <para>
/// Kept free of database access and of HTTP so the column contract can be exercised directly:
/// build a workbook in memory, type the labelled values a teacher would type, and read it back.
/// </para>
/// <para>
/// The reader deliberately knows nothing about ZalsaRen proper. It does not check that an
/// enrolment belongs to the class the teacher uploads, does not look at who is logged in, and does
/// not make any save decision — it returns a <see cref="MarkSheetReadResult"/> and the endpoint
/// decides. That keeps the parsing testable and keeps the authorisation in one place.
/// </para>
/// </remarks>
public static class MarkSheetWorkbook
{
    /// <summary>Mark cells that are blank for the teacher to fill.</summary>
    private static readonly XLColor MarkFill = XLColor.FromArgb(0xF4, 0xF8, 0xFF);
    /// <summary>
    /// Fill for the whole heading row in WriteSheet, where it is paired with bold white text.
    /// </summary>
    private static readonly XLColor HeaderFill = XLColor.FromArgb(0x5E, 0x4A, 0xE2);

    /// <summary>Writes one mark sheet, one worksheet per <paramref name="sheets"/> entry.</summary>
    /// <remarks>
    /// Sheet names are taken from <see cref="MarkSheetLayout.SheetName"/>, which sanitises and
    /// de-duplicates them — several sheets in one workbook can share a subject code, and Excel
    /// treats ‘Maths’ and ‘MATHS’ as the same sheet name.
    /// </remarks>
    public static void Write(Stream output, IReadOnlyList<MarkSheetData> sheets, MarkSheetWorkbookOptions options)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(options);

        using var workbook = new XLWorkbook();
        // Shared across every WriteSheet call so MarkSheetLayout.SheetName can see the names
        // already used; the case-insensitive comparer matches Excel's rule that names differing
        // only in case clash.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in sheets) WriteSheet(workbook, sheet, options, taken);

        // A class with no students would otherwise produce a workbook with no worksheets, and
        // ClosedXML refuses to save one. Saying so in a sheet beats failing to download at all.
        if (sheets.Count == 0)
            workbook.Worksheets.Add("Empty").Cell(1, 1).Value =
                MarkSheetLayout.Guidance.In(options.LanguageCode);
        workbook.SaveAs(output);
    }

    private static void WriteSheet(XLWorkbook workbook, MarkSheetData sheet,
                                   MarkSheetWorkbookOptions options, ISet<string> taken)
    {
        var language = options.LanguageCode;
        var ws = workbook.Worksheets.Add(MarkSheetLayout.SheetName(sheet.ClassCode, sheet.SubjectCode, taken));

        // Rows 1 to 5 hold label and value pairs in columns 1 and 2. Read never looks above row 7,
        // so these are for the teacher only and can be changed without affecting uploads.
        Label(ws, 1, MarkSheetLayout.SchoolCodeLabel.In(language), options.SchoolCode);
        Label(ws, 2, MarkSheetLayout.ClassLabel.In(language), sheet.ClassName + " (" + sheet.ClassCode + ")");
        Label(ws, 3, MarkSheetLayout.SubjectLabel.In(language), sheet.SubjectTitle + " (" + sheet.SubjectCode + ")");
        Label(ws, 4, MarkSheetLayout.AcademicYearLabel.In(language), options.AcademicYear);
        Label(ws, 5, MarkSheetLayout.SessionLabel.In(language), options.SessionName);

        // Row 7 is the heading row that ExamColumns searches, with row 6 left empty as a gap; the
        // style set on this row after the loop covers every heading cell, the hidden reference
        // headings included.
        var header = ws.Row(7);
        ws.Cell(7, 1).Value =
            MarkSheetLayout.NumberHeader.In(language);
        ws.Cell(7, 2).Value =
            MarkSheetLayout.StudentCodeHeader.In(language);
        ws.Cell(7, 3).Value =
            MarkSheetLayout.StudentNameHeader.In(language);
        for (var i = 0; i < sheet.Exams.Count; i++)
        {
            var exam = sheet.Exams[i];
            // The total is part of the header so the teacher does not have to chase it up and a
            // mark above it can be noticed while it is being typed.
            ws.Cell(7, 4 + i).Value =
                exam.ExamName + " / " + exam.Total.ToString("0.##", CultureInfo.InvariantCulture);
            // Reference headings are written in the same order as the exams, so the i-th reference
            // heading pairs with the i-th exam heading, which is the positional match ExamColumns
            // relies on when reading.
            ws.Cell(7, MarkSheetLayout.FirstReferenceCol(sheet.Exams.Count) + i).Value =
                MarkSheetLayout.ReferenceHeader(exam.ExamCode);
        }
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = HeaderFill;
        header.Style.Font.FontColor = XLColor.White;
        header.Style.Alignment.WrapText = true;

        // Students start at row 8, directly under the frozen headings, which is also where Read
        // starts; the serial number in column 1 restarts at 1 on each worksheet.
        var row = 8;
        var serial = 1;
        foreach (var student in sheet.Students)
        {
            ws.Cell(row, 1).Value = serial++;
            ws.Cell(row, 2).Value = student.StudentCode;
            ws.Cell(row, 3).Value = student.StudentName;

            for (var i = 0; i < sheet.Exams.Count; i++)
            {
                var exam = sheet.Exams[i];
                var mark = ws.Cell(row, 4 + i);

                // A missing or zero enrolment id is how the export marks "this student is not
                // being examined"; there is nothing to type there and nothing to save against.
                var enrolled = student.EnrollmentIdsByExam.TryGetValue(exam.ExamId, out var examId)
                               && examId != 0;
                if (enrolled)
                {
                    // Stored marks are pre-filled only when IncludeMarks is set and the stored
                    // value is not null, so an enrolled student without a mark gets an empty,
                    // editable cell either way.
                    if (options.IncludeMarks
                        && student.MarksByExam.TryGetValue(exam.ExamId, out var existing)
                        && existing.HasValue)
                    {
                        mark.Value = existing.Value;
                    }
                    mark.Style.Fill.BackgroundColor = MarkFill;
                    // A worksheet's cells are locked by default and locking only has an effect
                    // once the sheet is protected. Unlocking just the mark cells means that if
                    // the teacher's copy of Excel turns protection on they can still type.
                    mark.Style.Protection.SetLocked(false);

                    // The enrolment id goes in the hidden column on the same row, and Read returns
                    // it as the reference the mark is saved against, so a mark and its id must
                    // stay on one row.
                    ws.Cell(row, MarkSheetLayout.FirstReferenceCol(sheet.Exams.Count) + i).Value = examId;
                }
                else
                {
                    // A student who is not examined gets a grey cell that stays locked under
                    // protection and no reference, so any mark typed there is reported by Read as
                    // NoReference.
                    mark.Style.Fill.BackgroundColor = XLColor.FromArgb(0xEE, 0xEE, 0xEE);
                }
            }
            row++;
        }

        ws.Column(1).Width = 5;
        ws.Column(2).Width = 14;
        ws.Column(3).Width = 30;
        for (var i = 0; i < sheet.Exams.Count; i++)
        {
            ws.Column(4 + i).Width = 12;
            var reference = ws.Column(MarkSheetLayout.FirstReferenceCol(sheet.Exams.Count) + i);
            reference.Width = 12;
            reference.Hide();
        }

        // Freeze the rows down to the header so the column headings stay in view when a long
        // class is scrolling.
        ws.SheetView.FreezeRows(7);

        // The guidance text sits at row 1, column 4, beside the labels; being above row 7 it is
        // never taken for a heading or a student by Read.
        ws.Cell(1, 4).Value = MarkSheetLayout.Guidance.In(language);
        ws.Cell(1, 4).Style.Font.Italic = true;
        ws.Cell(1, 4).Style.Font.FontColor = XLColor.Gray;

        // Protection locks every cell except the mark cells unlocked above, while still letting
        // the teacher select, sort, filter and format.
        ws.Protect().AllowElement(XLSheetProtectionElements.AutoFilter
                                  | XLSheetProtectionElements.FormatCells
                                  | XLSheetProtectionElements.SelectLockedCells
                                  | XLSheetProtectionElements.SelectUnlockedCells
                                  | XLSheetProtectionElements.Sort);
    }

    private static void Label(IXLWorksheet ws, int row, string label, string value)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 2).Value = value;
    }

    // ------------------------------------------------------------------ //
    //  Reading
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Reads an uploaded mark sheet back into submissions.
    /// </summary>
    /// <remarks>
    /// Every worksheet is read, not just the first, so it does not matter which tab a teacher was
    /// typing on when they saved. Worksheets that carry no mark reference are ignored — they are
    /// notes, cover sheets or the odd chart the teacher added, and are not errors.
    /// </remarks>
    public static MarkSheetReadResult Read(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Nothing in this method catches a failure to open or parse the stream, so such an
        // exception reaches the caller.
        using var workbook = new XLWorkbook(input);
        var submissions = new List<MarkSheetUpload>();
        var errors = new List<MarkSheetRowError>();
        // Names of the worksheets recognised as mark sheets, returned so the caller can see which
        // tabs were actually read.
        var read = new List<string>();

        foreach (var ws in workbook.Worksheets)
        {
            var exams = ExamColumns(ws);
            if (exams.Count == 0) continue; // not a mark sheet
            read.Add(ws.Name);

            // An empty worksheet has no last used row and gives 0, so the row loop does not run.
            var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            for (var row = 8; row <= lastRow; row++)
            {
                // Name and code only decide whether the row is blank and label the results; the
                // student is identified by the reference column, not by either of them.
                var name = ws.Cell(row, 3).GetString().Trim();
                var code = ws.Cell(row, 2).GetString().Trim();

                // A blank line between students, or the spare row at the bottom of the sheet, is
                // not a student at all and must not be reported as a row that failed to load.
                if (name.Length == 0 && code.Length == 0) continue;

                foreach (var exam in exams)
                {
                    var markText = ws.Cell(row, exam.MarkColumn).GetString().Trim();
                    var referenceText = ws.Cell(row, exam.ReferenceColumn).GetString().Trim();
                    // An empty, non-numeric or fractional reference fails to parse and becomes 0,
                    // which the check below treats the same as a missing enrolment.
                    var reference = long.TryParse(
                        referenceText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                        ? id : 0;

                    // A blank cell is not a mark of 0 — it is a mark that has not been entered, and
                    // it is left alone so a part-filled sheet can be saved and returned to later.
                    if (markText.Length == 0) continue;

                    if (reference <= 0)
                    {
                        // The mark is there but the student has not been matched to an enrolment,
                        // so there is nothing to save it against. Naming the student is what lets
                        // an office put this back together; ‘there were N errors’ is not.
                        errors.Add(new MarkSheetRowError(
                            ws.Name, row, name, exam.Name, markText, MarkSheetRowProblem.NoReference));
                        continue;
                    }

                    // Both the invariant and the current culture, in that order: a workbook
                    // this app downloaded uses `.`, a teacher's Excel may write `55,5`, and
                    // accepting both is kinder than silently saving the wrong number.
                    var isNumber = double.TryParse(
                                       markText, NumberStyles.Float, CultureInfo.InvariantCulture, out var mark)
                                   || double.TryParse(
                                          markText, NumberStyles.Float, CultureInfo.CurrentCulture, out mark);
                    if (!isNumber)
                    {
                        errors.Add(new MarkSheetRowError(
                            ws.Name, row, name, exam.Name, markText, MarkSheetRowProblem.NotANumber));
                        continue;
                    }
                    // A mark passes only if it is finite, at least 0 and, when the heading gave a
                    // positive total, no more than that total. For example, under 'Test / 50',
                    // 42.5 passes and 50.5 is OutOfRange, while a heading with no usable total
                    // keeps only the lower bound.
                    if (double.IsNaN(mark) || double.IsInfinity(mark) || mark < 0
                        || exam.Total > 0 && mark > exam.Total)
                    {
                        errors.Add(new MarkSheetRowError(
                            ws.Name, row, name, exam.Name, markText, MarkSheetRowProblem.OutOfRange));
                        continue;
                    }

                    // The typed text is kept beside the parsed value, together with the sheet,
                    // row, student and exam that locate it.
                    submissions.Add(new MarkSheetUpload(
                        ws.Name, row, name, exam.Name, reference, mark, markText));
                }
            }
        }

        // Errors never stop the read: every row and exam is tried, and the good marks, the bad
        // ones and the sheet names all go back together.
        return new MarkSheetReadResult(submissions, errors, read);
    }

    /// <summary>
    /// Finds the exam columns on a worksheet — every column that has a header in the header row —
    /// and the reference column that belongs to each.
    /// </summary>
    /// <remarks>
    /// A worksheet is only a mark sheet when it has both. Matching on shape rather than on a sheet
    /// name is what lets a teacher rename the tab, and what lets one uploaded workbook carry
    /// several classes at once: every tab that is a mark sheet is read independently.
    /// </remarks>
    private static List<ExamColumn> ExamColumns(IXLWorksheet ws)
    {
        var result = new List<ExamColumn>();
        // Fewer than four used columns leaves no room for any exam after the number, code and name
        // columns, so the sheet is not a mark sheet.
        var last = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        if (last < 4) return result;

        // Reference columns are matched by header rather than by counting columns along: a
        // teacher who unhides the column in Excel still reads, and a reference column somewhere
        // unexpected is found by its header instead of silently being taken for a mark column.
        var references = new List<int>();
        var examHeaders = new List<(int Column, string Header)>();
        // Every non-blank heading in row 7 from column 4 on is either a reference heading or taken
        // as an exam heading, so any extra heading a teacher adds in that row makes the counts
        // differ and skips the sheet.
        for (var col = 4; col <= last; col++)
        {
            var header = ws.Cell(7, col).GetString().Trim();
            if (header.Length == 0) continue;

            if (MarkSheetLayout.IsReferenceHeader(header)) references.Add(col);
            else examHeaders.Add((col, header));
        }

        // Unequal counts mean a column has been inserted or deleted in the middle of the block, so
        // the positional pairing can no longer be trusted and guessing would write marks against
        // the wrong exams. Reading nothing is the honest answer.
        if (references.Count != examHeaders.Count) return new List<ExamColumn>();

        for (var i = 0; i < examHeaders.Count; i++)
        {
            var (column, header) = examHeaders[i];
            // Pairs by position within each kind, the i-th exam heading from the left with the
            // i-th reference heading from the left; a written heading such as 'Test / 50' becomes
            // name 'Test' and total 50.
            result.Add(new ExamColumn(column, references[i], NameOf(header), TotalOf(header)));
        }
        return result;
    }

    /// <summary>The exam name, i.e. everything before the last ‘/’ separator.</summary>
    private static string NameOf(string header)
    {
        var separator = header.LastIndexOf('/');
        // For example, 'Term 1 / 100' splits at its last '/' into 'Term 1'; a heading with no '/',
        // or one that starts with '/', is returned whole after trimming.
        return (separator > 0 ? header[..separator] : header).Trim();
    }

    /// <summary>The total from the header, used to bound-check the marks typed under it.</summary>
    private static double TotalOf(string header)
    {
        var separator = header.LastIndexOf('/');
        // No '/' or nothing after it gives 0, which Read treats as no upper bound, as does a total
        // that does not parse or is not above 0; 'Test / 50' gives 50.
        if (separator < 0 || separator == header.Length - 1) return 0;
        return double.TryParse(header[(separator + 1)..].Trim(), NumberStyles.Any,
                   CultureInfo.InvariantCulture, out var total) && total > 0
            ? total
            : 0;
    }

    /// <summary>
    /// Column numbers are 1-based worksheet columns, as taken by ClosedXML's Cell(row, column).
    /// </summary>
    private sealed record ExamColumn(int MarkColumn, int ReferenceColumn, string Name, double Total);
}
