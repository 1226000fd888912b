/*
 * Drives a dialog that edits the teacher, room and notes of one timetable entry. LoadForEntryAsync
 * must run first: it keeps the entry, builds the summary line, fills the teacher and room lists
 * for the current school and year, and pre-selects the entry's current values. SaveCommand then
 * re-reads the stored entry, overwrites only those three fields and submits it. On success it sets
 * DialogResult and raises CloseRequested; on failure it lists the reported conflicts and leaves
 * the form open.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Edit-existing-entry sheet. Lets the admin change the teacher, room
/// and notes of an existing timetable block.
///
/// Saving goes through ITimetableService.SaveEntryAsync, so an attempted
/// reassignment that would double-book is rejected and the conflicts
/// are shown.
/// </summary>
public class TimetableEntryEditViewModel : ViewModelBase
{
    private readonly ITimetableService _timetableService;
    private readonly IEmployeeRepository _employees;
    private readonly IRoomRepository _rooms;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    /// <summary>
    /// Set by LoadForEntryAsync. SaveAsync uses only its Id and does nothing while it is null.
    /// </summary>
    private TimetableEntryDetailDto? _entry;

    public ObservableCollection<EmployeeWithUserDto> AvailableTeachers { get; } = new();
    public ObservableCollection<Library.Models.Room> AvailableRooms { get; } = new();

    /// <summary>Human-readable description shown at the top of the form
    /// so the admin knows which block they're editing — TG name + day +
    /// time. Empty until loaded.</summary>
    public string DisplayInfo { get; private set; } = string.Empty;

    private EmployeeWithUserDto? _selectedTeacher;
    public EmployeeWithUserDto? SelectedTeacher
    {
        get => _selectedTeacher;
        set => SetField(ref _selectedTeacher, value);
    }

    private Library.Models.Room? _selectedRoom;
    public Library.Models.Room? SelectedRoom
    {
        get => _selectedRoom;
        set => SetField(ref _selectedRoom, value);
    }

    private string _notes = string.Empty;
    public string Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    /// <summary>
    /// Stays null until a save succeeds, then becomes true; nothing here sets it to false.
    /// </summary>
    public bool? DialogResult { get; private set; }

    /// <summary>
    /// Raised only after DialogResult has been set to true, so a handler can already read it.
    /// </summary>
    public event Action? CloseRequested;

    public ICommand SaveCommand { get; }
    public ICommand ClearTeacherCommand { get; }
    public ICommand ClearRoomCommand { get; }
    public ICommand OpenHelpCommand { get; }

    public TimetableEntryEditViewModel(
        ITimetableService timetableService,
        IEmployeeRepository employees,
        IRoomRepository rooms,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        _timetableService = timetableService ?? throw new ArgumentNullException(nameof(timetableService));
        _employees = employees ?? throw new ArgumentNullException(nameof(employees));
        _rooms = rooms ?? throw new ArgumentNullException(nameof(rooms));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // A null selection is saved as no teacher, so clearing removes the assignment.
        ClearTeacherCommand = new RelayCommand(_ => { SelectedTeacher = null; });
        ClearRoomCommand = new RelayCommand(_ => { SelectedRoom = null; });
        // IHelpService is looked up on each click; if it is not registered, the click does
        // nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.timetable-entry"));
    }

    public async Task LoadForEntryAsync(TimetableEntryDetailDto entry)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));

        // Build the human-readable summary at the top of the form so
        // the admin sees at a glance which block they're editing.
        var dayLocalised = DayNames.For(entry.DayOfWeek, _localization);
        // For example, "Maths" becomes " · Maths", while a blank subject drops the separator
        // entirely.
        var subjectPart = string.IsNullOrWhiteSpace(entry.SubjectName) ? string.Empty : $" · {entry.SubjectName}";
        DisplayInfo = $"{entry.TeachingGroupName}{subjectPart} — {dayLocalised}, {entry.TimeSlotName}";
        // DisplayInfo has a plain private setter rather than SetField, so the change is announced
        // by hand.
        OnPropertyChanged(nameof(DisplayInfo));

        var schoolId = _schoolContext.CurrentSchoolId;
        var academicYearId = _schoolContext.CurrentAcademicYearId;

        // Cleared first so that loading again doesn't duplicate items; teachers are sorted by last
        // name, then first name.
        AvailableTeachers.Clear();
        foreach (var t in (await _employees.GetEmployeesWithUserAsync(schoolId, academicYearId))
                          .OrderBy(e => e.LastName).ThenBy(e => e.FirstName))
            AvailableTeachers.Add(t);

        AvailableRooms.Clear();
        // Only active rooms are offered, sorted by name.
        foreach (var r in (await _rooms.GetAllAsync(schoolId)).Where(r => r.IsActive).OrderBy(r => r.Name))
            AvailableRooms.Add(r);

        // Pre-select the current teacher/room if they're set so the
        // admin sees them highlighted in the dropdown rather than
        // blank. If they're not set we leave the dropdown empty.
        SelectedTeacher = entry.TeacherId.HasValue
            ? AvailableTeachers.FirstOrDefault(e => e.EmployeeId == entry.TeacherId.Value)
            : null;

        // If the current teacher or room is not in its list (for example, an inactive room), the
        // selection stays empty. Saving then writes null for that field.
        SelectedRoom = entry.RoomId.HasValue
            ? AvailableRooms.FirstOrDefault(r => r.Id == entry.RoomId.Value)
            : null;

        // A null note is shown as an empty string so the text field always has a value.
        Notes = entry.Notes ?? string.Empty;
    }

    private async Task SaveAsync()
    {
        // Save before load is ignored.
        if (_entry is null) return;

        var schoolId = _schoolContext.CurrentSchoolId;

        // Fetch the full entity so the fields this form doesn't edit
        // round-trip unchanged through SaveEntryAsync.
        var e = await _timetableService.GetEntryAsync(schoolId, _entry.Id);
        // A null result means the entry is no longer stored; a warning is shown and the form stays
        // open.
        if (e is null)
        {
            System.Windows.MessageBox.Show("Entry no longer exists.", "Save Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Only these three fields change; the rest keep the values just fetched.
        e.TeacherId = SelectedTeacher?.EmployeeId;
        e.RoomId = SelectedRoom?.Id;
        // Whitespace-only notes are stored as null. Other notes are trimmed, so "  Lab  " becomes
        // "Lab".
        e.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();

        // The service decides whether the new teacher or room double-books; its result carries
        // either Success or a list of conflicts.
        var result = await _timetableService.SaveEntryAsync(schoolId, e);
        if (result.Success)
        {
            DialogResult = true;
            CloseRequested?.Invoke();
        }
        else
        {
            // Each conflict goes on its own bulleted line. The form stays open so the user can
            // change the selection and try again.
            var msg = string.Join("\n", result.Conflicts.Select(c => $"• {c.Message}"));
            System.Windows.MessageBox.Show(
                $"Could not save entry:\n{msg}",
                "Conflict Detected",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }
}
