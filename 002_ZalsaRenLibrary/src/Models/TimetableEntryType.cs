/*
 * Names the kinds of timetable row, each stored by its explicit integer.
 */
namespace ZalsaRen.Library.Models;

/// Discriminator for a Timetable row.
/// Lesson is the historical default — every row from before this discriminator is a
/// Lesson, so the column's default-zero is the safe value.
///
/// The enum lives in its own file because it's referenced across the timetable
/// generator, repository, timetable grid, and timetable editor. Keeping it in
/// the Database Access project lets every consumer reference the same type.
public enum TimetableEntryType
{
    /// <summary>
    /// Values are fixed explicitly, so reordering members cannot change what stored rows mean.
    /// </summary>
    Lesson = 0,
    Break = 1,
    Exam = 2,
    Prep = 3,
    Extra = 4
}
