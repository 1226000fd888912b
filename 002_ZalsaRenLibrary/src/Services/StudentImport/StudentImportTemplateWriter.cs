/*
 * Lays out the enrollment workbook, one worksheet per class named from the class code, with the
 * metadata block and header taken from StudentTemplateLayout in the chosen language. Each sheet
 * then gets unlocked body rows, a Sex dropdown, a date-of-birth check and two greyed example rows,
 * and is frozen, filtered, sized and protected. Both Write overloads build the same workbook and
 * dispose it after saving; they differ only in saving to a path or to a stream. One name set,
 * shared by every UniqueSheetName call in a build, keeps sheet names distinct.
 */
using ClosedXML.Excel;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.StudentImport;

/// <summary>
/// Builds the multi-sheet student-enrollment .xlsx. One worksheet per class.
///
/// Each sheet carries the class code, class name, academic year and school code in a fixed
/// metadata block at the top, and the student rows below a header. The labels of BOTH are in the
/// caller's language; the reader finds the metadata by position and the columns by their
/// caption in either language.
/// </summary>
public sealed class StudentImportTemplateWriter
{
    public void Write(
        string filePath,
        IEnumerable<Class> classes,
        string academicYear,
        string schoolCode,
        Language language = Language.English)
    {
        using var workbook = Build(classes, academicYear, schoolCode, language);
        workbook.SaveAs(filePath);
    }

    public void Write(
        Stream destination,
        IEnumerable<Class> classes,
        string academicYear,
        string schoolCode,
        Language language = Language.English)
    {
        using var workbook = Build(classes, academicYear, schoolCode, language);
        workbook.SaveAs(destination);
    }

