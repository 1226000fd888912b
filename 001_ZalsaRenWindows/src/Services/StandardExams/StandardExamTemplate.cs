/*
 * The shape of the standard exam schedule for a school level: a university runs two semesters,
 * each with a continuous assessment and an examination; any other school three terms of two
 * sequences each. Every exam is marked out of 20 and the weights within a session add up to one.
 */
namespace ZalsaRen.Windows.Services.StandardExams;

public static class StandardExamTemplate
{
    /// <summary>One standard exam: its code, name and weight within its session.</summary>
    public sealed record Exam(string Code, string Name, double Ratio);

    /// <summary>One standard session (term or semester) and its exams.</summary>
    public sealed record Session(string Code, string Name, IReadOnlyList<Exam> Exams);

    public const int ExamTotal = 20;

    public static bool UsesSemesters(string? level) =>
        string.Equals(level?.Trim(), "University", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<Session> For(string? level) => UsesSemesters(level)
        ? Enumerable.Range(1, 2).Select(s => new Session($"SEM{s}", $"Semester {s}",
            [new Exam($"CA{s}", "Continuous Assessment", 0.3), new Exam($"EX{s}", "Examination", 0.7)])).ToList()
        : Enumerable.Range(1, 3).Select(t => new Session($"T{t}", $"Term {t}",
            [new Exam($"S{2 * t - 1}", $"Sequence {2 * t - 1}", 0.5), new Exam($"S{2 * t}", $"Sequence {2 * t}", 0.5)])).ToList();
}
