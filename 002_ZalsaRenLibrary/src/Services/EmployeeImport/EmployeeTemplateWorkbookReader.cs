/*
 * Turns a filled template back into rows of text, from either a path or a stream; both open a
 * ClosedXML workbook and hand it to one private read. The sheet is picked by title, then by header
 * content, and columns are located from the header row, so reordered or translated headers still
 * read. Rows are read downward from FirstDataRow until the first blank first name. Values come
 * back trimmed, with blanks as null and gender normalised, while departments and employment types
 * stay unresolved text.
 */
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Services.EmployeeImport
{
    /// <summary>
    /// Reads the filled employee-import workbook. The sheet is found by its title in any of
    /// its languages, or else as the first sheet whose header row has a first-name column.
    /// </summary>
    public sealed class EmployeeTemplateWorkbookReader
    {
        public List<EmployeeTemplateRow> Read(string filePath)
        {
            // A missing file is reported with its path before ClosedXML is asked to open it.
            if (!System.IO.File.Exists(filePath))
                throw new System.IO.FileNotFoundException($"Workbook not found: {filePath}", filePath);

            using var workbook = new XLWorkbook(filePath);
            return Read(workbook);
        }

        /// <summary>Same read, off a stream — so an imported workbook needs no file of its own on disk.</summary>
        public List<EmployeeTemplateRow> Read(System.IO.Stream source)
        {
            using var workbook = new XLWorkbook(source);
            return Read(workbook);
        }

        private static List<EmployeeTemplateRow> Read(XLWorkbook workbook)
        {
            var ws = workbook.Worksheets.FirstOrDefault(s => EmployeeTemplateLayout.SheetTitle.Matches(s.Name))
                     // A renamed sheet is still found by its header row.
                     ?? workbook.Worksheets.FirstOrDefault(HasFirstNameHeader)
                     ?? throw new ImportTemplateException(ImportTemplateProblem.NoSheet);
            // Only the first-name column is required; any other missing header just leaves that
            // field empty on every row.
            var colByHeader = BuildHeaderMap(ws);

            if (!colByHeader.TryGetValue(EmployeeTemplateLayout.ColFirstName, out var fnCol))
                throw new ImportTemplateException(ImportTemplateProblem.MissingNameColumn);

            var rows = new List<EmployeeTemplateRow>();
            var r = EmployeeTemplateLayout.FirstDataRow;
            while (true)
            {
                var firstName = ws.Cell(r, fnCol).GetString().Trim();
                // The loop ends at the first row whose first name is blank, so rows below a gap
                // are not read. An untouched template yields just its two example rows.
                if (string.IsNullOrWhiteSpace(firstName)) break;

                rows.Add(new EmployeeTemplateRow
                {
                    ExcelRow = r,
                    FirstName = firstName,
                    LastName = NullIfBlank(GetString(ws, r, colByHeader, EmployeeTemplateLayout.ColLastName)),
                    // Normalised here, once, so nothing downstream has to hold two spellings
                    // of the same gender.
                    Gender = NormalizeGender(GetString(ws, r, colByHeader, EmployeeTemplateLayout.ColGender)),
                    Email = NullIfBlank(GetString(ws, r, colByHeader, EmployeeTemplateLayout.ColEmail)),
                    Telephone = NullIfBlank(GetString(ws, r, colByHeader, EmployeeTemplateLayout.ColTelephone)),
                    Department = NullIfBlank(GetString(ws, r, colByHeader, EmployeeTemplateLayout.ColDepartment)),
                    EmploymentType = NullIfBlank(GetString(ws, r, colByHeader, EmployeeTemplateLayout.ColEmploymentType)),
                });
                r++;
            }
            return rows;
        }

        private static bool HasFirstNameHeader(IXLWorksheet ws) =>
            BuildHeaderMap(ws).ContainsKey(EmployeeTemplateLayout.ColFirstName);

        private static Dictionary<string, int> BuildHeaderMap(IXLWorksheet ws)
        {
            var map = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var cell in ws.Row(EmployeeTemplateLayout.HeaderRow).CellsUsed())
            {
                // Recognised in any language, stored under the one key the rest of the reader
                // matches every field on. An unknown header is left out — the cell simply is not read.
                var column = EmployeeTemplateLayout.ColumnFor(cell.GetString());
                // If two headers map to the same key, the later cell written to the map wins.
                if (column != null) map[column.Key] = cell.Address.ColumnNumber;
            }
            return map;
        }

        /// <summary>
        /// When Genders.Store returns null, the text is kept as typed, trimmed.
        /// </summary>
        private static string? NormalizeGender(string? raw) =>
            Models.Genders.Store(raw) ?? raw?.Trim();

        /// <summary>
        /// An absent column reads as an empty string instead of throwing, which NullIfBlank then
        /// turns into null.
        /// </summary>
        private static string GetString(IXLWorksheet ws, int row, Dictionary<string, int> colByHeader, string header) =>
            colByHeader.TryGetValue(header, out var col) ? ws.Cell(row, col).GetString().Trim() : string.Empty;

        /// <summary>
        /// No trim here, since GetString has already trimmed the text.
        /// </summary>
        private static string? NullIfBlank(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
