/*
 * Library jobs: class timetables and conflict-checked lessons, generation, conflict
 * checks, suggestions and repair, teaching groups and teacher availability, and the CSV/HTML export.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.Timetable;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Builds a school with two classes through ArrangeAsync and drives the timetable services resolved
/// from it: manual entries, the generator, conflict checks, suggestions, repair, teaching groups,
/// teacher availability and export. Each test starts from the same arrangement and disposes the
/// database through _db. The arrangement has two teachers, each the main teacher of one Form 1
/// subject, two teaching periods and a break, one lab, groups generated from subject registrations
/// and one timetable per class. Lessons built with Lesson default to day 1 in the first period, so
/// most clashes come from placing two lessons there.
/// </summary>
public class TimetableTests
{
    /// <summary>
    /// These ids match rows inserted in ArrangeAsync: employees 201 and 202, time slots 711 and
    /// 712, and room 721.
    /// </summary>
    private const long Tom = 201, Ann = 202, FirstPeriod = 711, SecondPeriod = 712, Lab = 721;

    /// <summary>
    /// Form 1's subjects with Tom teaching Maths and Ann English, two morning periods and a break, a
    /// lab, teaching groups made from the subject registrations and one Regular timetable per class.
    /// </summary>
    private static async Task<(LocalSchool Db, long Form1Timetable, long Form2Timetable, long MathsGroup, long EnglishGroup)> ArrangeAsync()
    {
        var db = new LocalSchool().WithClass();
        // Links each user to an employee through userschools, and makes each employee the main
        // teacher of one subject registration in class 31. Slot 713 is a break.
        db.Execute("""
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName, IsActive) VALUES (2, 'tom', 'x', 'y', 'Tom', 'Tabi', 1), (3, 'ann', 'x', 'y', 'Ann', 'Ayuk', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool) VALUES (2, 2, 1, 3, 1, 1), (3, 3, 1, 3, 1, 1);
            INSERT INTO employees (Id, SchoolId, UserSchoolId, DepartmentId, AcademicYearId, IsActive) VALUES (201, 1, 2, 11, 3, 1), (202, 1, 3, 11, 3, 1);
            INSERT INTO subjectteachers (Id, SchoolId, AcademicYearId, ClassId, SubjectRegistrationId, EmployeeId, IsMainTeacher) VALUES (301, 1, 3, 31, 51, 201, 1), (302, 1, 3, 31, 52, 202, 1);
            INSERT INTO timeslots (Id, SchoolId, Name, StartTime, EndTime, SlotOrder, IsBreak) VALUES (711, 1, 'P1', '08:00', '09:00', 1, 0), (712, 1, 'P2', '09:00', '10:00', 2, 0), (713, 1, 'Break', '10:00', '10:30', 3, 1);
            INSERT INTO rooms (Id, SchoolId, Name, Capacity, RoomType) VALUES (721, 1, 'Lab', 40, 'Laboratory');
            """);
        var groups = db.Get<ITeachingGroupService>();
        // One group is created for each of the two registrations with a teacher.
        Assert.Equal(2, await groups.GenerateFromSubjectRegistrationAsync(1, 3));
        var all = (await groups.GetAllAsync(1, 3)).ToList();
        // Two class timetables are created, one per class, and the other two counts are zero.
        Assert.Equal(new ClassTimetableGenerationResult(2, 0, 0), await db.Get<ITimetableService>().GenerateClassTimetablesAsync(1, 3));
        var timetables = db.Query<(long Id, long ClassId)>("SELECT Id, ClassId FROM timetables");
        // Returns each class's timetable id and the two generated groups, found by their names.
        return (db, timetables.Single(t => t.ClassId == Seeded.Form1).Id, timetables.Single(t => t.ClassId == Seeded.Form2).Id,
            all.Single(g => g.Name == "F1-MATH").Id, all.Single(g => g.Name == "F1-ENG").Id);
    }

    /// <summary>
    /// Defaults to day 1 in the first period.
    /// </summary>
    private static TimetableEntry Lesson(long timetable, long group, long? teacher, int day = 1, long slot = FirstPeriod) =>
        new() { TimetableId = timetable, TeachingGroupId = group, TeacherId = teacher, DayOfWeek = day, TimeSlotId = slot };

    [Fact]
    public async Task Lessons_AreConflictChecked_AndLockingAndCloningKeepTheTimetable()
    {
        var (db, form1, _, maths, english) = await ArrangeAsync();
        using var _db = db;
        var service = db.Get<ITimetableService>();
        Assert.True((await service.SaveEntryAsync(1, Lesson(form1, maths, Tom))).Success);
        // The same teacher at the same day and period for a second group is refused as
        // TeacherDoubleBooked.
        var clash = await service.SaveEntryAsync(1, Lesson(form1, english, Tom));
        Assert.False(clash.Success);
        Assert.Contains(clash.Conflicts, c => c.Kind == ConflictKind.TeacherDoubleBooked);
        // Day 8 is outside the week, so the slot is reported as invalid.
        Assert.Contains((await service.SaveEntryAsync(1, Lesson(form1, english, Ann, day: 8))).Conflicts, c => c.Kind == ConflictKind.InvalidSlot);
        Assert.True((await service.SaveEntryAsync(1, Lesson(form1, english, Ann, slot: SecondPeriod))).Success);

        // Ordered by slot, the grid shows maths in the first period and English in the second.
        Assert.Equal(new[] { "F1-MATH", "F1-ENG" }, (await service.GetGridAsync(1, form1)).OrderBy(e => e.TimeSlotId).Select(e => e.TeachingGroupName));
        await service.LockAsync(1, form1);
        // Once the timetable is locked, even a save on a free day gets exactly one conflict,
        // LockedEntry.
        Assert.Equal(ConflictKind.LockedEntry, Assert.Single((await service.SaveEntryAsync(1, Lesson(form1, english, Ann, day: 2))).Conflicts).Kind);
        var copy = await service.CloneAsync(1, form1, "F1 draft", 1);
        // The clone copies both lessons, and the locked original is left as it was.
        Assert.Equal(2, await service.CountEntriesAsync(1, copy));
        Assert.True(await service.DeleteAsync(1, copy));
    }

    [Fact]
    public async Task Generator_PlacesEveryWeeklyLesson_WithoutClashes_AndSavesThePlan()
    {
        var (db, form1, _, maths, english) = await ArrangeAsync();
        using var _db = db;
        var generator = db.Get<ITimetableGenerationService>();
        // Seven weekly lessons in all: four of maths and three of English. Seed 7 fixes the
        // generator's choices, and the budget caps its run time.
        var request = new GenerationRequest
        {
            TimetableIds = [form1], Seed = 7, TimeBudget = TimeSpan.FromSeconds(5),
            Lessons =
            [
                new LessonRequirement { TimetableId = form1, TeachingGroupId = maths, SubjectId = Seeded.Maths, TeacherId = Tom, HoursPerWeek = 4, SubjectName = "Mathematics", GroupName = "F1-MATH" },
                new LessonRequirement { TimetableId = form1, TeachingGroupId = english, SubjectId = Seeded.English, TeacherId = Ann, HoursPerWeek = 3, SubjectName = "English", GroupName = "F1-ENG" },
            ],
        };
        Assert.True((await generator.CheckFeasibilityAsync(1, request)).IsFeasible);
        // Forty weekly hours for one teacher and one group are reported infeasible; the school has
        // only two non-break periods a day.
        Assert.False((await generator.CheckFeasibilityAsync(1, new GenerationRequest { TimetableIds = [form1], Lessons = [new LessonRequirement { TimetableId = form1, TeachingGroupId = maths, SubjectId = Seeded.Maths, TeacherId = Tom, HoursPerWeek = 40 }] })).IsFeasible);

        var result = await generator.SolveAsync(1, request);
        Assert.True(result.Success);
        Assert.Equal(7, result.Plan.Count);
        // Seven distinct day and period pairs for seven lessons means no two lessons share a
        // period.
        Assert.Equal(7, result.Plan.Select(p => (p.DayOfWeek, p.TimeSlotId)).Distinct().Count());
        Assert.Equal(7, (await generator.ApplyAsync(1, [form1], result.Plan)).Saved);
        // The saved entries are marked with Origin 'Generated'.
        Assert.Equal(7, db.Scalar<long>("SELECT COUNT(*) FROM timetableentries WHERE Origin = 'Generated'"));
    }

    [Fact]
    public async Task Conflicts_AreListed_AlternativesSuggested_AndAMisplacedLessonMovedHome()
    {
        var (db, form1, form2, maths, english) = await ArrangeAsync();
        using var _db = db;
        await db.Get<ITimetableService>().SaveEntryAsync(1, Lesson(form1, maths, Tom));
        // Inserted with SQL, bypassing the service checks: the F1-ENG group is placed on Form 2's
        // timetable, and entry 900 is what the repair later moves.
        db.Execute("INSERT INTO timetableentries (Id, SchoolId, TimetableId, DayOfWeek, TimeSlotId, TeachingGroupId, TeacherId) VALUES (900, 1, @form2, 2, 711, @english, 202)", new { form2, english });

        var checks = db.Get<IConflictDetectionService>();
        // The maths lesson already holds this teacher on day 1 in the first period.
        Assert.Contains(await checks.ValidateEntryAsync(1, Lesson(form1, english, Tom)), c => c.Kind == ConflictKind.TeacherDoubleBooked);
        Assert.Contains(await checks.ValidateTimetableAsync(1, form2), c => c.Kind == ConflictKind.GroupNotOnThisClassTimetable);

        var suggestions = db.Get<ITimetableSuggestionService>();
        // Asking for English with the same teacher must not offer the first period of day 1, which
        // is already taken.
        var slots = await suggestions.SuggestSlotsAsync(1, form1, english, Tom, null, 1, FirstPeriod);
        Assert.NotEmpty(slots);
        Assert.DoesNotContain(slots, s => s.DayOfWeek == 1 && s.TimeSlotId == FirstPeriod);
        Assert.Empty(await suggestions.SuggestTeachersAsync(1, 3, Seeded.English, english, 1, FirstPeriod)); // Form 1 has Maths then
        // In the second period, Form 1 is free and the English teacher is offered.
        Assert.Equal(Ann, Assert.Single(await suggestions.SuggestTeachersAsync(1, 3, Seeded.English, english, 1, SecondPeriod)).TeacherId);
        // The lab's capacity of 40 covers the 30 required.
        Assert.Equal(Lab, Assert.Single(await suggestions.SuggestRoomsAsync(1, 1, FirstPeriod, requiredCapacity: 30)).RoomId);

        var repair = db.Get<ITimetableRepairService>();
        // The preview counts the misplaced lesson as movable, and the repair moves it onto Form
        // 1's timetable.
        Assert.Equal(1, (await repair.PreviewAsync(1)).Movable);
        Assert.Equal(1, (await repair.RepairAsync(1)).Moved);
        Assert.Equal(form1, db.Scalar<long>("SELECT TimetableId FROM timetableentries WHERE Id = 900"));
    }

    [Fact] // the teacher setup wizard's blocked periods
    public async Task Groups_TakeTheSubjectsTeachers_AndAnAbsentTeacherCannotBeTimetabled()
    {
        var (db, form1, _, maths, _) = await ArrangeAsync();
        using var _db = db;
        var groups = db.Get<ITeachingGroupService>();
        // The maths group takes its teacher from the subject registration it was generated from.
        Assert.Equal(Tom, Assert.Single(await groups.GetTeachersAsync(1, maths)).TeacherId);
        Assert.Equal(new long[] { Seeded.Form1 }, await groups.ResolveClassesAsync(1, maths));
        Assert.Equal(0, await groups.GenerateFromSubjectRegistrationAsync(1, 3)); // nothing missing the second time

        var availability = db.Get<ITeacherAvailabilityService>();
        // Marks the teacher unavailable on day 1 in the first period with a reason. The returned
        // id is used later to clear the block.
        var away = await availability.SetAsync(1, Tom, 1, FirstPeriod, false, "Clinic");
        Assert.False(await availability.IsAvailableAsync(1, Tom, 1, FirstPeriod));
        // Only the blocked day and period are affected.
        Assert.True(await availability.IsAvailableAsync(1, Tom, 2, FirstPeriod));
        // A lesson in the blocked period is refused as TeacherUnavailable.
        Assert.Contains((await db.Get<ITimetableService>().SaveEntryAsync(1, Lesson(form1, maths, Tom))).Conflicts, c => c.Kind == ConflictKind.TeacherUnavailable);
        await availability.ClearAsync(1, away);
        // Once the block is cleared, the same lesson saves.
        Assert.True((await db.Get<ITimetableService>().SaveEntryAsync(1, Lesson(form1, maths, Tom))).Success);
    }

    [Fact]
    public async Task Export_WritesTheGridAsCsvAndHtml()
    {
        var (db, form1, _, maths, _) = await ArrangeAsync();
        using var _db = db;
        await db.Get<ITimetableService>().SaveEntryAsync(1, Lesson(form1, maths, Tom));
        var export = db.Get<ITimetableExportService>();
        var csv = await export.ExportToCsvAsync(1, form1);
        var html = await export.ExportToHtmlAsync(1, form1, "Test School");

        Assert.Contains("F1-MATH", csv);
        // The CSV carries both the group name and the period's start time.
        Assert.Contains("08:00", csv);
        Assert.StartsWith("<!DOCTYPE html>", html.TrimStart(), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Test School", html);
        Assert.Contains("F1-MATH", html);
    }
}
