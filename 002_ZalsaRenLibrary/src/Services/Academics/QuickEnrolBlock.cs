/*
 * What keeps quick enrolment from closing a class's gaps.
 */
namespace ZalsaRen.Library.Services.Academics;

public enum QuickEnrolBlock
{
    None,
    NoSubjects,
    NoAssessments
}