    private static XLWorkbook Build(
        IEnumerable<Class> classes,
        string academicYear,
        string schoolCode,
        Language language)
    {
        var workbook = new XLWorkbook();

        // Case-insensitive because Excel treats sheet names that differ only in case as the same
        // name. The set lives for one build, so de-duplication spans only this workbook.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var cls in classes)
        {
            var sheetName = UniqueSheetName(cls.ClassCode, usedNames);
            var ws = workbook.Worksheets.Add(sheetName);

            // ---- Class metadata block (rows 1-4) ----
            ws.Cell(StudentTemplateLayout.ClassCodeRow, 1).Value = StudentTemplateLayout.ClassCodeLabel.In(language);
            // The value goes in column 2, which is where the reader takes each metadata value
            // from. The label in column 1 only guides the person filling in the sheet.
            ws.Cell(StudentTemplateLayout.ClassCodeRow, 2).Value = cls.ClassCode;
            ws.Cell(StudentTemplateLayout.ClassNameRow, 1).Value = StudentTemplateLayout.ClassNameLabel.In(language);
            ws.Cell(StudentTemplateLayout.ClassNameRow, 2).Value = cls.ClassName;
            ws.Cell(StudentTemplateLayout.AcademicYearRow, 1).Value = StudentTemplateLayout.AcademicYearLabel.In(language);
            ws.Cell(StudentTemplateLayout.AcademicYearRow, 2).Value = academicYear;
            ws.Cell(StudentTemplateLayout.SchoolCodeRow, 1).Value = StudentTemplateLayout.SchoolCodeLabel.In(language);
            ws.Cell(StudentTemplateLayout.SchoolCodeRow, 2).Value = schoolCode;
            ws.Range(StudentTemplateLayout.ClassCodeRow, 1, StudentTemplateLayout.SchoolCodeRow, 1).Style.Font.SetBold();

            // ---- Header row ----
            for (var i = 0; i < StudentTemplateLayout.Columns.Length; i++)
                ws.Cell(StudentTemplateLayout.HeaderRow, i + 1).Value = StudentTemplateLayout.Columns[i].In(language);

            // The header is written from the Columns array in its order, so column i+1 holds
            // Columns[i]. The validations and example rows below use the fixed *Col positions,
            // which must agree with that order.
            var headerRange = ws.Range(
                StudentTemplateLayout.HeaderRow, 1,
                StudentTemplateLayout.HeaderRow, StudentTemplateLayout.Columns.Length);
            headerRange.Style.Font.SetBold();
            headerRange.Style.Fill.SetBackgroundColor(XLColor.LightGray);

            // ---- Data rows: ready-to-use ----
            // Unlocked body rows with a live dropdown on Sex and a date range check on DOB,
            // so a typist is offered or told the valid choice instead of having to memorise a
            // format. Everything else stays locked once the sheet is protected.
            ws.Range(StudentTemplateLayout.FirstDataRow, 1,
                StudentTemplateLayout.LastDataRow, StudentTemplateLayout.Columns.Length
            ).Style.Protection.SetLocked(false);

            var sexRange = ws.Range(
                StudentTemplateLayout.FirstDataRow, StudentTemplateLayout.GenderCol,
                StudentTemplateLayout.LastDataRow, StudentTemplateLayout.GenderCol);
            var sex = sexRange.CreateDataValidation();
            // An inline list is one quoted, comma-separated string, so neither caption may contain
            // a comma. The values offered follow the sheet's language, and the reader hands
            // whatever was typed to Genders.Store.
            sex.List($"\"{StudentTemplateLayout.Male.In(language)},{StudentTemplateLayout.Female.In(language)}\"", true);
            sex.IgnoreBlanks = true;
            sex.InCellDropdown = true;
            sex.ShowErrorMessage = true;
            // Stop rejects any other entry outright, while IgnoreBlanks still lets a cell be left
            // empty.
            sex.ErrorStyle = XLErrorStyle.Stop;
            sex.ErrorTitle = StudentTemplateLayout.BadSexTitle.In(language);
            sex.ErrorMessage = StudentTemplateLayout.BadSexMessage.In(language);

            var dobRange = ws.Range(
                StudentTemplateLayout.FirstDataRow, StudentTemplateLayout.DateOfBirthCol,
                StudentTemplateLayout.LastDataRow, StudentTemplateLayout.DateOfBirthCol);
            // This is Excel's format code, where mm in a date means month. The reader parses text
            // with a separate .NET pattern.
            dobRange.Style.NumberFormat.Format = StudentTemplateLayout.DateFormat;
            dobRange.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);

            var dob = dobRange.CreateDataValidation();
            // The upper bound is the day the workbook is built and is stored in the file. A sheet
            // filled in later still caps dates at its build day.
            dob.Date.Between(new DateTime(1950, 1, 1), DateTime.Today);
            dob.IgnoreBlanks = true;
            dob.ShowErrorMessage = true;
            // Warning, unlike Stop on Sex, lets the typist keep an out-of-range date after
            // confirming it.
            dob.ErrorStyle = XLErrorStyle.Warning;
            dob.ErrorTitle = StudentTemplateLayout.BadDateTitle.In(language);
            dob.ErrorMessage = StudentTemplateLayout.BadDateMessage.In(language);

            // The sex is written in the sheet's language so it passes the dropdown. The date is a
            // real DateTime, so the column's format shows it as yyyy-mm-dd.
            WriteExampleRow(
                ws, StudentTemplateLayout.FirstDataRow,
                "Grace", "Mbah", StudentTemplateLayout.Female.In(language), new DateTime(2012, 3, 14),
                "Bamenda", "Up Station, Bamenda", "CM-0001-2012");
            WriteExampleRow(
                ws, StudentTemplateLayout.FirstDataRow + 1,
                "Paul", "Ewane", StudentTemplateLayout.Male.In(language), new DateTime(2011, 11, 2),
                "Buea", "Molyko, Buea", "CM-0002-2011");

            // Freeze the banner + header so the column titles stay in view while scrolling,
            // and add filter dropdowns so a school can pull up just one subgroup on demand
            // instead of scanning the sheet by hand. Neither changes the layout the reader
            // depends on.
            ws.SheetView.FreezeRows(StudentTemplateLayout.HeaderRow);
            // The filter range runs to the last editable row, so filtering covers the whole body
            // and not only the rows filled when the file was built.
            ws.Range(
                StudentTemplateLayout.HeaderRow, 1,
                StudentTemplateLayout.LastDataRow, StudentTemplateLayout.Columns.Length
            ).SetAutoFilter();

            // Sizes each column to its current contents, the header and example rows. The fixed
            // address width set next overrides this for that one column, so it must come after.
            ws.Columns(1, StudentTemplateLayout.Columns.Length).AdjustToContents();
            // Address is the free-text column that carries real content, so give it a floor
            // above what the example cells happen to measure.
            ws.Column(6).Width = 30;

            // Lock everything except the body cells an admin is meant to type into.
            ws.Protect(
                XLSheetProtectionElements.AutoFilter
              | XLSheetProtectionElements.FormatColumns
              | XLSheetProtectionElements.FormatRows
              | XLSheetProtectionElements.SelectLockedCells
              | XLSheetProtectionElements.SelectUnlockedCells
              | XLSheetProtectionElements.Sort);
        }

