/*
 * How far a role's reach over classes extends: nowhere, its department, the subjects it is
 * assigned, or the whole school.
 */
namespace ZalsaRen.Library.Services.Academics;

public enum TeachingReach
{
    None,
    AssignedSubjects,
    Department,
    School
}
