/*
 * Writes a school's teaching structure to the workbook SubjectStructureReader reads back: the
 * About sheet naming the school, then the six numbered sheets with the headings of
 * SubjectStructureWorkbook in row 1 and one row per item from row 2. Codes refer across sheets;
 * Active is written as "yes" or "no".
 */
using ClosedXML.Excel;
using ZalsaRen.Library.Services.DataTransfer;

namespace ZalsaRen.Windows.Services.StructureTransfer;

public sealed class SubjectStructureWriter
{
	/// <summary>
	/// Builds the whole workbook in memory and saves it once at the end, so nothing is written to
	/// filePath if any step before SaveAs throws. The About sheet is added first, so it opens as
	/// the first sheet, followed by the six data sheets in a fixed order.
	/// </summary>
	public void Write(SubjectStructure structure, string filePath, string schoolName)
	{
		using var book = new XLWorkbook();

		var about = book.Worksheets.Add(SubjectStructureWorkbook.AboutSheet);
		about.Cell(1, 1).Value = schoolName;
		about.Cell(1, 1).Style.Font.Bold = true;
		// The About lines start at row 3, leaving row 2 blank under the bold school name.
		for (var i = 0; i < SubjectStructureWorkbook.AboutLines.Length; i++)
			about.Cell(i + 3, 1).Value = SubjectStructureWorkbook.AboutLines[i];

		// Each row array is filled by position, so its values must follow the same order as that
		// sheet's Headers; reordering one without the other shifts data under the wrong heading.
		Sheet(book, SubjectStructureWorkbook.DepartmentsSheet, SubjectStructureWorkbook.Department.Headers,
			structure.Departments.Select(d => new object?[] { d.Code, d.Name, d.Details, Yes(d.IsActive) }));
		Sheet(book, SubjectStructureWorkbook.CategoriesSheet, SubjectStructureWorkbook.Category.Headers,
			structure.Categories.Select(c => new object?[] { c.Name, c.Order }));
		Sheet(book, SubjectStructureWorkbook.OptionsSheet, SubjectStructureWorkbook.Option.Headers,
			structure.Options.Select(o => new object?[] { o.Code, o.Name, o.DepartmentCode, Yes(o.IsActive) }));
		Sheet(book, SubjectStructureWorkbook.ClassesSheet, SubjectStructureWorkbook.Class.Headers,
			structure.Classes.Select(c => new object?[] { c.Code, c.Name, c.OptionCode, Yes(c.IsActive) }));
		Sheet(book, SubjectStructureWorkbook.SubjectsSheet, SubjectStructureWorkbook.Subject.Headers,
			structure.Subjects.Select(s => new object?[]
				{ s.Code, s.Title, s.OptionCode, s.CategoryName, s.GceCode, s.Coefficient, s.TotalMark, Yes(s.IsActive) }));
		Sheet(book, SubjectStructureWorkbook.RegistrationsSheet, SubjectStructureWorkbook.Registration.Headers,
			structure.Registrations.Select(r => new object?[]
				{ r.ClassCode, r.SubjectCode, r.CategoryName, r.Coefficient, r.TotalMark, Yes(r.IsActive) }));

		book.SaveAs(filePath);
	}

	/// <summary>
	/// Writes the bold headings in HeaderRow and then one row per item from FirstDataRow. An empty
	/// item sequence leaves a sheet holding only its headings.
	/// </summary>
	private static void Sheet(XLWorkbook book, string name, string[] headers, IEnumerable<object?[]> rows)
	{
		var sheet = book.Worksheets.Add(name);
		for (var c = 0; c < headers.Length; c++)
		{
			sheet.Cell(SubjectStructureWorkbook.HeaderRow, c + 1).Value = headers[c];
			sheet.Cell(SubjectStructureWorkbook.HeaderRow, c + 1).Style.Font.Bold = true;
		}

		var row = SubjectStructureWorkbook.FirstDataRow;
		foreach (var values in rows)
		{
			for (var c = 0; c < values.Length; c++)
				sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
			row++;
		}
		// Column widths are fitted after all rows are written, so they account for the longest
		// value as well as the heading.
		sheet.Columns().AdjustToContents();
	}

	private static string Yes(bool value) => value ? "yes" : "no";
}
