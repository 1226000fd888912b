/*
 * Lays out the marks spreadsheet. It fixes the rows and columns for each value, holds the English
 * and French labels, recognises a written label, builds worksheet names, and defines the records
 * for exams, pupils and sheet choices. A writer prints each TemplateWord through In(language) at
 * the MarkSheetLayout positions. A reader checks a cell against a word with Matches, which
 * compares both languages and the neutral key after the Flatten fold. The reference columns start
 * at FirstReferenceCol, just after the exam columns, and their headers carry the marker. SheetName
 * adds every name it returns to the caller's set, so one set must serve a whole workbook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalsaRen.Library.Services.MarkSheets;

/// <summary>
/// One word the sheet prints, in both working languages. The reader keys off the neutral
/// <see cref="Key"/>, because by then the word has been printed in whichever language was chosen.
///
/// A sheet is printed in one language, so only that language's words appear on it. The reader
/// does not take the printed words at face value: it tries the word in <i>both</i> languages and
/// as its neutral key, see <see cref="Matches"/>.
/// </summary>
/// <param name="Key">A neutral identifier (for example "SchoolCode"); this is the value the reader looks for.</param>
/// <param name="English">The English text.</param>
/// <param name="French">The French text.</param>
public sealed record TemplateWord(string Key, string English, string French)
{
    /// <summary>The word as printed in the requested language; any unrecognised code prints English.</summary>
    public string In(string languageCode)
        => string.Equals(languageCode?.Trim(), "fr", StringComparison.OrdinalIgnoreCase)
            ? French
            : English;

    /// <summary>
    /// Whether a written word is this label, whichever language it was printed in, or its neutral
    /// identifier. Case and accents are ignored.
    /// </summary>
    public bool Matches(string written)
    {
        // A blank or null cell never counts as any label. This check also keeps null away from
        // Flatten, which would fail on it.
        if (string.IsNullOrWhiteSpace(written))
        {
            return false;
        }

        // Only the written side is trimmed, because the stored words have no outer spaces. For
        // example, "  ANNEE SCOLAIRE " folds to "annee scolaire", the same as Flatten("Année
        // scolaire").
        string key = MarkSheetLayout.Flatten(written.Trim());
        // The stored words are folded again on every call and compared ordinally. A cell holding
        // the key itself, such as "schoolcode", therefore matches SchoolCodeLabel in either print
        // language.
        return key == MarkSheetLayout.Flatten(English)
            || key == MarkSheetLayout.Flatten(French)
            || key == MarkSheetLayout.Flatten(Key);
    }
}

/// <summary>
/// The layout of the mark sheet: where each value is written and where its label sits.
///
/// Rows 1..5 carry the batch context (school, class, subject, academic year, session).
/// Row 7 carries the column headers: No | Student code | Student | one per exam.
/// Rows 8.. carry one student each.
///
/// After the exam columns come the reference columns, one per exam, whose headers are marked
/// with <see cref="ReferenceHeader"/>.
/// </summary>
public static class MarkSheetLayout
{
    /// <summary>Row holding the school code label (col 1) and value (col 2).</summary>
    public const int SchoolCodeRow = 1;

    /// <summary>Row holding the class code label and value.</summary>
    public const int ClassRow = 2;

    /// <summary>Row holding the subject code label and value.</summary>
    public const int SubjectRow = 3;

    /// <summary>Row holding the academic year label and value.</summary>
    public const int AcademicYearRow = 4;

    /// <summary>Row holding the session label and value.</summary>
    public const int SessionRow = 5;

    /// <summary>Row holding the column header words.</summary>
    public const int HeaderRow = 7;

    /// <summary>First row that holds a student.</summary>
    public const int FirstDataRow = 8;

    /// <summary>Column 1: the sequential number.</summary>
    public const int ColNumber = 1;

    /// <summary>Column 2: the student's school identifier.</summary>
    public const int ColStudentCode = 2;

    /// <summary>Column 3: the student's name, shown for the teacher to recognise.</summary>
    public const int ColStudentName = 3;

    /// <summary>First column that holds an exam's marks. Columns 4..(3+n) are the exams.</summary>
    public const int FirstExamCol = 4;

    /// <summary>Column 2 on the metadata rows: the value belonging to the label in column 1.</summary>
    public const int ValueCol = 2;

    /// <summary>
    /// The header of a reference column: the exam's code, behind an explicit marker, so that a
    /// reference column is never taken for another exam.
    /// </summary>
    public static string ReferenceHeader(string examCode) => ReferenceMarker + examCode;

    /// <summary>Whether a header names a reference column rather than an exam.</summary>
    public static bool IsReferenceHeader(string header)
        => header is not null && header.StartsWith(ReferenceMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsReferenceHeader compares this prefix ignoring case, so "REF:" also marks a reference
    /// column. An exam code that itself begins with "ref:" would read as a reference column.
    /// </summary>
    private const string ReferenceMarker = "ref:";

    /// <summary>First column that holds a reference column (after the last exam).</summary>
    public static int FirstReferenceCol(int examCount) => FirstExamCol + examCount;

    /// <summary>
    /// The worksheet's name: the class and subject codes, which is how a teacher finds the sheet
    /// for a given pairing.
    ///
    /// Excel limits a sheet name to 31 characters and forbids <c>:  \ / ? * [ ]</c>, so forbidden
    /// characters become dashes and the name is clipped. <paramref name="taken"/> is every name
    /// already used in this workbook; on a collision a number is appended to the name instead.
    /// </summary>
    public static string SheetName(string classCode, string subjectCode, ISet<string> taken)
    {
        // Each code is cleaned first, then the dashes at the ends are trimmed. For example, " 6A "
        // and "Math/Sci" give "6A-Math-Sci". An empty class gives "-MATH", which trims to "MATH".
        // If both codes are empty, the result is "-", which trims to empty.
        string name = $"{Clean(classCode)}-{Clean(subjectCode)}".Trim('-');
        if (name.Length == 0)
        {
            // If neither code leaves any character, the default name is used, and collisions with
            // it are numbered like any other.
            name = "Sheet";
        }

        // The name is clipped to 31 characters before any collision check, so two long names that
        // differ only after character 31 collide here and get numbered.
        string baseName = name.Length <= 31 ? name : name[..31];

        // Numbering starts at 2, so the second sheet with the same base name becomes "6A-MATH
        // (2)".
        int n = 2;
        string candidate = baseName;
        // Add returns false when the name is already in the set and otherwise records it. Whether
        // names that differ only in case collide depends on the comparer the caller's set was
        // built with.
        while (!taken.Add(candidate))
        {
            // n keeps rising until Add succeeds, so the loop always ends with a name the set did
            // not hold.
            string suffix = $" ({n++})";
            // The suffix always goes on baseName, not on the last candidate, so suffixes never
            // stack. When they would exceed 31 characters, the base gives way: a 31-character base
            // with " (2)" becomes 27 characters plus the suffix.
            candidate = (baseName.Length + suffix.Length <= 31 ? baseName : baseName[..(31 - suffix.Length)]) + suffix;
        }

        return candidate;
    }

    /// <summary>
    /// Null or whitespace gives an empty string. Otherwise the value is trimmed and every forbidden
    /// character becomes a dash. All other characters, such as apostrophes, pass through unchanged.
    /// </summary>
    private static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        string trimmed = value.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // Each forbidden character is replaced one for one, so "[6A]" becomes "-6A-" and the
            // length never changes.
            builder.Append("[]:*?/\\".Contains(c) ? '-' : c);
        }

        return builder.ToString();
    }

    // ---- vocabulary -------------------------------------------------------------------------
    //
    // One word per concept, in English and French.

    /// <summary>School code metadata label.</summary>
    public static readonly TemplateWord SchoolCodeLabel = new(
        "SchoolCode", "School code", "Code de l'établissement");

    /// <summary>Class metadata label.</summary>
    public static readonly TemplateWord ClassLabel = new(
        "Class", "Class", "Classe");

    /// <summary>Subject metadata label.</summary>
    public static readonly TemplateWord SubjectLabel = new(
        "Subject", "Subject", "Matière");

    /// <summary>Academic year metadata label.</summary>
    public static readonly TemplateWord AcademicYearLabel = new(
        "AcademicYear", "Academic year", "Année scolaire");

    /// <summary>Session metadata label.</summary>
    public static readonly TemplateWord SessionLabel = new(
        "Session", "Term", "Trimestre");

    /// <summary>Header word for the sequential number column.</summary>
    public static readonly TemplateWord NumberHeader = new(
        "No", "No", "No");

    /// <summary>Header word for the student identifier column.</summary>
    public static readonly TemplateWord StudentCodeHeader = new(
        "StudentCode", "Student code", "Code de l'élève");

    /// <summary>Header word for the student name column.</summary>
    public static readonly TemplateWord StudentNameHeader = new(
        "StudentName", "Student", "Élève");

    /// <summary>The one piece of prose on the sheet, under the metadata.</summary>
    public static readonly TemplateWord Guidance = new(
        "Guidance",
        "Type marks in the shaded columns only. Do not add, delete or re-order rows, and do not unhide or edit the reference columns — they are what tie each mark to the right pupil.",
        "Saisissez les notes uniquement dans les colonnes ombrées. N'ajoutez, ne supprimez ni ne réorganisez les lignes, et ne modifiez pas les colonnes de référence masquées : ce sont elles qui relient chaque note au bon élève.");

    /// <summary>
    /// The fold that lets a label be recognised either way: the case and the accent, but not the
    /// letters. "Année" and "Annee" are the same word; "No" and "Nom" are not.
    /// See <see cref="TemplateWord.Matches"/>.
    /// </summary>
    public static string Flatten(string text)
    {
        // The text must not be null. FormD splits an accented letter into its base letter and a
        // combining mark, so "é" becomes "e" plus an acute accent.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        for (int i = 0; i < decomposed.Length; i++)
        {
            char c = decomposed[i];
            // Only the combining marks are dropped, so every letter survives. This is why "No" and
            // "Nom" stay different while "Élève" and "eleve" match.
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                // Invariant lowercasing keeps the fold the same whatever culture the process runs
                // under.
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        // Recomposing brings any sequences the filter left intact back to composed form. Both
        // sides of a comparison then end in the same normalization.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}

/// <summary>
/// An exam column on the sheet.
/// </summary>
/// <param name="ExamId">The exam's catalog id.</param>
/// <param name="ExamCode">The exam's code.</param>
/// <param name="ExamName">The exam's display name as printed in the header row.</param>
/// <param name="Total">The exam's total mark.</param>
public sealed record MarkSheetExam(long ExamId, string ExamCode, string ExamName, double Total);

/// <summary>
/// One row of the worksheet: a student and the mark awaiting each exam.
/// A null mark is an empty cell, distinct from zero.
/// </summary>
/// <param name="EnrollmentIdsByExam">Keyed by exam id.</param>
public sealed record MarkSheetStudent(
    long StudentId,
    string StudentCode,
    string StudentName,
    IReadOnlyDictionary<long, long> EnrollmentIdsByExam,
    IReadOnlyDictionary<long, double?> MarksByExam);

/// <summary>Identity of one class × subject worksheet.</summary>
public sealed record MarkSheetKey(long ClassId, long SubjectId);

/// <summary>
/// One class × subject pairing a teacher can choose to print, with how many exams it holds and
/// how many pupils it has.
/// </summary>
/// <param name="StudentCount">The number of pupils on the sheet.</param>
public sealed record MarkSheetChoice(
    long ClassId,
    string ClassCode,
    string ClassName,
    long SubjectId,
    string SubjectCode,
    string SubjectTitle,
    int ExamCount,
    int StudentCount)
{
    /// <summary>The label a teacher chooses by, for example "Class Six A — Mathematics".</summary>
    public string Display => $"{ClassName} — {SubjectTitle}";
}
