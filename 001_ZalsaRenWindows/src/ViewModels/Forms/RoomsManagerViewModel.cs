/*
 * Lists the current school's rooms sorted by name and lets the user create, edit or delete one
 * through a single set of edit fields. Selecting a room copies its values into EditName,
 * EditCapacity and EditType. Save writes them back onto the selected room and updates it, or
 * inserts a new room when nothing is selected. Every save or delete reloads the whole list and
 * ends in StartNew, so the selection and fields are cleared afterwards. The constructor loads
 * nothing; InitializeAsync must be called to fill the list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class RoomsManagerViewModel : ViewModelBase
{
    private readonly IRoomRepository _rooms;
    private readonly ISchoolContext _schoolContext;

    public ObservableCollection<Room> Rooms { get; } = new ObservableCollection<Room>();
    /// <summary>
    /// These are the choices offered for EditType; "Classroom" is also the default that StartNew
    /// restores.
    /// </summary>
    public IReadOnlyList<string> RoomTypes { get; } = new[] { "Classroom", "Lab", "Hall", "ICT", "ExamHall", "Other" };

    private Room? _selected;
    public Room? Selected
    {
        get => _selected;
        set
        {
            // HasSelection is computed from _selected and has no setter, so its change is raised
            // by hand here. Setting null does not clear the edit fields; StartNew clears them
            // itself.
            SetField(ref _selected, value);
            OnPropertyChanged(nameof(HasSelection));
            if (value != null) PopulateEditFields(value);
        }
    }
    public bool HasSelection => _selected != null;

    private string _editName = string.Empty;
    private int _editCapacity;
    private string _editType = "Classroom";

    public string EditName
    {
        get => _editName;
        set => SetField(ref _editName, value);
    }

    public int EditCapacity
    {
        get => _editCapacity;
        set => SetField(ref _editCapacity, value);
    }

    public string EditType
    {
        get => _editType;
        set => SetField(ref _editType, value);
    }

    public ICommand OpenHelpCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }

    public RoomsManagerViewModel(IRoomRepository rooms, ISchoolContext schoolContext)
    {
        _rooms = rooms ?? throw new ArgumentNullException(nameof(rooms));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        NewCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // Delete is enabled only while a room is selected, through HasSelection.
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => HasSelection);

        OpenHelpCommand = new RelayCommand(_ =>
        {
            // The help service is looked up at click time; if none is registered the cast yields
            // null and the click does nothing.
            var helpService = App.Services.GetService(typeof(IHelpService)) as IHelpService;
            helpService?.OpenTo("forms.rooms");
        });
    }

    public async Task InitializeAsync()
    {
        await LoadAsync();
    }

    private void PopulateEditFields(Room r)
    {
        EditName = r.Name;
        EditCapacity = r.Capacity;
        EditType = r.RoomType;
    }

    private async Task LoadAsync()
    {
        Rooms.Clear();
        // Rooms are fetched for the current school and ordered by Name, so "Lab 2" and "Hall A"
        // show as "Hall A", "Lab 2".
        foreach (var c in (await _rooms.GetAllAsync(_schoolContext.CurrentSchoolId)).OrderBy(r => r.Name))
        {
            Rooms.Add(c);
        }
        // Ending every load with StartNew means each save or delete also leaves the form cleared
        // and nothing selected.
        StartNew();
    }

    private void StartNew()
    {
        Selected = null;
        EditName = string.Empty;
        EditCapacity = 0;
        EditType = "Classroom";
    }

    private async Task SaveAsync()
    {
        using var busy = Busy.Begin();
        // A blank or whitespace name silently abandons the save; capacity and type are not
        // checked, so a capacity of 0 is stored as is.
        if (string.IsNullOrWhiteSpace(EditName)) return;

        if (Selected != null)
        {
            // The edits go straight onto the Room held in Rooms before UpdateAsync runs; if that
            // call throws, the list keeps the new values and the reload is skipped.
            Selected.Name = EditName;
            Selected.Capacity = EditCapacity;
            Selected.RoomType = EditType;
            await _rooms.UpdateAsync(_schoolContext.CurrentSchoolId, Selected);
        }
        else
        {
            // New rooms always start active.
            var r = new Room
            {
                Name = EditName,
                Capacity = EditCapacity,
                RoomType = EditType,
                IsActive = true
            };
            await _rooms.InsertAsync(_schoolContext.CurrentSchoolId, r);
        }
        // The list is reloaded rather than patched, so it shows what the repository now holds, in
        // name order.
        await LoadAsync();
    }

    private async Task DeleteAsync()
    {
        using var busy = Busy.Begin();
        // The check repeats the command's can-execute rule for calls that reach this method
        // directly.
        if (Selected == null) return;
        await _rooms.DeleteAsync(_schoolContext.CurrentSchoolId, Selected.Id);
        await LoadAsync();
    }
}