        // Never hand back a workbook with no sheets -- a downstream reader treats "no worksheets"
        // as a corrupt file, which is the wrong message for an empty class list.
        if (workbook.Worksheets.Count == 0)
            workbook.Worksheets.Add("Students");

        return workbook;
    }

    /// <summary>
    /// One italic, grey example line in the body, sitting in the SAME columns and date style as
    /// a real row. Greyed-and-italic is the usual "this is an example, not data" cue.
    /// </summary>
    private static void WriteExampleRow(
        IXLWorksheet ws,
        int row,
        string firstName,
        string lastName,
        string gender,
        DateTime dateOfBirth,
        string placeOfBirth,
        string address,
        string govId)
    {
        ws.Cell(row, StudentTemplateLayout.FirstNameCol).Value = firstName;
        ws.Cell(row, StudentTemplateLayout.LastNameCol).Value = lastName;
        ws.Cell(row, StudentTemplateLayout.GenderCol).Value = gender;
        ws.Cell(row, StudentTemplateLayout.DateOfBirthCol).Value = dateOfBirth;
        ws.Cell(row, StudentTemplateLayout.PlaceCol).Value = placeOfBirth;
        ws.Cell(row, StudentTemplateLayout.AddressCol).Value = address;
        ws.Cell(row, StudentTemplateLayout.GovIdCol).Value = govId;

        ws.Range(row, 1, row, StudentTemplateLayout.Columns.Length).Style.Font
            .SetItalic()
            .Font.SetFontColor(XLColor.Gray);
    }

    /// <summary>
    /// Excel sheet names: max 31 chars, cannot contain : \ / ? * [ ], cannot be empty.
    /// We also de-dupe so two classes that slug to the same name still open.
    /// </summary>
    private static string UniqueSheetName(string classCode, HashSet<string> used)
    {
        // ClosedXML's helper replaces characters Excel forbids with a space. A blank or whitespace
        // class code falls back to "Class".
        var baseName = XLHelper.CreateSafeSheetName(string.IsNullOrWhiteSpace(classCode) ? "Class" : classCode, ' ');

        // HashSet.Add returns false when the name is already taken, so the first class with a
        // given name keeps it unchanged.
        if (used.Add(baseName))
            return baseName;

        var i = 2;
        while (true)
        {
            var suffix = $" ({i})";
            // Names longer than 31 characters are not allowed, so the base is cut to make room for
            // the suffix. For example, a 29-character base plus " (2)" would be 33 long, so only
            // its first 27 characters are kept, giving 31.
            var candidate = (baseName.Length + suffix.Length <= 31)
                ? baseName + suffix
                : baseName[..(31 - suffix.Length)] + suffix;

            if (used.Add(candidate))
                return candidate;

            // Counting up from 2 means the third class sharing a name gets " (3)", and so on until
            // a free name is found.
            i++;
        }
    }
}
