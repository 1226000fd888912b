/*
 * Holds the fixed geometry and the wording of the employee template, shared by the writer, which
 * places cells by number, and the reader, which finds columns by header. Every label is a
 * TemplateWord that carries a stable key as its first argument, followed by the display spellings
 * that In(language) chooses from. The reader maps a recognised header back to that key, so the
 * key, not the display text, ties a header to a field. Two plain data carriers also live here: one
 * read row per spreadsheet row, and one hand-out credential per imported account.
 */
using System.Collections.Generic;
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Services.EmployeeImport
{
    /// <summary>
    /// The employee spreadsheet's fixed shape, shared between the writer and the reader.
    /// </summary>
    public static class EmployeeTemplateLayout
    {
        public const string SheetName = "Employees";
        /// <summary>
        /// Fixed and untranslated, so the writer's list references into this sheet do not depend on
        /// the language.
        /// </summary>
        public const string LookupSheetName = "_Lookups";

        // Where the school code and the academic year live on the main sheet — a label column, a value column.
        public const int SchoolCodeRow = 1;
        /// <summary>
        /// Row 3 is left empty between these labels and the header row below.
        /// </summary>
        public const int AcademicYearRow = 2;

        /// <summary>Where the column headers live.</summary>
        public const int HeaderRow = 4;

        /// <summary>The first row a person fills in.</summary>
        public const int FirstDataRow = 5;

        /// <summary>
        /// The last of them — how far the data block, the filter and the dropdowns reach.
        /// </summary>
        public const int LastDataRow = 504;

        // Header keys. The reader matches every field on these.
        public const string ColFirstName = "FirstName";
        /// <summary>
        /// Each key must equal the first argument of its Columns entry. BuildHeaderMap stores every
        /// recognised header under that Key, and the reader looks fields up by these constants.
        /// </summary>
        public const string ColLastName = "LastName";
        public const string ColGender = "Gender";
        public const string ColEmail = "Email";
        public const string ColTelephone = "Telephone";
        public const string ColDepartment = "Department";
        public const string ColEmploymentType = "EmploymentType";

        // Column numbers on the main sheet, for the writer and its validations. The reader
        // finds its columns by header instead.
        public const int FirstNameCol = 1;
        /// <summary>
        /// These numbers must follow the order of Columns, because the writer places header i in
        /// column i + 1. Columns[2] is the gender entry, hence GenderCol is 3.
        /// </summary>
        public const int LastNameCol = 2;
        public const int GenderCol = 3;
        public const int EmailCol = 4;
        public const int TelephoneCol = 5;
        public const int DepartmentCol = 6;
        public const int EmploymentTypeCol = 7;

        // On the hidden lookup sheet the dropdowns read from: its own column per list.
        public const int LookupDepartmentCol = 1;
        public const int LookupEmploymentTypeCol = 2;

        /// <summary>Sheet titles, in every language the template is written in.</summary>
        public static readonly TemplateWord SheetTitle = new("Employees", "Employees", "Personnel");
        public static readonly TemplateWord CredentialsTitle = new("Credentials", "Credentials", "Identifiants");

        /// <summary>
        /// The order here is the column order of the written sheet. Its length, seven, sets how
        /// wide the header, entry block, filter and example styling reach.
        /// </summary>
        public static readonly TemplateWord[] Columns =
        {
            new(ColFirstName, "First name", "Prénom"),
            new(ColLastName, "Last name", "Nom"),
            new(ColGender, "Sex", "Sexe"),
            new(ColEmail, "Email", "Courriel"),
            new(ColTelephone, "Telephone", "Téléphone"),
            new(ColDepartment, "Department", "Département"),
            new(ColEmploymentType, "Employment type", "Type de contrat"),
        };

        // The labels beside the school code and the academic year.
        public static readonly TemplateWord SchoolCodeLabel = new("SchoolCode", "School code", "Code de l'établissement");
        public static readonly TemplateWord AcademicYearLabel = new("AcademicYear", "Academic year", "Année scolaire");

        // The two values the gender dropdown offers.
        public static readonly TemplateWord Male = new("Male", "Male", "Masculin");
        /// <summary>
        /// The writer builds the gender list from the chosen language's spellings, so a sheet
        /// offers only that language's pair.
        /// </summary>
        public static readonly TemplateWord Female = new("Female", "Female", "Féminin");

        public static readonly TemplateWord BadSexTitle = new(
            "Invalid gender", "Invalid sex", "Sexe non valable");
        public static readonly TemplateWord BadSexMessage = new(
            "Choose Male or Female.", "Choose one of the two values offered.", "Choisissez l'une des deux valeurs proposées.");

        public static readonly TemplateWord BadDepartmentTitle = new(
            "Unknown department", "Unknown department", "Département inconnu");
        /// <summary>
        /// Suits the department column's Warning style: an unknown name can be kept, and this text
        /// says what to do instead.
        /// </summary>
        public static readonly TemplateWord BadDepartmentMessage = new(
            "This department does not exist yet. Create it first, or leave the cell blank.",
            "This department does not exist yet. Create it first, or leave the cell blank.",
            "Ce département n'existe pas encore. Créez-le d'abord, ou laissez la cellule vide.");

        public static readonly TemplateWord BadEmploymentTypeTitle = new(
            "Invalid employment type", "Invalid employment type", "Type de contrat non valable");
        public static readonly TemplateWord BadEmploymentTypeMessage = new(
            "Choose one of the listed employment types.",
            "Choose one of the listed employment types.",
            "Choisissez l'un des types de contrat proposés.");

        public static readonly TemplateWord DepartmentsHeading = new("Departments", "Departments", "Départements");
        public static readonly TemplateWord EmploymentTypesHeading = new("EmploymentTypes", "Employment types", "Types de contrat");

        public static readonly TemplateWord CredentialName = new("Name", "Name", "Nom");
        public static readonly TemplateWord CredentialUsername = new("Username", "Username", "Nom d'utilisateur");
        public static readonly TemplateWord CredentialPassword = new("Temporary Password", "Temporary password", "Mot de passe provisoire");
        public static readonly TemplateWord CredentialEmail = new("Email", "Email", "Courriel");

        // ── Employment types ───────────────────────────────────────────────
        /// <summary>
        /// The employment types the template offers and the import accepts, taken from the
        /// shared import list.
        /// </summary>
        public static IReadOnlyList<EmploymentType> EmploymentTypes =>
            ZalsaRen.Library.Services.Imports.EmploymentTypes.All;

        /// <summary>Finds the column whose header matches, in any of its languages.</summary>
        public static TemplateWord? ColumnFor(string header) =>
            System.Array.Find(Columns, column => column.Matches(header));

        /// <summary>Matches the written employment type in any of its languages.</summary>
        public static EmploymentType? EmploymentTypeFor(string? written) =>
            ZalsaRen.Library.Services.Imports.EmploymentTypes.For(written);
    }

    /// <summary>One spreadsheet row's worth of input, pinned to the row it came from.</summary>
    public sealed class EmployeeTemplateRow
    {
        /// <summary>
        /// The sheet row the values came from, starting at FirstDataRow, so a later step can point
        /// back to the row the person sees.
        /// </summary>
        public int ExcelRow { get; set; }
        /// <summary>
        /// Never blank in a row the reader returns, because a blank first name ends the read.
        /// </summary>
        public string FirstName { get; set; } = string.Empty;
        /// <summary>
        /// Null rather than empty when the cell is blank or the column is absent from the header
        /// row; the same holds for the optional fields below.
        /// </summary>
        public string? LastName { get; set; }
        /// <summary>
        /// Normalised through the stored gender spelling where it is recognised; empty when the
        /// sheet left it blank.
        /// </summary>
        public string Gender { get; set; } = string.Empty;
        public string? Email { get; set; }
        /// <summary>
        /// Kept as text, so a leading zero is not lost.
        /// </summary>
        public string? Telephone { get; set; }
        /// <summary>
        /// The department as written in the sheet. Resolving it to an id is not the reader's
        /// job — it holds no connection — so it stays text here and the importer looks it up.
        /// </summary>
        public string? Department { get; set; }
        /// <summary>
        /// The employment type as written in the sheet. Resolving it to an id is the importer's
        /// job, like the department's — the reader holds no connection.
        /// </summary>
        public string? EmploymentType { get; set; }
    }

    /// <summary>One row of the hand-back spreadsheet (username + temporary password).</summary>
    public sealed class EmployeeCredential
    {
        /// <summary>
        /// Password holds the clear text that the credentials sheet prints; the stored record keeps
        /// only its hash and salt.
        /// </summary>
        public string FullName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Null when the input had no email; the credentials sheet writes an empty cell instead.
        /// </summary>
        public string? Email { get; set; }
    }
}
