/*
 * A competence text written for one subject registration, for one session or (SessionId null)
 * for every session.
 */
namespace ZalsaRen.Library.Models;

public class SubjectCompetence
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long SubjectRegistrationId { get; set; }

    public long? SessionId { get; set; }

    public string Competence { get; set; } = string.Empty;
}
