/*
 * Carries one flagged group of marks: the class, subject and exam it concerns, the kind of
 * finding, how many marks it affects, an optional measured value beside the exam total, and
 * teacher names ready for display.
 */
namespace ZalsaRen.Library.Models.DTOs.MarkCompletion;

/// <summary>
/// One bucket from v_mark_completion_flags. <see cref="Finding"/> is
/// the canonical identifier of the kind of finding.
/// </summary>
public sealed class SuspiciousMarkRow
{
    public long    ClassId        { get; set; }
    public long    SubjectId      { get; set; }
    public long    ExamId         { get; set; }
    public string  ClassName      { get; set; } = string.Empty;
    public string  SubjectTitle   { get; set; } = string.Empty;
    public string  ExamName       { get; set; } = string.Empty;
    public string  Finding        { get; set; } = string.Empty;
    public int     Affected       { get; set; }
    /// <summary>
    /// Nullable, so a finding may carry no figure at all.
    /// </summary>
    public double? Value          { get; set; }
    public double  ExamTotal      { get; set; }
    // Pre-joined teacher names for this row.
    public string  TeacherNames   { get; set; } = string.Empty;
}
