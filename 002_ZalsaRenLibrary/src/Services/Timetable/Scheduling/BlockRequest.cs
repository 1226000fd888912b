/*
 * Describes one block of lessons to place, with its ids, display names, size, candidate teachers
 * and color.
 */
namespace ZalsaRen.Library.Services.Timetable.Scheduling;

public sealed record BlockRequest(
    int Index,
    long TimetableId,
    long TeachingGroupId,
    long SubjectId,
    string GroupName,
    string SubjectName,
    int Size,
    IReadOnlyList<long> TeacherCandidates,
    string Color);
