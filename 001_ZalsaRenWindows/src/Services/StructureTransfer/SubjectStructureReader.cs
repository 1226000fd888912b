/*
 * Reads the six structure sheets of a workbook into one SubjectStructure, collecting every
 * unreadable row as a StructureProblem instead of stopping. Read opens the file once and calls one
 * reader per sheet in sheet order, all appending to the same problem list, so problems come out
 * grouped by sheet. Each per-sheet method hands ReadSheet a lambda that fetches cells by heading
 * text and reports through a note callback. ReadSheet maps headings to columns, skips blank rows,
 * and keeps a row only if the lambda returned it without noting anything.
 */
using ClosedXML.Excel;
using ZalsaRen.Library.Services.DataTransfer;
using System.Globalization;

namespace ZalsaRen.Windows.Services.StructureTransfer;

/// <summary>
/// What <see cref="SubjectStructureReader.Read"/> produced, and what it could not read.
/// </summary>
/// <param name="Structure">The rows that read cleanly.</param>
/// <param name="Problems">Rows that were skipped and the sheet and number they were on.</param>
public sealed record StructureReadResult(SubjectStructure Structure, IReadOnlyList<StructureProblem> Problems)
{
	public bool HasProblems => Problems.Count > 0;
}

/// <summary>
/// Reads the structure workbook by the sheets' headings.
/// </summary>
public sealed class SubjectStructureReader
{
	/// <summary>Reads one row. Rows missing a code or a name are reported and left out.</summary>
	private delegate T? RowReader<T>(Func<string, string> cell, Action<string> note) where T : class;

	public StructureReadResult Read(string filePath)
	{
		// A missing file is the one case that throws rather than being reported, since none of its
		// sheets could be read.
		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException("Structure workbook not found: " + filePath, filePath);
		}

		using var book = new XLWorkbook(filePath);
		var problems = new List<StructureProblem>();

