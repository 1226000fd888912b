namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// One unfinished mark-entry task: the teacher, the class, the subject, which exam,
/// and how many marks are expected and already entered.
/// </summary>
public sealed record MarkReminderSource(
    long TeacherId,
    string TeacherName,
    string ClassName,
    string SubjectTitle,
    string ExamName,
    int Expected,
    int Entered);
