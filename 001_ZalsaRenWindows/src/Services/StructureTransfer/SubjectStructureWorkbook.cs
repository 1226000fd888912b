/*
 * Names the sheets and column headings that SubjectStructureReader looks up, along with the text
 * of an explanatory About sheet. Sheet names carry a numeric prefix in the order the tables depend
 * on each other. Each nested class lists the headings of one sheet, and its Headers array is the
 * full set of columns the reader requires. Where one sheet refers to another, the heading text is
 * identical on both: "Department code", "Option code", "Class code", "Subject code" and "Category
 * name".
 */
namespace ZalsaRen.Windows.Services.StructureTransfer;

/// <summary>
/// The workbook that describes a school's teaching structure: its departments and options,
/// its classes, its subjects, and which subjects each class takes.
/// </summary>
public static class SubjectStructureWorkbook
{
	public const string AboutSheet = "About";
	public const string DepartmentsSheet = "1 Departments";
	public const string CategoriesSheet = "2 Subject categories";
	public const string OptionsSheet = "3 Options";
	public const string ClassesSheet = "4 Classes";
	public const string SubjectsSheet = "5 Subjects";
	public const string RegistrationsSheet = "6 Subject registrations";

	/// <summary>
	/// The reader takes headings from this row and reads data from FirstDataRow to the last used
	/// row, so any row between the two would be read as neither.
	/// </summary>
	public const int HeaderRow = 1;
	public const int FirstDataRow = 2;

	/// <summary>
	/// The "About" sheet: what the file is, and what importing it does.
	/// </summary>
	public static readonly string[] AboutLines =
	[
		"This workbook describes a school's teaching structure: its departments and options,",
		"its classes, its subjects, and which subjects each class takes.",
		"",
		"It is meant to be imported by another school, under Settings → School data, so that a",
		"school with sixty classes does not have to register every subject by hand.",
		"",
		"How it fits together",
		"  • Every sheet is one table, and the sheets are numbered in the order they depend on",
		"    each other. An option names its department; a class names its option; a subject",
		"    registration names its class and its subject.",
		"  • Rows refer to each other by CODE, never by a number. Codes are what a school reads",
		"    and types, and they are what makes this file usable by a school that has never seen",
		"    the one that wrote it.",
		"  • You may edit this file in Excel: add rows, delete the classes you do not want, change",
		"    a coefficient. Keep the column headings as they are — they are how the rows are read.",
		"",
		"What happens on import",
		"  • Anything the receiving school already has, matched by code, is used as it stands and",
		"    is never changed. Only what is missing is created.",
		"  • Importing the same file twice therefore adds nothing the second time.",
		"",
		"There are no students, no staff and no money in this file.",
	];

	/// <summary>
	/// Departments come first: options name them by code.
	/// </summary>
	public static class Department
	{
		public const string Code = "Department code";
		public const string Name = "Department name";
		public const string Details = "Details";
		public const string Active = "Active";

		/// <summary>
		/// Every heading here must exist on the sheet, including Details. Details may be blank in
		/// every row, and is then read as null.
		/// </summary>
		public static readonly string[] Headers = [Code, Name, Details, Active];
	}

	public static class Category
	{
		public const string Name = "Category name";
		public const string Order = "Order";

		/// <summary>
		/// A blank Order is read as 1.
		/// </summary>
		public static readonly string[] Headers = [Name, Order];
	}

	public static class Option
	{
		public const string Code = "Option code";
		public const string Name = "Option name";
		public const string Department = "Department code";
		public const string Active = "Active";

		/// <summary>
		/// Department reuses the text of Department.Code, which is how an option points at its
		/// department.
		/// </summary>
		public static readonly string[] Headers = [Code, Name, Department, Active];
	}

	public static class Class
	{
		public const string Code = "Class code";
		public const string Name = "Class name";
		public const string Option = "Option code";
		public const string Active = "Active";

		/// <summary>
		/// Option matches the Option sheet's Code heading, so a class names its option under the
		/// same heading.
		/// </summary>
		public static readonly string[] Headers = [Code, Name, Option, Active];
	}

	/// <remarks>
	/// A subject is offered within one option.
	/// </remarks>
	public static class Subject
	{
		public const string Code = "Subject code";
		public const string Title = "Subject title";
		public const string Option = "Option code";
		public const string Category = "Category name";
		public const string Gce = "GCE code";
		public const string Coefficient = "Coefficient";
		public const string Total = "Total mark";
		public const string Active = "Active";

		/// <summary>
		/// As on registrations, a blank Coefficient reads as 1 and a blank Total mark as not given.
		/// A blank Category name or GCE code becomes null.
		/// </summary>
		public static readonly string[] Headers =
		[
			Code, Title, Option, Category, Gce, Coefficient, Total, Active,
		];
	}

	/// <remarks>
	/// Coefficient and total are also given on the registration, so that one class may weight
	/// or mark a subject differently from another. A blank coefficient is read as 1; a blank
	/// total is read as not given.
	/// </remarks>
	public static class Registration
	{
		public const string Class = "Class code";
		public const string Subject = "Subject code";
		public const string Category = "Category name";
		public const string Coefficient = "Coefficient";
		public const string Total = "Total mark";
		public const string Active = "Active";

		/// <summary>
		/// A registration is kept only when both Class code and Subject code are filled; Category
		/// name may be blank.
		/// </summary>
		public static readonly string[] Headers =
		[
			Class, Subject, Category, Coefficient, Total, Active,
		];
	}
}
