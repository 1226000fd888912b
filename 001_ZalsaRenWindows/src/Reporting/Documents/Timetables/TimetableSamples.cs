/*
 * Builds sample timetables: every document gets the same ten sittings from Periods and five
 * teaching days, numbered 1 to 5. Each sitting becomes a slot holding exactly one cell per day,
 * breaks included, so every row lines up with the Days columns. School fills cells from Lessons by
 * a rotating index, leaves a few periods free and adds one two-lesson cell. Teacher fills cells
 * with one of three classes and alternates Physics and Chemistry. Both are lazy iterators that
 * yield count identical documents, built only as the caller enumerates them.
 */
using System.Collections.Generic;
using System.Linq;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Timetables;

/// <summary>Sample timetables for the designer and the print preview.</summary>
public static class TimetableSamples
{
    /// <summary>
    /// The sittings, top to bottom. Break and Lunch are flagged, so they get empty cells and
    /// IsBreak rows. The times run on with no gaps, each end being the next start.
    /// </summary>
    private static readonly (string Name, string Start, string End, bool IsBreak)[] Periods =
    [
        ("P1", "07:30", "08:25", false),
        ("P2", "08:25", "09:20", false),
        ("P3", "09:20", "10:15", false),
        ("Break", "10:15", "10:35", true),
        ("P4", "10:35", "11:30", false),
        ("P5", "11:30", "12:25", false),
        ("Lunch", "12:25", "13:15", true),
        ("P6", "13:15", "14:10", false),
        ("P7", "14:10", "15:05", false),
        ("P8", "15:05", "16:00", false),
    ];

    /// <summary>
    /// Picked by (period * 3 + day) % 8. Biology carries an empty teacher, so cells that land on it
    /// show no teacher: P6 Monday is (7 * 3 + 1) % 8 = 6.
    /// </summary>
    private static readonly (string Code, string Subject, string Teacher, string Room)[] Lessons =
    [
        ("5SC-MATH", "Mathematics", "Paul", "B12"),
        ("5SC-PHY", "Physics", "Marie", "Lab 1"),
        ("5SC-CHEM", "Chemistry", "Serge", "Lab 2"),
        ("5SC-ENG", "English Language", "Chloé", "B12"),
        ("5SC-FRE", "French", "Arnaud", "B12"),
        ("5SC-ECM", "Education à la Citoyenneté et Morale", "Rose", "B14"),
        ("5SC-BIO", "Biology", "", "Lab 3"),
        ("5SC-PE", "Physical Education", "Thierry", "Field"),
    ];