		var structure = new SubjectStructure
		{
			Departments = ReadDepartments(book, problems),
			Categories = ReadCategories(book, problems),
			Options = ReadOptions(book, problems),
			Classes = ReadClasses(book, problems),
			Subjects = ReadSubjects(book, problems),
			Registrations = ReadRegistrations(book, problems),
		};
		return new StructureReadResult(structure, problems);
	}

	private static List<StructureDepartment> ReadDepartments(XLWorkbook book, List<StructureProblem> problems)
		=> ReadSheet(book, SubjectStructureWorkbook.DepartmentsSheet, SubjectStructureWorkbook.Department.Headers,
			problems, (cell, note) =>
			{
				var code = cell(SubjectStructureWorkbook.Department.Code);
				var name = cell(SubjectStructureWorkbook.Department.Name);
				// Checks run in column order and stop at the first empty value. A row with both
				// code and name blank therefore yields one problem, naming the code.
				if (!Required(code, SubjectStructureWorkbook.Department.Code, note)) { return null; }
				if (!Required(name, SubjectStructureWorkbook.Department.Name, note)) { return null; }
				return new StructureDepartment(code, name,
					NullIfBlank(cell(SubjectStructureWorkbook.Department.Details)),
					Truth(cell(SubjectStructureWorkbook.Department.Active)));
			});

	private static List<StructureCategory> ReadCategories(XLWorkbook book, List<StructureProblem> problems)
		=> ReadSheet(book, SubjectStructureWorkbook.CategoriesSheet, SubjectStructureWorkbook.Category.Headers,
			problems, (cell, note) =>
			{
				var name = cell(SubjectStructureWorkbook.Category.Name);
				if (!Required(name, SubjectStructureWorkbook.Category.Name, note)) { return null; }
				// A blank or unreadable order falls back to 1, so several categories without an
				// order all share position 1.
				return new StructureCategory(name, Number(cell(SubjectStructureWorkbook.Category.Order)) ?? 1);
			});

	private static List<StructureOption> ReadOptions(XLWorkbook book, List<StructureProblem> problems)
		=> ReadSheet(book, SubjectStructureWorkbook.OptionsSheet, SubjectStructureWorkbook.Option.Headers,
			problems, (cell, note) =>
			{
				var code = cell(SubjectStructureWorkbook.Option.Code);
				var name = cell(SubjectStructureWorkbook.Option.Name);
				var department = cell(SubjectStructureWorkbook.Option.Department);
				if (!Required(code, SubjectStructureWorkbook.Option.Code, note)) { return null; }
				if (!Required(name, SubjectStructureWorkbook.Option.Name, note)) { return null; }
				if (!Required(department, SubjectStructureWorkbook.Option.Department, note)) { return null; }
				return new StructureOption(code, name, department,
					Truth(cell(SubjectStructureWorkbook.Option.Active)));
			});

	private static List<StructureClass> ReadClasses(XLWorkbook book, List<StructureProblem> problems)
		=> ReadSheet(book, SubjectStructureWorkbook.ClassesSheet, SubjectStructureWorkbook.Class.Headers,
			problems, (cell, note) =>
			{
				var code = cell(SubjectStructureWorkbook.Class.Code);
				var name = cell(SubjectStructureWorkbook.Class.Name);
				var option = cell(SubjectStructureWorkbook.Class.Option);
				if (!Required(code, SubjectStructureWorkbook.Class.Code, note)) { return null; }
				if (!Required(name, SubjectStructureWorkbook.Class.Name, note)) { return null; }
				if (!Required(option, SubjectStructureWorkbook.Class.Option, note)) { return null; }
				return new StructureClass(code, name, option,
					Truth(cell(SubjectStructureWorkbook.Class.Active)));
			});

	private static List<StructureSubject> ReadSubjects(XLWorkbook book, List<StructureProblem> problems)
		=> ReadSheet(book, SubjectStructureWorkbook.SubjectsSheet, SubjectStructureWorkbook.Subject.Headers,
			problems, (cell, note) =>
			{
				var code = cell(SubjectStructureWorkbook.Subject.Code);
				var title = cell(SubjectStructureWorkbook.Subject.Title);
				var option = cell(SubjectStructureWorkbook.Subject.Option);
				if (!Required(code, SubjectStructureWorkbook.Subject.Code, note)) { return null; }
				if (!Required(title, SubjectStructureWorkbook.Subject.Title, note)) { return null; }
				if (!Required(option, SubjectStructureWorkbook.Subject.Option, note)) { return null; }
				// The coefficient falls back to 1 when blank or unreadable. The total stays null
				// in that case, so "not given" and a written 0 remain distinct.
				return new StructureSubject(code, title, option,
					NullIfBlank(cell(SubjectStructureWorkbook.Subject.Category)),
					NullIfBlank(cell(SubjectStructureWorkbook.Subject.Gce)),
					Number(cell(SubjectStructureWorkbook.Subject.Coefficient)) ?? 1,
					Number(cell(SubjectStructureWorkbook.Subject.Total)),
					Truth(cell(SubjectStructureWorkbook.Subject.Active)));
			});

	private static List<StructureRegistration> ReadRegistrations(XLWorkbook book, List<StructureProblem> problems)
		=> ReadSheet(book, SubjectStructureWorkbook.RegistrationsSheet, SubjectStructureWorkbook.Registration.Headers,
			problems, (cell, note) =>
			{
				var clazz = cell(SubjectStructureWorkbook.Registration.Class);
				var subject = cell(SubjectStructureWorkbook.Registration.Subject);
				if (!Required(clazz, SubjectStructureWorkbook.Registration.Class, note)) { return null; }
				if (!Required(subject, SubjectStructureWorkbook.Registration.Subject, note)) { return null; }
				return new StructureRegistration(clazz, subject,
					NullIfBlank(cell(SubjectStructureWorkbook.Registration.Category)),
					Number(cell(SubjectStructureWorkbook.Registration.Coefficient)) ?? 1,
					Number(cell(SubjectStructureWorkbook.Registration.Total)),
					Truth(cell(SubjectStructureWorkbook.Registration.Active)));
			});

	/// <summary>
	/// One sheet. Columns are found by heading; a sheet with missing headings is reported
	/// once per heading rather than once per row.
	/// </summary>
	private static List<T> ReadSheet<T>(
		XLWorkbook book,
		string sheetName,
		string[] headers,
		List<StructureProblem> problems,
		RowReader<T> readRow)
		where T : class
	{
		var results = new List<T>();
		// A missing sheet is recorded at row 0, since none of its rows exist, and contributes an
		// empty list; the other sheets are still read.
		if (!book.Worksheets.TryGetWorksheet(sheetName, out var sheet))
		{
			problems.Add(new StructureProblem(sheetName, 0, "this sheet is missing from the file"));
			return results;
		}

		// Headings match regardless of case and surrounding spaces, so "department CODE " finds
		// the Department code column. If a heading appears twice, the rightmost column wins,
		// because later cells overwrite earlier ones.
		var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var cell in sheet.Row(SubjectStructureWorkbook.HeaderRow).CellsUsed())
		{
			var heading = cell.GetString().Trim();
			if (heading.Length > 0)
			{
				columns[heading] = cell.Address.ColumnNumber;
			}
		}

		// Every expected heading must be present, even for columns whose cells may be blank. A
		// sheet lacking any of them is skipped whole, after one problem for each absent heading.
		var missing = headers.Where(h => !columns.ContainsKey(h)).ToList();
		foreach (var heading in missing)
		{
			problems.Add(new StructureProblem(sheetName, SubjectStructureWorkbook.HeaderRow,
				"no \"" + heading + "\" column"));
		}
		if (missing.Count > 0)
		{
			return results;
		}

		// An empty sheet has no last used row, and 0 keeps the loop from running.
		var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
		for (var number = SubjectStructureWorkbook.FirstDataRow; number <= lastRow; number++)
		{
			// Rows where every expected column is blank are treated as spacers and skipped without
			// a problem.
			if (headers.All(h => CellText(sheet, columns, number, h).Length == 0))
			{
				continue;
			}

			// noted records whether the reader raised any message for this row. A noted row is
			// dropped even if the reader still returned an object.
			var noted = false;
			Action<string> note = message =>
			{
				problems.Add(new StructureProblem(sheetName, number, message));
				noted = true;
			};

			// Both lambdas capture the loop variable number. This works because they are only
			// called during the current iteration, before number advances.
			var row = readRow(heading => CellText(sheet, columns, number, heading), note);
			if (row is not null && !noted)
			{
				results.Add(row);
			}
		}

		return results;
	}

	private static string CellText(IXLWorksheet sheet, Dictionary<string, int> columns, int row, string heading)
	{
		if (!columns.TryGetValue(heading, out var column))
		{
			return string.Empty;
		}
		// Every value is trimmed, so a cell holding only spaces reads as empty everywhere
		// downstream.
		return sheet.Cell(row, column).GetString().Trim();
	}

	private static bool Required(string value, string column, Action<string> note)
	{
		// Cells arrive trimmed, so a cell of only spaces fails here too. An empty Class code gives
		// the note "Class code is empty".
		if (value.Length > 0) { return true; }
		note(column + " is empty");
		return false;
	}

	private static string? NullIfBlank(string value) => value.Length == 0 ? null : value;

	/// <summary>
	/// Coefficients and mark limits as written. A blank cell and a bad one are both
	/// "not given".
	/// </summary>
	private static int? Number(string value)
	{
		if (value.Length == 0) { return null; }
		// The Integer style accepts a sign and surrounding spaces, so "-3" reads as -3 here.
		if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
		{
			return whole;
		}
		// Decimals are tried in the invariant culture first, then in the current one, so "2,5"
		// still reads as 2.5 where the comma is the decimal mark. Math.Round rounds halves to
		// even: 2.5 gives 2 and 3.5 gives 4. Text such as "abc" gives null.
		return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
			|| double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
			? (int)Math.Round(number)
			: null;
	}

	/// <summary>
	/// A blank cell counts as active, so a row with an empty Active column is kept active. Any word
	/// outside the list, such as "no" or "0", counts as inactive.
	/// </summary>
	private static bool Truth(string value) => value.Trim().ToLowerInvariant() switch
	{
		"yes" or "oui" or "true" or "active" or "1" or "y" or "" => true,
		_ => false,
	};
}
