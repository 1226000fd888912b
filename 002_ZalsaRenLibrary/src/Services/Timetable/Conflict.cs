using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>One clash found while checking a timetable entry, in its display shape — the
/// languages catalog's teacher conflict list (teacher, class, day, slot, and the
/// catalog-English) plus the candidate's own day/slot.
///
/// <para><see cref="Message"/> is English-only and for logs/tests, not the UI: MAUI catalogs
/// the fragment per <see cref="Kind"/> and composes its own locale-aware sentence from
/// the other fields (text lives in MAUI).</para>
///
/// <para><see cref="TeachingGroupId"/> is the affected group and <see cref="ClassId"/> its first
/// member class.</para>
///
/// <para><c>Subject</c>/<c>SubjectName</c>/<c>Level</c>/<c>LevelName</c> are second-chance context,
/// null where the conflict form has no such notion.</para>
/// </summary>
public sealed record Conflict(
    ConflictKind Kind,
    ConflictSeverity Severity,
    string Message,
    long? OffendingEntryId = null,
    long? TeacherId = null,
    long? RoomId = null,
    long? TeachingGroupId = null,
    long? ClassId = null,
    int? DayOfWeek = null,
    long? TimeSlotId = null,
    long? EntryId = null,
    string? GroupName = null,
    bool? IsPersonalGroup = null,
    string? GroupNameFrontend = null,   // GroupsTranslations
    string? GroupNameAlternative = null, // GroupsTranslations
    long? Subject = null,
    string? SubjectName = null,          // SubjectsCatalogue
    long? Level = null,
    string? LevelName = null);           // EducationLevels
