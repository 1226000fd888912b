/*
 * Holds per-class, per-subject, per-exam mark progress counts and the teachers assigned to each
 * class-subject pair. Counts arrive as Expected, Entered and Approved. Every gap, rate and flag is
 * computed from them on each read, so nothing derived is stored. The last-entry time arrives as
 * text and is converted through DbTimestamp when the mapper assigns the text property.
 */
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Models.DTOs.MarkCompletion;

/// <summary>
/// One subject under one exam for one class. Mirrors
/// <c>v_mark_completion</c>.
/// </summary>
public sealed class MarkCompletionRow
{
    public long    ClassId      { get; set; }
    public long    SubjectId    { get; set; }
    public long    SessionId    { get; set; }
    public long    ExamId       { get; set; }
    public string  ClassCode    { get; set; } = string.Empty;
    public string  ClassName    { get; set; } = string.Empty;
    public string  SubjectCode  { get; set; } = string.Empty;
    public string  SubjectTitle { get; set; } = string.Empty;
    public string  SessionName  { get; set; } = string.Empty;
    public string  ExamCode     { get; set; } = string.Empty;
    public string  ExamName     { get; set; } = string.Empty;
    public int     Expected     { get; set; }
    public int     Entered      { get; set; }
    public int     Approved     { get; set; }

    // Last entry time as text in the SQL's "YYYY-MM-DD HH:MM:SS" form,
    // parsed through DbTimestamp so it binds on both MySQL and SQLite.
    public DateTime? LastEnteredAt { get; set; }

    /// <summary>
    /// Set-only so a mapper can fill it from a text column; blank or unreadable text leaves
    /// LastEnteredAt null.
    /// </summary>
    public string? LastEnteredAtText { set => LastEnteredAt = DbTimestamp.Parse(value); }

    // ----- Derived -----

    public int    Missing          => Math.Max(0, Expected - Entered);
    /// <summary>
    /// Clamped at zero so an over-count never goes negative: Entered 25 with Approved 20 gives 5,
    /// while Entered 32 against Expected 30 gives Missing 0.
    /// </summary>
    public int    AwaitingApproval => Math.Max(0, Entered - Approved);
    /// <summary>
    /// A zero or negative Expected yields 0 instead of dividing by zero; Entered 15 of Expected 20
    /// gives 0.75, and the rate can exceed 1 when Entered passes Expected.
    /// </summary>
    public double CompletionRate   => Expected <= 0 ? 0 : (double)Entered  / Expected;
    public double ApprovalRate     => Expected <= 0 ? 0 : (double)Approved / Expected;
    /// <summary>
    /// A row expecting no marks is never complete, even though its Missing is 0.
    /// </summary>
    public bool   IsComplete       => Expected > 0 && Entered >= Expected;
    public bool   IsUntouched      => Entered == 0;
}

/// <summary>One subject-teacher assignment row.</summary>
public sealed class MarkCompletionTeacher
{
    public long   ClassId       { get; set; }
    public long   SubjectId     { get; set; }
    public long   EmployeeId    { get; set; }
    public string TeacherName   { get; set; } = string.Empty;
    public string? Email        { get; set; }
    public string? Telephone    { get; set; }
    public bool   IsMainTeacher { get; set; }
}
