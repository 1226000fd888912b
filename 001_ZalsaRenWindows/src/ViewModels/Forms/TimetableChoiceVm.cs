/*
 * Represents one selectable timetable in a generation dialog. Its id, name and owning class are
 * fixed when it is constructed, while the selection and the lesson count are set afterwards.
 * Setting LessonCount also raises change notices for Subtitle and HasNoLessons because both are
 * computed from it.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One timetable offered by a generation dialog, with the number of lessons it already holds
/// beside it — so the people running a copy can see which timetable the one to copy from is,
/// even when it has a name nobody would pick.
/// </summary>
public sealed class TimetableChoiceVm(long id, string name, long? classId) : ViewModelBase
{
    private bool _isSelected;
    private int _lessonCount;

    public long Id { get; } = id;
    public string Name { get; } = name;

    /// <summary>The class the timetable belongs to, or null for a school-wide one.</summary>
    public long? ClassId { get; } = classId;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>How many lessons are on it.</summary>
    public int LessonCount
    {
        get => _lessonCount;
        set
        {
            // Subtitle and HasNoLessons have no fields of their own, so bound views refresh only
            // because of the two notices raised next.
            SetField(ref _lessonCount, value);
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(HasNoLessons));
        }
    }

    /// <summary>An empty template is exactly what is wanted, but worth knowing before it is built from.</summary>
    public bool HasNoLessons => LessonCount == 0;

    /// <summary>
    /// A count of 3 reads "3 lessons", while 0 and 1 get their own wording so the list never shows
    /// "0 lessons" or "1 lessons".
    /// </summary>
    public string Subtitle => LessonCount switch
    {
        0 => "No lessons found",
        1 => "1 lesson",
        _ => $"{LessonCount} lessons"
    };

    /// <summary>
    /// Makes the name appear wherever the object is shown without a template.
    /// </summary>
    public override string ToString() => Name;
}
