namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>One exam as the tabulation sheet's column, already carrying its own total.</summary>
public sealed record MarksheetExamSource(long ExamId, string Code, string Name, double Total);

/// <summary>One student as the tabulation sheet draws him: his name and his mark in each exam, looked up by exam.</summary>
public sealed record MarksheetStudentSource(
    string Name,
    IReadOnlyDictionary<long, double?> MarksByExam);
