namespace ZalsaRen.Library.Models;

// The seven canonical teaching group archetypes. Stored as a string in
// `TeacherTeachingGroups.GroupType` so users can hand-pick a different
// class list without redefining the group. The system-can't-decide types
// (SubjectGroup, ElectiveGroup, ScienceGroup, ExamGroup, LabGroup) start
// empty when a user adds one through Manage Teaching Requests, since the
// auto-sync never sees them — the user explicitly picks classes.
public enum TeachingGroupType
{
    // One class, one group — the most common case.
    SingleClass,

    // Two or more DIFFERENT classes merged into a single teaching group,
    // e.g. "Form 1A+1B" when both classes do History & Geography at the
    // same time. NOT repeated meetings of the same class — exam-room and
    // workshop repetitions stay on SingleClass with multiple Timetable
    // rows instead.
    CombinedClasses,

    // A subject (roughly SUBJ1/2/3 of a stream) taught across all classes
    // of a level.
    SubjectGroup,

    // An A-level elective rotated between the two sections. Stored as
    // type only — listing the classes is the user's job.
    ElectiveGroup,

    // A science class's individual sections planned together for one
    // sitting (e.g. 6SA + 6SB doing the same maths trial). Always built
    // by hand because the auto-sync doesn't know which teacher does the
    // science session.
    ScienceGroup,

    // A class that meets in rotation for a single subject. Always built
    // by hand for the same reason as ScienceGroup.
    ExamGroup,

    // A laboratory-style teaching group, also always built by hand.
    LabGroup
}
