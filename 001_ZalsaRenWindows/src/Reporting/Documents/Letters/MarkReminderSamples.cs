/*
 * Builds sample mark reminder letters lazily, one per requested index, each addressed to a teacher
 * taken in rotation from a fixed list. Each letter carries the first few rows of a fixed table of
 * incomplete mark entries, and the row count cycles so that letters differ in length. The same
 * school identity instance is placed in every letter yielded. That identity is the letterhead
 * sample school with its registration number replaced.
 */
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Letters;

/// <summary>Sample letters for designing and previewing the mark reminder template.</summary>
public static class MarkReminderSamples {
    static readonly string[] Teachers = { "Mme Ngo Bakang Marie", "M. Tchinda Serge", "Mme Abéga Chloé" };

    /// <summary>
    /// Each row pairs how many marks a class should have for an exam with how many are entered so
    /// far.
    /// </summary>
    static readonly (string Class, string Subject, string Exam, int Expected, int Entered)[] Outstanding = {
        ("Form 1A", "Mathematics", "First sequence", 48, 31),
        ("Form 1A", "Physics", "First sequence", 48, 0),
        ("Form 2B", "Mathematics", "First sequence", 52, 50),
        ("Form 3C", "Chemistry", "Second sequence", 45, 12),
        ("Lower Sixth Science", "Further Mathematics", "First sequence", 28, 20),
        ("Terminale C", "Physics", "Mock examination", 33, 4),
    };

    /// <summary>Teachers waiting on different amounts show the paper growing with what is owed.</summary>
    public static IEnumerable<MarkReminderDocument> Create(int count, string? imagesDirectory = null) {
        SchoolIdentity school = LetterheadSamples.FullSchool(imagesDirectory);
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";

        // The row count cycles by index: index 0 takes 2 rows, index 1 takes all 6, index 2 takes
        // 1, and index 3 takes 2 again. Take stops at the table's six rows, so no size can overrun
        // it.
        int[] sizes = { 2, 6, 1 };
        for (int index = 0; index < count; index++) {
            // Missing is derived as Expected minus Entered. For Form 1A Mathematics that is 48 -
            // 31 = 17, and for Form 1A Physics, with nothing entered, it is the full 48.
            List<MarkReminderLine> lines = Outstanding.Take(sizes[index % sizes.Length]).Select(o => new MarkReminderLine {
                ClassName = o.Class,
                SubjectTitle = o.Subject,
                ExamName = o.Exam,
                Expected = o.Expected,
                Entered = o.Entered,
                Missing = o.Expected - o.Entered,
            }).ToList();

            yield return new MarkReminderDocument {
                School = school,
                TeacherName = Teachers[index % Teachers.Length],
                SessionName = "First sequence",
                Deadline = new DateTime(2026, 10, 5),
                AcademicYear = "2026/2027",
                PlaceOfIssue = "Yaoundé",
                Lines = lines,
            };
        }
    }
}
