/*
 * Lays out timetable entries as a days-by-slots grid and shows it, wrapped in a TimetableDocument,
 * in the report runner's preview. Grid does the layout. PreviewGeneralAsync uses the slots it is
 * given. PreviewTeacherAsync loads the school's slots and keeps those that fit the teacher's
 * lessons. Both then call PreviewAsync, which prepares the design for the report type, fills the
 * shared header and previews the run. PreviewSampleAsync skips the grid and previews a ready-made
 * sample document with a chosen design file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Documents.Timetables;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Builds the general-teacher and individual-teacher timetable reports.
/// </summary>
public static class TimetableReports
{
    /// <summary>
    /// PrepareAsync receives these codes, and PreviewSampleAsync compares against
    /// TeacherReportTypeCode to choose which sample to build.
    /// </summary>
    public const string GeneralReportTypeCode = "GeneralTimetable";
    public const string TeacherReportTypeCode = "TeacherTimetable";

    /// <summary>
    /// Lays out a timetable's entries as a days-by-slots grid. For a teachers' timetable the
    /// entry cells show the teaching group; for a teacher's individual timetable they show the
    /// class the lesson is for.
    /// </summary>
    public static (List<TimetableDay> Days, List<TimetableSlot> Slots) Grid(
        IEnumerable<Library.Models.TimeSlot> slots,
        IEnumerable<Library.Models.DTOs.TimetableEntryDetailDto> entries,
        bool forTeacher)
    {
        // Several entries can fall in the same day and slot. The report shows one cell
        // listing the distinct codes and classes that share it.
        var lessons = entries.Where(e => !e.IsBreak).ToList();
        // Keyed by (day, slot id), so every lesson sharing a day and slot lands in one list; break
        // entries were already dropped above.
        var byCell = lessons
            .GroupBy(e => (e.DayOfWeek, e.TimeSlotId))
            .ToDictionary(g => g.Key, g => g.ToList());

        // Days 6 and 7 are taken from lessons only, and any other day number outside 1–5 is
        // ignored, so such lessons never get a column.
        var dayNumbers = lessons.Select(e => e.DayOfWeek).Where(d => d is 6 or 7);
        // Monday to Friday always appear, and weekend days only when a lesson uses them. For
        // example, lessons on days 2 and 6 give the columns 1, 2, 3, 4, 5, 6.
        var dayList = Enumerable.Range(1, 5).Concat(dayNumbers).Distinct().Order().ToList();
        var days = dayList.Select(d => new TimetableDay { DayOfWeek = d }).ToList();

        var outSlots = new List<TimetableSlot>();
        // Rows follow SlotOrder, whatever order the caller passed.
        foreach (var slot in slots.OrderBy(s => s.SlotOrder))
        {
            var row = new TimetableSlot
            {
                Name = slot.Name,
                StartTime = slot.StartTime,
                EndTime = slot.EndTime,
                IsBreak = slot.IsBreak
            };
            // One cell is added per day in dayList order, so every row has exactly as many cells
            // as there are day columns.
            foreach (var day in dayList)
            {
                // A break slot always gets empty cells, even when a lesson entry points at it.
                if (slot.IsBreak || !byCell.TryGetValue((day, slot.Id), out var here) || here.Count == 0)
                {
                    row.Cells.Add(new TimetableCell());
                    continue;
                }
                // Subject, teacher and room come from the first entry only, while codes and
                // classes are merged across all entries in the cell.
                var first = here[0];
                var classNames = here
                    .Select(e => ClassOf(e)).Where(c => c.Length > 0).Distinct().ToList();
                // Empty codes and duplicates are dropped before joining. For example, entries for
                // groups with codes 7A and 7B in one cell give "7A / 7B" with LessonCount 2. With
                // forTeacher the codes are class codes, which fall back to group codes.
                row.Cells.Add(new TimetableCell
                {
                    Code = string.Join(" / ",
                        here.Select(e => forTeacher ? ClassCodeOf(e) : GroupCodeOf(e))
                            .Where(c => c.Length > 0).Distinct()),
                    Subject = first.SubjectName ?? string.Empty,
                    Teacher = forTeacher ? string.Empty : (first.TeacherName ?? string.Empty),
                    Room = first.RoomName ?? string.Empty,
                    Classes = classNames,
                    LessonCount = here.Count
                });
            }
            outSlots.Add(row);
        }
        return (days, outSlots);
    }

    /// <summary>
    /// A teaching group's code, falling back to its name when the group has no code.
    /// </summary>
    private static string GroupCodeOf(Library.Models.DTOs.TimetableEntryDetailDto e)
        => !string.IsNullOrWhiteSpace(e.TeachingGroupCode)
            ? e.TeachingGroupCode!
            : e.TeachingGroupName ?? string.Empty;

    /// <summary>
    /// A class's code, falling back to the teaching group the entry is for.
    /// </summary>
    private static string ClassCodeOf(Library.Models.DTOs.TimetableEntryDetailDto e)
        => !string.IsNullOrWhiteSpace(e.ClassCode) ? e.ClassCode! : GroupCodeOf(e);

    /// <summary>A class's name, falling back to its code - mirrors <see cref="ClassCodeOf"/>.</summary>
    private static string ClassOf(Library.Models.DTOs.TimetableEntryDetailDto e)
        => !string.IsNullOrWhiteSpace(e.ClassName) ? e.ClassName! : ClassCodeOf(e);

    /// <summary>Previews the general-teacher timetable.</summary>
    public static async Task PreviewGeneralAsync(
        IServiceProvider services, string timetableName,
        IEnumerable<Library.Models.TimeSlot> slots,
        IEnumerable<Library.Models.DTOs.TimetableEntryDetailDto> entries)
    {
        // With forTeacher false, the cells show teaching-group codes and the first entry's teacher
        // name.
        var (days, grid) = Grid(slots, entries, forTeacher: false);
        await PreviewAsync(services, GeneralReportTypeCode,
            "Report_Timetable_Title", "School timetable", timetableName, string.Empty,
            days, grid,
            $"Timetable_{DateTime.Now:yyyyMMdd_HHmm}");
    }

    /// <summary>
    /// Previews one teacher's individual timetable - laid out over the slots that apply to
    /// the slot types the teacher's lessons use.
    /// </summary>
    public static async Task PreviewTeacherAsync(
        IServiceProvider services, string timetableName, string teacherName,
        IEnumerable<Library.Models.DTOs.TimetableEntryDetailDto> teacherEntries)
    {
        // Every slot of the current school is loaded, since the caller supplies only entries.
        var context = services.GetRequiredService<ISchoolContext>();
        var repo = services.GetRequiredService<ITimeSlotRepository>();
        var allSlots = await repo.GetAllAsync(context.CurrentSchoolId);

        var entryList = teacherEntries.ToList();
        // used holds the slots the teacher teaches in. types holds those slots' type ids, which
        // may include null.
        var used = entryList.Select(e => e.TimeSlotId).ToHashSet();
        var types = allSlots.Where(s => used.Contains(s.Id)).Select(s => s.AppliesToTypeId).ToHashSet();

        // A slot is kept when it has no type, shares a type with one of the teacher's slots, or
        // holds one of the teacher's lessons. For example, if all the teacher's lessons sit in
        // type-2 slots, then type-3 slots drop out and untyped slots remain.
        var (days, grid) = Grid(
            allSlots.Where(s => !s.AppliesToTypeId.HasValue || types.Contains(s.AppliesToTypeId)
                                || used.Contains(s.Id)).ToList(),
            entryList, forTeacher: true);

        // The file name keeps only the letters and digits of the teacher's name, plus the date.
        await PreviewAsync(services, TeacherReportTypeCode,
            "Lbl_TT_ReportTitle", "Individual timetable", timetableName, teacherName,
            days, grid,
            $"Timetable_{new string(teacherName.Where(char.IsLetterOrDigit).ToArray())}_{DateTime.Now:yyyyMMdd}");
    }

    /// <summary>Assembles the shared header and lands the run in the engine's preview.</summary>
    private static async Task PreviewAsync(
        IServiceProvider services, string reportTypeCode, string titleKey, string titleFallback,
        string timetableName, string teacherName,
        List<TimetableDay> days, List<TimetableSlot> grid, string fileName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A null from PrepareAsync means there is no usable design for this report type, so the
        // run stops with a message the user can act on.
        var rendering = await runner.PrepareAsync(reportTypeCode)
                        ?? throw new InvalidOperationException(
                            "The timetable design chosen in Settings is not available. "
                            + "Choose a design again in Settings > Report designs.");

        var loc = services.GetRequiredService<Services.ILocalizationService>();
        string title = loc.Translate(titleKey, titleFallback);
        var context = services.GetRequiredService<ISchoolContext>();
        var document = new TimetableDocument
        {
            School = rendering.School,
            Title = title,
            AcademicYear = context.CurrentAcademicYearName ?? string.Empty,
            TimetableName = timetableName,
            TeacherName = teacherName,
            Days = days,
            Slots = grid
        };
        // The window title adds the teacher's name when one is given. Otherwise it adds the
        // timetable name, which is the general report's case because it passes an empty teacher
        // name.
        runner.Preview(rendering, new ReportRun
        {
            Documents = [document],
            Title = string.IsNullOrEmpty(teacherName) ? title + " – " + timetableName : title + " – " + teacherName,
            FileName = fileName
        });
    }

    /// <summary>
    /// Renders a sample timetable with a chosen design for the Report design library's
    /// Preview, headed by the school the engine renders for.
    /// </summary>
    public static async Task PreviewSampleAsync(
        IServiceProvider services, string reportTypeCode, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // The design file given here is prepared in place of the one chosen in Settings. It is
        // also passed again below as TemplatePathOverride.
        var rendering = await runner.PrepareAsync(reportTypeCode, templatePath)
                        ?? throw new InvalidOperationException(
                            $"'{templatePath}' is not a report engine design.");

        // The sample builders receive the folder of bundled app images.
        string home = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Each builder is asked for one sample, and only the first document is used.
        var sample = (reportTypeCode == TeacherReportTypeCode
            ? TimetableSamples.Teacher(1, home)
            : TimetableSamples.School(1, home)).First();
        // The card's header is the school the engine renders the preview for.
        sample.School = rendering.School;

        var loc = services.GetRequiredService<Services.ILocalizationService>();
        // The window title is the localized word for preview followed by the design name, which is
        // also used in the file name.
        string title = loc.Translate("Settings_ReportDesigns_Preview", "Preview");
        runner.Preview(rendering, new ReportRun
        {
            Documents = [sample],
            TemplatePathOverride = templatePath,
            Title = title + " – " + designName,
            FileName = "Sample_" + designName
        });
    }
}
