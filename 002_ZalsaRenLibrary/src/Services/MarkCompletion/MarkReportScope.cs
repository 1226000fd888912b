/*
 * Holds three counts for the exams in a caller's scope and derives the report states from them on
 * every read, without storing the states. With no enrolments, only HasNothingToReportOn is true.
 * Otherwise NobodyHasStarted and Complete exclude each other: with 30 enrolments, 0 entered means
 * not started, 30 means complete and 12 means neither. The counts can be given through the
 * constructor or set afterwards.
 */
namespace ZalsaRen.Library.Services.MarkCompletion;

/// <summary>
/// What can be said about mark completion for the exams sitting under the asker's authority.
/// </summary>
public sealed class MarkReportScope
{
    public MarkReportScope() { }
    public MarkReportScope(int enrolments, int entered, int teachersAssigned)
    {
        Enrolments = enrolments;
        Entered = entered;
        TeachersAssigned = teachersAssigned;
    }

    /// <summary>Enrolments in the scoped exams — the students every one of them should have a mark for.</summary>
    public int Enrolments { get; set; }
    /// <summary>Enrolments that have a mark.</summary>
    public int Entered { get; set; }
    /// <summary>Distinct teachers assigned — the chase list.</summary>
    public int TeachersAssigned { get; set; }

    /// <summary>Nothing to report on — the asker sees no examination with any student in it.</summary>
    public bool HasNothingToReportOn => Enrolments == 0;

    /// <summary>Every student is still missing a mark — the ‘most sessions start with zero’ case.</summary>
    public bool NobodyHasStarted => Enrolments > 0 && Entered == 0;

    /// <summary>
    /// Every scoped enrolment has a mark. Checked with <c>&gt;=</c> rather than <c>==</c> so a
    /// count of entered marks above the enrolments still reports the scope as done.
    /// </summary>
    public bool Complete => Enrolments > 0 && Entered >= Enrolments;

    /// <summary>Is there anyone to chase?</summary>
    public bool HasTeachers => TeachersAssigned > 0;
}