    /// <summary>A whole timetable of 5 Science.</summary>
    public static IEnumerable<TimetableDocument> School(int count, string? imagesDirectory = null)
    {
        // Every pass builds a new document with the same content, so count only sets how many
        // copies the preview repeats.
        for (int i = 0; i < count; i++)
        {
            // Days 1 to 5 become Monday to Friday through TimetableDay.Date, which counts from a
            // Monday.
            var document = new TimetableDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "School timetable",
                AcademicYear = "2026/2027",
                TimetableName = "Form 5 Science – First term",
                Days = Enumerable.Range(1, 5).Select(day => new TimetableDay { DayOfWeek = day }).ToList(),
            };

            // period is the index into Periods, not the P number: index 3 is Break and index 4 is
            // P4.
            for (int period = 0; period < Periods.Length; period++)
            {
                (string name, string start, string end, bool isBreak) = Periods[period];
                var slot = new TimetableSlot { Name = name, StartTime = start, EndTime = end, IsBreak = isBreak };

                // day runs 1 to 5, matching the DayOfWeek values in Days, so cells are added in
                // column order.
                for (int day = 1; day <= 5; day++)
                {
                    // The breaks, and some free periods, are left empty.
                    if (isBreak || (period + day) % 7 == 0)
                    {
                        // Breaks, and any cell where (period + day) % 7 == 0, stay empty with
                        // LessonCount 0. For teaching rows that is P3 Friday (2 + 5), P5 Tuesday
                        // (5 + 2), P4 Wednesday (4 + 3) and P8 Friday (9 + 5).
                        slot.Cells.Add(new TimetableCell());
                        // Skipping here keeps the count at one cell per day: the empty cell stands
                        // in for the day.
                        continue;
                    }

                    (string code, string subject, string teacher, string room) =
                        Lessons[(period * 3 + day) % Lessons.Length];

                    // One double period, which is two lessons held together.
                    if (period == 1 && day == 3)
                    {
                        // P2 Wednesday (period 1, day 3) passes the free test, since 4 % 7 != 0,
                        // and is replaced by one cell with LessonCount 2. That cell makes IsClash
                        // true, so the document's ClashCount is 1 and HasClashes is true. The
                        // Lessons entry chosen above, index 6, is not used for it.
                        slot.Cells.Add(new TimetableCell
                        {
                            Code = "5SC-MATH / 5SC-PHY",
                            LessonCount = 2,
                            Classes = ["Form 5 Science"],
                        });
                        // Continuing prevents a second cell being added for the same day.
                        continue;
                    }

                    // Every other teaching cell holds one lesson. Across the 8 teaching rows that
                    // is 40 cells, minus 4 free cells, with 2 lessons in the double cell, so
                    // LessonCount totals 37. All cells name one class, so ClassCount is 1.
                    slot.Cells.Add(new TimetableCell
                    {
                        Code = code,
                        Subject = subject,
                        Teacher = teacher,
                        Room = room,
                        LessonCount = 1,
                        Classes = ["Form 5 Science"],
                    });
                }

                // Each slot is added in Periods order, so the rows print in time order.
                document.Slots.Add(slot);
            }

            // Nothing is built until the caller enumerates; For and ForTemplate do this with
            // ToList.
            yield return document;
        }
    }

    /// <summary>A teacher's timetable.</summary>
    public static IEnumerable<TimetableDocument> Teacher(int count, string? imagesDirectory = null)
    {
        // Cells rotate through these by (period + day) % 3. Their names become the cell codes and
        // the document's distinct classes, so ClassCount can reach 3.
        string[] classes = ["Form 5 Science", "Form 4 Science", "Lower Sixth S"];

        for (int i = 0; i < count; i++)
        {
            // A non-empty TeacherName is what makes IsTeacher true for this document.
            var document = new TimetableDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Teacher's timetable",
                AcademicYear = "2026/2027",
                TimetableName = "First term",
                TeacherName = "Mme Ngo Bakang Marie",
                Days = Enumerable.Range(1, 5).Select(day => new TimetableDay { DayOfWeek = day }).ToList(),
            };

            for (int period = 0; period < Periods.Length; period++)
            {
                (string name, string start, string end, bool isBreak) = Periods[period];
                var slot = new TimetableSlot { Name = name, StartTime = start, EndTime = end, IsBreak = isBreak };

                // As in School, there is one cell per day, and breaks get empty cells.
                for (int day = 1; day <= 5; day++)
                {
                    // A cell is free when (period * 2 + day) % 3 == 0. For P1 (period 0),
                    // Wednesday (day 3) is free, while Monday (2 % 3 = 2) has a lesson.
                    bool lesson = !isBreak && (period * 2 + day) % 3 != 0;
                    // For P1 Monday, (0 + 1) % 3 = 1 selects Form 4 Science. An odd period + day
                    // gives Chemistry in Lab 2; an even one gives Physics in Lab 1.
                    string @class = classes[(period + day) % classes.Length];

                    // Each cell holds at most one lesson, so this timetable never has a clash.
                    slot.Cells.Add(lesson
                        ? new TimetableCell
                        {
                            Code = @class,
                            Subject = (period + day) % 2 == 0 ? "Physics" : "Chemistry",
                            Room = (period + day) % 2 == 0 ? "Lab 1" : "Lab 2",
                            LessonCount = 1,
                            Classes = [@class],
                        }
                        : new TimetableCell());
                }

                // Rows are added in Periods order, the same as in School.
                document.Slots.Add(slot);
            }

            // As in School, each yielded document is a new object with the same content.
            yield return document;
        }
    }
}
