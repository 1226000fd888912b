/*
 * Produces two ClosedXML workbooks: the fill-in template and the credentials hand-back sheet, each
 * saved either to a path or to a stream. Each public pair builds its workbook in a private method
 * and disposes it after saving. The template build writes the hidden lookup lists first, then the
 * labels, the header, and an unlocked entry block with three list validations. It then adds two
 * example rows, a frozen header and a filter, and applies sheet protection last. Every position
 * comes from EmployeeTemplateLayout, which the reader also uses, so the two stay in step only
 * while both go through it.
 */
using System.Collections.Generic;
using ClosedXML.Excel;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.EmployeeImport
{
    /// <summary>
    /// Writes the employee-import workbook: a sheet a human fills in, plus a hidden
    /// <see cref="EmployeeTemplateLayout.LookupSheetName"/> sheet the dropdowns read from.
    /// </summary>
    public sealed class EmployeeImportTemplateWriter
    {
        public void Write(string filePath, IReadOnlyList<Department> departments,
            string academicYear, string schoolCode, Language language = Language.English)
        {
            using var workbook = Build(departments, academicYear, schoolCode, language);
            workbook.SaveAs(filePath);
        }

        /// <summary>Same workbook, onto a stream — for an upload, where there is no file to name.</summary>
        public void Write(System.IO.Stream destination, IReadOnlyList<Department> departments,
            string academicYear, string schoolCode, Language language = Language.English)
        {
            // Only the workbook is disposed here; the stream passed in is left open for the
            // caller.
            using var workbook = Build(departments, academicYear, schoolCode, language);
            workbook.SaveAs(destination);
        }

        private static XLWorkbook Build(IReadOnlyList<Department> departments,
            string academicYear, string schoolCode, Language language)
        {
            var workbook = new XLWorkbook();
            // The main sheet is titled in the chosen language; a title match on this word is what
            // the reader tries first.
            var ws = workbook.Worksheets.Add(EmployeeTemplateLayout.SheetTitle.In(language));
            // The lookup sheet keeps a fixed, untranslated name, so the range references held by
            // the dropdowns are the same whatever the language.
            var lookup = workbook.Worksheets.Add(EmployeeTemplateLayout.LookupSheetName);

            // ── Lookup sheet first: the validation ranges below point INTO it ──
            // Its own column per list, so the department dropdown offers departments and
            // the employment-type dropdown offers employment types.
            lookup.Cell(1, EmployeeTemplateLayout.LookupDepartmentCol).Value = EmployeeTemplateLayout.DepartmentsHeading.In(language);
            lookup.Cell(1, EmployeeTemplateLayout.LookupEmploymentTypeCol).Value = EmployeeTemplateLayout.EmploymentTypesHeading.In(language);
            // Row 1 of each lookup column is its heading, so list entry i sits in row i + 2. With
            // three departments they fill rows 2 to 4.
            for (var i = 0; i < departments.Count; i++)
                lookup.Cell(i + 2, EmployeeTemplateLayout.LookupDepartmentCol).Value = departments[i].DepartmentName;
            for (var i = 0; i < EmployeeTemplateLayout.EmploymentTypes.Count; i++)
                lookup.Cell(i + 2, EmployeeTemplateLayout.LookupEmploymentTypeCol).Value =
                    EmployeeTemplateLayout.EmploymentTypes[i].Word.In(language);
            // A reference list, not something the person needs to see.
            lookup.Hide();

            // ── School code and academic year: a label column and a value column ──
            ws.Cell(EmployeeTemplateLayout.SchoolCodeRow, 1).Value = EmployeeTemplateLayout.SchoolCodeLabel.In(language);
            // The school code and academic year are written as given; the reader does not read
            // them back.
            ws.Cell(EmployeeTemplateLayout.SchoolCodeRow, 2).Value = schoolCode;
            ws.Cell(EmployeeTemplateLayout.AcademicYearRow, 1).Value = EmployeeTemplateLayout.AcademicYearLabel.In(language);
            ws.Cell(EmployeeTemplateLayout.AcademicYearRow, 2).Value = academicYear;
            ws.Range(EmployeeTemplateLayout.SchoolCodeRow, 1, EmployeeTemplateLayout.AcademicYearRow, 1)
              .Style.Font.SetBold();

            // ── Header row ─────────────────────────────────────────────
            for (var i = 0; i < EmployeeTemplateLayout.Columns.Length; i++)
                ws.Cell(EmployeeTemplateLayout.HeaderRow, i + 1).Value = EmployeeTemplateLayout.Columns[i].In(language);

            var headerRow = ws.Range(
                EmployeeTemplateLayout.HeaderRow, 1,
                EmployeeTemplateLayout.HeaderRow, EmployeeTemplateLayout.Columns.Length);
            headerRow.Style.Font.SetBold();
            headerRow.Style.Fill.SetBackgroundColor(XLColor.LightGray);

            // The data block is the only thing a person is meant to touch, so it is the only
            // thing that stays editable once the sheet is protected.
            var entry = ws.Range(
                EmployeeTemplateLayout.FirstDataRow, 1,
                EmployeeTemplateLayout.LastDataRow, EmployeeTemplateLayout.Columns.Length);
            // Cells start out locked, so once the sheet is protected only this block stays
            // editable. With the layout's values that is rows 5 to 504 in columns 1 to 7, or 500
            // entry rows.
            entry.Style.Protection.SetLocked(false);

            // The two words the gender column accepts, as the sheet spells them.
            var men = EmployeeTemplateLayout.Male.In(language);
            // The same localised words go into the validation list and the example rows, so an
            // example always passes the dropdown it sits in.
            var women = EmployeeTemplateLayout.Female.In(language);

            // Restricted to the two accepted values, so the sex cannot be spelled differently.
            var gender = entry.Column(EmployeeTemplateLayout.GenderCol).CreateDataValidation();
            // An inline list is written as one quoted, comma-separated string, so neither word may
            // contain a comma or a double quote.
            gender.List($"\"{men},{women}\"", inCellDropdown: true);
            gender.IgnoreBlanks = true;
            gender.ShowErrorMessage = true;
            // Stop rejects any other entry outright, unlike the department column's Warning, which
            // lets the person keep a value after the prompt.
            gender.ErrorStyle = XLErrorStyle.Stop;
            gender.ErrorTitle = EmployeeTemplateLayout.BadSexTitle.In(language);
            gender.ErrorMessage = EmployeeTemplateLayout.BadSexMessage.In(language);

            // ── Department dropdown ────────────────────────────────────
            if (departments.Count > 0)
            {
                // Rows 2 to Count + 1 of the lookup column hold exactly the departments. With no
                // departments the range would be empty, so the column gets no dropdown and accepts
                // any text.
                var deptRange = lookup.Range(2, EmployeeTemplateLayout.LookupDepartmentCol, departments.Count + 1, EmployeeTemplateLayout.LookupDepartmentCol);
                var dept = entry.Column(EmployeeTemplateLayout.DepartmentCol).CreateDataValidation();
                dept.List(deptRange, inCellDropdown: true);
                dept.IgnoreBlanks = true;
                dept.ShowErrorMessage = true;
                // Warning rather than Stop: a name not in the list can still be kept after the
                // message, which asks for the department to be created first or the cell left
                // blank.
                dept.ErrorStyle = XLErrorStyle.Warning;
                dept.ErrorTitle = EmployeeTemplateLayout.BadDepartmentTitle.In(language);
                dept.ErrorMessage = EmployeeTemplateLayout.BadDepartmentMessage.In(language);
            }

            // ── Employment-type dropdown ───────────────────────────────
            var employmentTypeRange = lookup.Range(
                2, EmployeeTemplateLayout.LookupEmploymentTypeCol,
                EmployeeTemplateLayout.EmploymentTypes.Count + 1, EmployeeTemplateLayout.LookupEmploymentTypeCol);
            // The employment types come from a fixed shared list rather than from the caller, so
            // this dropdown is always added.
            var employmentType = entry.Column(EmployeeTemplateLayout.EmploymentTypeCol).CreateDataValidation();
            employmentType.List(employmentTypeRange, inCellDropdown: true);
            employmentType.IgnoreBlanks = true;
            employmentType.ShowErrorMessage = true;
            employmentType.ErrorStyle = XLErrorStyle.Stop;
            employmentType.ErrorTitle = EmployeeTemplateLayout.BadEmploymentTypeTitle.In(language);
            employmentType.ErrorMessage = EmployeeTemplateLayout.BadEmploymentTypeMessage.In(language);

            // ── Phone numbers stay text, so Excel does not turn them into numbers ──
            ws.Range(EmployeeTemplateLayout.FirstDataRow, EmployeeTemplateLayout.TelephoneCol, EmployeeTemplateLayout.LastDataRow, EmployeeTemplateLayout.TelephoneCol)
              .Style.NumberFormat.Format = "@";

            // ── Example rows the user is expected to overwrite ──
            WriteExampleRow(ws, EmployeeTemplateLayout.FirstDataRow,
                "Grace", "Fon", women, "grace.fon@example.com", "677000001",
                departments.Count > 0 ? departments[0].DepartmentName : string.Empty,
                EmployeeTemplateLayout.EmploymentTypes[0].Word.In(language));
            // Both examples take the first department name, or a blank when there are none. The
            // second example reads EmploymentTypes[1], so the shared list must hold at least two
            // types. Left in place, these rows are read as real staff, since the reader starts at
            // FirstDataRow.
            WriteExampleRow(ws, EmployeeTemplateLayout.FirstDataRow + 1,
                "Emmanuel", "Ako", men, "emmanuel.ako@example.com", "677000002",
                departments.Count > 0 ? departments[0].DepartmentName : string.Empty,
                EmployeeTemplateLayout.EmploymentTypes[1].Word.In(language));

            // Freezing HeaderRow rows keeps rows 1 to 4 (labels, the empty row and the header) in
            // view while the entry block scrolls.
            ws.SheetView.FreezeRows(EmployeeTemplateLayout.HeaderRow);

            // The filter starts at the header row and covers the whole data block, not just the
            // rows already filled in.
            ws.Range(EmployeeTemplateLayout.HeaderRow, 1,
                    EmployeeTemplateLayout.LastDataRow, EmployeeTemplateLayout.Columns.Length)
              .SetAutoFilter();
            // Widths are fitted after the examples are in, so they size to the longer of header
            // and sample text. Column 4, the email column, is then set to a fixed width that
            // overrides the fit.
            ws.Columns(1, EmployeeTemplateLayout.Columns.Length).AdjustToContents();
            ws.Column(4).Width = 28; // email addresses can be long

            // Protected without a password: only the data block above stays editable.
            ws.Protect((XLSheetProtectionElements)57730);

            // The caller owns the returned workbook and must dispose it; both public Write methods
            // do so with using.
            return workbook;
        }

        /// <summary>
        /// The hand-back sheet: name, username and temporary password for every imported employee.
        /// </summary>
        public void WriteCredentials(string filePath, IReadOnlyList<EmployeeCredential> credentials, Language language = Language.English)
        {
            using var workbook = BuildCredentials(credentials, language);
            workbook.SaveAs(filePath);
        }

        /// <summary>Same report, onto a stream — for an upload, where there is no file to name.</summary>
        public void WriteCredentials(System.IO.Stream destination, IReadOnlyList<EmployeeCredential> credentials, Language language = Language.English)
        {
            using var workbook = BuildCredentials(credentials, language);
            workbook.SaveAs(destination);
        }

        /// <summary>
        /// One header row is written, then one row per credential from row 2 in list order. An
        /// empty list yields a sheet with only the header.
        /// </summary>
        private static XLWorkbook BuildCredentials(IReadOnlyList<EmployeeCredential> credentials, Language language)
        {
            var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add(EmployeeTemplateLayout.CredentialsTitle.In(language));

            ws.Cell(1, 1).Value = EmployeeTemplateLayout.CredentialName.In(language);
            ws.Cell(1, 2).Value = EmployeeTemplateLayout.CredentialUsername.In(language);
            ws.Cell(1, 3).Value = EmployeeTemplateLayout.CredentialPassword.In(language);
            ws.Cell(1, 4).Value = EmployeeTemplateLayout.CredentialEmail.In(language);

            var header = ws.Range(1, 1, 1, 4);
            header.Style.Font.SetBold();
            header.Style.Fill.SetBackgroundColor(XLColor.LightGray);

            for (var i = 0; i < credentials.Count; i++)
            {
                var row = i + 2;
                var c = credentials[i];
                ws.Cell(row, 1).Value = c.FullName;
                ws.Cell(row, 2).Value = c.UserName;
                ws.Cell(row, 3).SetValue(c.Password).Style.NumberFormat.Format = "@"; // kept as text
                // A missing email becomes an empty cell.
                ws.Cell(row, 4).Value = c.Email ?? string.Empty;
            }

            // Keeps the column headings in view while a long list of staff scrolls.
            ws.SheetView.FreezeRows(1);
            ws.Columns(1, 4).AdjustToContents();
            return workbook;
        }

        // Shown in a grey italic, so an example stands apart from something somebody typed.
        private static void WriteExampleRow(IXLWorksheet ws, int row,
            string firstName, string lastName, string gender, string email, string telephone,
            string department, string employmentType)
        {
            // Cells 1 to 7 are written by position and follow the order of
            // EmployeeTemplateLayout.Columns and the column constants; any reordering there must
            // be mirrored here.
            ws.Cell(row, 1).Value = firstName;
            ws.Cell(row, 2).Value = lastName;
            ws.Cell(row, 3).Value = gender;
            ws.Cell(row, 4).Value = email;
            // SetValue with a string stores the number as text, matching the text format already
            // set on this column.
            ws.Cell(row, 5).SetValue(telephone);
            ws.Cell(row, 6).Value = department;
            ws.Cell(row, 7).Value = employmentType;
            ws.Range(row, 1, row, EmployeeTemplateLayout.Columns.Length)
              .Style.Font.SetItalic().Font.SetFontColor(XLColor.Gray);
        }
    }
}
