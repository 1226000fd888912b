namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// One row of a teacher's request: a class plus a course. The course is
/// either one the school already holds (<see cref="SubjectId"/>) or a proposed
/// one (title, code and category).
/// </summary>
/// <remarks>
/// <see cref="Coefficient"/> is the <b>weight of the course</b>.
/// </remarks>
public sealed record TeachingRequestLine(
    long ClassId,
    long? SubjectId,
    string? ProposedTitle = null,
    string? ProposedCode = null,
    long? ProposedCategoryId = null,
    int Coefficient = 1,
    int? TotalMark = null);
/// <summary>
/// What filing a request <b>did</b>, in rows: how many were filed, and how
/// many duplicated a request that was already there.
/// </summary>
public sealed record TeachingRequestSubmission(int Filed, int Duplicates);
/// <summary>
/// What the head's answer did, so the screen can say it plainly. It records:
/// whether a course was created,
/// whether a registration was created,
/// whether a teacher was assigned,
/// how many students were chosen,
/// the assessments the course carries,
/// how many students were enrolled.
/// </summary>
public sealed record TeachingRequestOutcome(
    bool Approved,
    long SubjectId,
    bool SubjectWasCreated,
    long SubjectRegistrationId,
    bool RegistrationWasCreated,
    bool TeacherWasAssigned,
    int StudentsChosen,
    int AssessmentsFound,
    int Enrolled,
    int SlotsWanted = 0)
{
    /// <summary>
    /// The answer for a request that was already decided: not approved,
    /// nothing done.
    /// </summary>
    public static readonly TeachingRequestOutcome AlreadyDecided =
        new(false, 0, false, 0, false, false, 0, 0, 0);

    /// <summary>
    /// The head said <b>yes</b>, but the course has <b>no assessments</b> to
    /// enrol anyone in.
    /// </summary>
    public bool NothingToEnrol =>
        Approved && AssessmentsFound == 0;

    /// <summary>
    /// How many of the wanted slots were not counted in
    /// <see cref="Enrolled"/>. Never below zero.
    /// </summary>
    public int AlreadyEnrolled =>
        Math.Max(0, SlotsWanted - Enrolled);
}
