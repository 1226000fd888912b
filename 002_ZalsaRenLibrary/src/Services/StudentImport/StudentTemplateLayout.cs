/*
 * Holds only constants, plus ColumnFor. Each TemplateWord pairs a stable key with English and
 * French text. The writer picks the text with In(language), and the reader recognises a header
 * caption with Matches. A caption, a label or a message therefore changes here and nowhere else.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Services.StudentImport;

/// <summary>
/// The single definition of where every cell lives on a student-enrollment workbook.
///
/// Both sides of the round-trip read this one class -- <see cref="StudentImportTemplateWriter"/>
/// when it lays a blank sheet out for a school, and <see cref="StudentTemplateWorkbookReader"/>
/// when it reads one back. They cannot drift apart, because they do not each carry their
/// own opinion of which column holds a date of birth.
///
/// Labels and captions are held in both supported languages (<see cref="Language"/>). A
/// workbook is PROTECTED, so only the body cells stay editable.
///
/// Layout -- one sheet per class:
///
/// <code>
/// row 1 :  class code | A-01
/// row 2 :  class name | Form 1A
/// row 3 :  academic yr| 2026-2027
/// row 4 :  school code| SCH-001
/// row 5 :  (blank)
///
/// row 6 :  First name | Last name | Sex  | Date of birth | Place of birth | Address | Unique identifier
/// row 7+:  data, until the first blank First-name cell
/// </code>
///
/// A class block is only fully usable while rows 1-4 and 6 stay exactly where they are. The
/// reader finds the columns by their caption, so their order within row 6 may change.
/// </summary>
internal static class StudentTemplateLayout
{
    // ---------------- Record metadata (rows 1-4, column B) ----------------

    public const int ClassCodeRow = 1;
    /// <summary>
    /// Rows 1 to 4 must stay where they are, because the reader takes column 2 of each by row
    /// number and never checks the label beside it.
    /// </summary>
    public const int ClassNameRow = 2;
    public const int AcademicYearRow = 3;
    /// <summary>
    /// The school code is written here, but the reader takes back only the class code, class name
    /// and academic year.
    /// </summary>
    public const int SchoolCodeRow = 4;

    /// <summary>
    /// Only the writer uses these labels. The reader finds metadata by row, so rewording a label
    /// does not affect reading.
    /// </summary>
    public static readonly TemplateWord ClassCodeLabel = new("ClassCode", "Class code", "Code de la classe");
    public static readonly TemplateWord ClassNameLabel = new("ClassName", "Class", "Classe");
    /// <summary>
    /// The academic year is written as the caller passes it, and the reader returns it unchanged
    /// apart from trimming.
    /// </summary>
    public static readonly TemplateWord AcademicYearLabel = new("AcademicYear", "Academic year", "Année scolaire");
    public static readonly TemplateWord SchoolCodeLabel = new("SchoolCode", "School code", "Code de l'établissement");

    // ---------------- The table ----------------

    public const int HeaderRow = 6;
    /// <summary>
    /// Reading starts here, directly under the header. The writer's two example rows occupy this
    /// row and the next.
    /// </summary>
    public const int FirstDataRow = 7;

    /// <summary>
    /// Deep enough for any realistic class: 500 students. Protection and validation cover the
    /// ROWS as well as the columns, so the grid needs an end.
    /// </summary>
    public const int LastDataRow = 506;

    /// <summary>
    /// The column names as the schema knows them. The reader keys the columns it found by
    /// these names rather than by position.
    /// </summary>
    public const string ColFirstName = "FirstName";
    public const string ColLastName = "LastName";
    public const string ColGender = "Gender";
    public const string ColDateOfBirth = "DateOfBirth";
    public const string ColPlaceOfBirth = "PlaceOfBirth";
    public const string ColAddress = "Address";
    /// <summary>
    /// The key of the unique-identifier column, matching
    /// <see cref="StudentTemplateRow.GovUniqueIdentifier"/>.
    /// </summary>
    public const string ColGovId = "GovUniqueIdentifier";

    // Positions, for the ClosedXML writer. Kept next to the names so they cannot disagree.
    public const int FirstNameCol = 1;
    public const int LastNameCol = 2;
    public const int GenderCol = 3;
    public const int DateOfBirthCol = 4;
    public const int PlaceCol = 5;
    public const int AddressCol = 6;
    /// <summary>
    /// These positions must follow the order of Columns. The writer fills the header by array index
    /// but places the validations and example values by these numbers. Reordering one without the
    /// other puts the dropdown under the wrong caption.
    /// </summary>
    public const int GovIdCol = 7;

    /// <summary>
    /// ISO 8601. It is unambiguous and sorts correctly as text, and more importantly it is the
    /// SAME text a school is instructed to type -- so what they see and what we parse agree.
    /// </summary>
    public const string DateFormat = "yyyy-mm-dd";
    /// <summary>
    /// This is the .NET pattern for the same shape. Here MM is month and mm would mean minutes,
    /// which is why it cannot share the Excel format string.
    /// </summary>
    public const string DateParseFormat = "yyyy-MM-dd";

    /// <summary>
    /// The columns as ONE bilingual source -- the header is written from this, the reader
    /// finds which column it is holding by matching a caption against it, and the key is
    /// what the rows are read by. The keys are the file format and must never change.
    /// </summary>
    public static readonly TemplateWord[] Columns =
    {
        new(ColFirstName, "First name", "Prénom"),
        new(ColLastName, "Last name", "Nom"),
        new(ColGender, "Sex", "Sexe"),
        new(ColDateOfBirth, "Date of birth", "Date de naissance"),
        new(ColPlaceOfBirth, "Place of birth", "Lieu de naissance"),
        new(ColAddress, "Address", "Adresse"),
        new(ColGovId, "Unique identifier", "Identifiant unique"),
    };

    /// <summary>
    /// The column a header caption names, whichever language wrote it, or null when it names
    /// none of them.
    /// </summary>
    public static TemplateWord? ColumnFor(string header) =>
        Array.Find(Columns, column => column.Matches(header));

    // ---------------- The two sides of the Gender cell ----------------

    /// <summary>
    /// The values the school picks from the Sex dropdown.
    /// </summary>
    public static readonly TemplateWord Male = new("Male", "Male", "Masculin");
    /// <summary>
    /// Both captions of the sheet's language go into the dropdown's list string, so neither may
    /// contain a comma.
    /// </summary>
    public static readonly TemplateWord Female = new("Female", "Female", "Féminin");

    // Error bubbles shown by the data validation on the Sex and date-of-birth columns.
    public static readonly TemplateWord BadSexTitle = new("Invalid gender", "Invalid sex", "Sexe non valable");
    /// <summary>
    /// The first argument is the key. The writer shows the en or fr text, chosen through
    /// In(language).
    /// </summary>
    public static readonly TemplateWord BadSexMessage = new(
        "Choose Male or Female.",
        "Choose one of the two values offered.",
        "Choisissez l'une des deux valeurs proposées.");

    public static readonly TemplateWord BadDateTitle = new(
        "Check the date of birth",
        "Check the date of birth",
        "Vérifiez la date de naissance");
    /// <summary>
    /// The French message spells the format with French letters for year, month and day, but the
    /// cell format and the parser are the same in both languages.
    /// </summary>
    public static readonly TemplateWord BadDateMessage = new(
        "Enter a real date, formatted yyyy-mm-dd.",
        "Enter a real date, written yyyy-mm-dd.",
        "Saisissez une date réelle, au format aaaa-mm-jj.");
}
