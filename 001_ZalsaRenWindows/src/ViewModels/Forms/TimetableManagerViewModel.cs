/*
 * Drives the timetable manager screen. InitializeAsync must run first because it loads the
 * timetable types and the active-class options that LoadAsync uses to label each timetable with
 * its class. Selecting a timetable copies its name, type and class into the edit fields, and
 * clearing the selection resets them. Every command that writes through the services reloads the
 * list afterwards. That reload ends with StartNew, so nothing stays selected. Delete and repair
 * ask for confirmation in a message box first, and outcomes are reported through StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// The Timetable manager — create and edit the timetables a school plans against, and publish
/// or unpublish each one.
/// </summary>
public class TimetableManagerViewModel : ViewModelBase
{
	/// <summary>
	/// _timetables lists, creates, deletes, publishes and generates timetables, while
	/// _timetableRepo is used here only to update an existing one.
	/// </summary>
	private readonly ITimetableService _timetables;
	private readonly ITimetableRepository _timetableRepo;
	private readonly ITimetableTypeRepository _types;
	private readonly IClassRepository _classes;
	private readonly ITimetableRepairService _repair;
	private readonly ISchoolContext _schoolContext;
	private readonly ILocalizationService _localization;

	public ObservableCollection<Timetable> Timetables { get; } = new();
	public ObservableCollection<TimetableType> Types { get; } = new();
	public ObservableCollection<TimetableClassOption> Classes { get; } = new();

	private Timetable? _selected;
	public Timetable? Selected
	{
		get => _selected;
		set
		{
			// Both flags read _selected, so they are announced after it changes. The edit fields
			// then follow the new selection or return to their defaults.
			SetField(ref _selected, value);
			OnPropertyChanged(nameof(HasSelection));
			OnPropertyChanged(nameof(IsSelectedPublished));
			if (value != null) PopulateEditFields(value);
			else ClearEditFields();
		}
	}

	public bool HasSelection => _selected != null;
	public bool IsSelectedPublished => _selected?.IsPublished ?? false;

	private string _editName = string.Empty;
	public string EditName { get => _editName; set => SetField(ref _editName, value); }
	/// <summary>
	/// EditType is null when Types is empty or holds no type matching the selected timetable.
	/// </summary>
	public TimetableType? EditType { get => _editType; set => SetField(ref _editType, value); }
	public TimetableClassOption? EditClass { get => _editClass; set => SetField(ref _editClass, value); }
	private TimetableType? _editType;
	private TimetableClassOption? _editClass;

	private string _statusMessage = string.Empty;
	/// <summary>
	/// Setting the message also notifies HasStatusMessage, which is derived from it.
	/// </summary>
	public string StatusMessage { get => _statusMessage; set { SetField(ref _statusMessage, value); OnPropertyChanged(nameof(HasStatusMessage)); } }
	public bool HasStatusMessage => !string.IsNullOrWhiteSpace(_statusMessage);

	public ICommand NewCommand { get; }
	public ICommand SaveCommand { get; }
	public ICommand DeleteCommand { get; }
	public ICommand PublishCommand { get; }
	public ICommand UnpublishCommand { get; }
	public ICommand GenerateFromClassesCommand { get; }
	public ICommand RepairMisplacedCommand { get; }
	public ICommand OpenHelpCommand { get; }

	public TimetableManagerViewModel(
		ITimetableService timetables,
		ITimetableRepository timetableRepo,
		ITimetableTypeRepository types,
		IClassRepository classes,
		ITimetableRepairService repair,
		ISchoolContext schoolContext,
		ILocalizationService localization)
	{
		_timetables = timetables ?? throw new ArgumentNullException(nameof(timetables));
		_timetableRepo = timetableRepo ?? throw new ArgumentNullException(nameof(timetableRepo));
		_types = types ?? throw new ArgumentNullException(nameof(types));
		_classes = classes ?? throw new ArgumentNullException(nameof(classes));
		_repair = repair ?? throw new ArgumentNullException(nameof(repair));
		_localization = localization ?? throw new ArgumentNullException(nameof(localization));
		_schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

		NewCommand = new RelayCommand(_ => StartNew());
		SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
		// Delete, publish and unpublish need a selection, and publish and unpublish also depend on
		// its published flag, so at most one of those two is enabled.
		DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => HasSelection);
		PublishCommand = new AsyncRelayCommand(_ => SetPublishedAsync(true), _ => HasSelection && !IsSelectedPublished);
		UnpublishCommand = new AsyncRelayCommand(_ => SetPublishedAsync(false), _ => HasSelection && IsSelectedPublished);
		GenerateFromClassesCommand = new AsyncRelayCommand(_ => GenerateFromClassesAsync());
		RepairMisplacedCommand = new AsyncRelayCommand(_ => RepairMisplacedAsync());
		// The help service is looked up when the command runs. If no IHelpService is returned, the
		// null-conditional call makes the click do nothing.
		OpenHelpCommand = new RelayCommand(_ =>
			(App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.timetable"));
	}

	public async Task InitializeAsync()
	{
		long schoolId = _schoolContext.CurrentSchoolId;
		// Make sure the standard timetable types exist for this school.
		await _types.EnsureSystemTypesAsync(schoolId);
		Types.Clear();
		foreach (var t in await _types.GetAllAsync(schoolId)) Types.Add(t);

		Classes.Clear();
		// The school-wide option always comes first, so a timetable without a class has an entry
		// to match in the picker.
		Classes.Add(TimetableClassOption.None);
		// Only active classes are offered, sorted by class code without regard to case.
		foreach (var c in (await _classes.GetClassesAsync(schoolId)).Where(c => c.IsActive).OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
			Classes.Add(new TimetableClassOption(c.Id, c.ClassDisplay));

		await LoadAsync();
	}

	private async Task LoadAsync()
	{
		long schoolId = _schoolContext.CurrentSchoolId;
		Timetables.Clear();
		// Built from Classes, so it needs InitializeAsync to have filled that list. A timetable
		// whose class is not among the active options keeps the ClassDisplay the service returned.
		var classNames = Classes.Where(c => c.ClassId.HasValue)
			.ToDictionary(c => c.ClassId!.Value, c => c.Display);
		foreach (var tt in await _timetables.ListAsync(schoolId))
		{
			if (tt.ClassId.HasValue && classNames.TryGetValue(tt.ClassId.Value, out var display)) tt.ClassDisplay = display;
			Timetables.Add(tt);
		}
		// Every reload finishes on a blank new entry, so after saving, deleting, publishing or
		// repairing, nothing stays selected.
		StartNew();
	}

	private void StartNew()
	{
		// Clearing Selected already runs ClearEditFields, and the assignments below leave the same
		// defaults.
		Selected = null;
		EditName = string.Empty;
		EditType = Types.FirstOrDefault();
		EditClass = TimetableClassOption.None;
	}

	private void PopulateEditFields(Timetable tt)
	{
		EditName = tt.Name ?? string.Empty;
		EditType = Types.FirstOrDefault(t => t.Id == tt.TimetableTypeId);
		// A class id with no active option, or a null id, falls back to the school-wide option.
		EditClass = Classes.FirstOrDefault(c => c.ClassId == tt.ClassId) ?? TimetableClassOption.None;
	}

	private void ClearEditFields()
	{
		EditName = string.Empty;
		EditType = Types.FirstOrDefault();
		EditClass = TimetableClassOption.None;
	}

	/// <summary>
	/// Find lessons that ended up on the wrong class's timetable and offer to move them.
	/// Lessons the repair cannot place on its own are left alone and reported.
	/// </summary>
	private async Task RepairMisplacedAsync()
	{
		StatusMessage = string.Empty;
		long schoolId = _schoolContext.CurrentSchoolId;

		// The preview only counts. Nothing moves until the user answers Yes and RepairAsync runs.
		var preview = await _repair.PreviewAsync(schoolId);
		if (preview.Misplaced.Count == 0)
		{
			StatusMessage = _localization.Translate("TimetableManager_Repair_None", "Every lesson is on the right class's timetable.");
			return;
		}

		// With 5 misplaced, 3 movable and 2 needing attention, the placeholders fill as 5, 3 and
		// 2.
		if (MessageBox.Show(
				string.Format(System.Globalization.CultureInfo.CurrentCulture,
					_localization.Translate("TimetableManager_Repair_Confirm",
						"{0} lesson(s) are on the wrong class's timetable.\n\n{1} can be moved to the class that is actually taught them.\n{2} need you to decide, and will be left alone.\n\nMove them now?"),
					preview.Misplaced.Count, preview.Movable, preview.NeedsAttention),
				_localization.Translate("TimetableManager_Repair_Title", "Misplaced lessons"),
				MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
				_localization.Translate("TimetableManager_Repair_Cancelled", "{0} misplaced lesson(s) left as they are."),
				preview.Misplaced.Count);
			return;
		}

		// RepairAsync is given only the school id, so the counts reported afterwards come from its
		// result and not from the preview.
		var result = await _repair.RepairAsync(schoolId);
		await LoadAsync();

		// Which message is shown depends only on whether any lesson still needs attention after
		// the move.
		StatusMessage = result.NeedsAttention.Count == 0
			? string.Format(System.Globalization.CultureInfo.CurrentCulture,
				_localization.Translate("TimetableManager_Repair_Done", "Moved {0} lesson(s) to the right timetable."),
				result.Moved)
			: string.Format(System.Globalization.CultureInfo.CurrentCulture,
				_localization.Translate("TimetableManager_Repair_DonePartly",
					"Moved {0} lesson(s). {1} still need attention — open each class and place them by hand."),
				result.Moved, result.NeedsAttention.Count);
	}

	private async Task SaveAsync()
	{
		// The busy scope is disposed whenever the method returns, including the early return for a
		// blank name.
		using var busy = Busy.Begin();
		// A blank or whitespace-only name saves nothing and shows no message.
		if (string.IsNullOrWhiteSpace(EditName)) return;
		long schoolId = _schoolContext.CurrentSchoolId;
		// With a selection, the existing timetable is changed in place and updated. Without one, a
		// new unpublished, unlocked timetable is created for the current academic year.
		if (_selected is { } existing)
		{
			existing.Name = EditName;
			// A null type keeps the old type id, while a null or school-wide class option clears
			// ClassId.
			if (EditType is not null) existing.TimetableTypeId = EditType.Id;
			existing.ClassId = EditClass?.ClassId;
			await _timetableRepo.UpdateAsync(schoolId, existing);
		}
		else
		{
			// If no type is chosen, the new timetable is sent with type id 0.
			await _timetables.CreateAsync(schoolId, new Timetable
			{
				AcademicYearId = _schoolContext.CurrentAcademicYearId,
				TimetableTypeId = EditType?.Id ?? 0,
				ClassId = EditClass?.ClassId,
				Name = EditName,
				IsPublished = false,
				IsLocked = false
			});
		}
		await LoadAsync();
	}

	private async Task DeleteAsync()
	{
		if (_selected == null) return;
		long schoolId = _schoolContext.CurrentSchoolId;
		// The lessons are counted before asking, so the prompt can say how many go with the
		// timetable. The empty case gets a shorter question.
		int lessons = await _timetables.CountEntriesAsync(schoolId, _selected.Id);
		string message = lessons == 0
			? string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization.Translate("TimetableManager_Delete_ConfirmEmpty", "Delete the timetable \"{0}\"?"), _selected.Name)
			: string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization.Translate("TimetableManager_Delete_Confirm", "Delete the timetable \"{0}\" and the {1} lesson(s) on it?\n\nThe lessons are removed with it — they cannot be reached once the timetable is gone."), _selected.Name, lessons);
		if (MessageBox.Show(message, _localization.Translate("TimetableManager_Delete_Title", "Delete timetable"),
				MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

		await _timetables.DeleteAsync(schoolId, _selected.Id);
		await LoadAsync();
		// The number reported is the count taken before the delete, not one returned by it.
		StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization.Translate("TimetableManager_Delete_Done", "Deleted the timetable and {0} lesson(s)."), lessons);
	}

	/// <summary>
	/// Create or link one timetable per active class and report how many were created,
	/// linked or skipped.
	/// </summary>
	private async Task GenerateFromClassesAsync()
	{
		using var busy = Busy.Begin();
		StatusMessage = string.Empty;
		// For example, Created 2, Adopted 1 and Skipped 0 produce "2 created, 1 linked to existing
		// timetables."
		var result = await _timetables.GenerateClassTimetablesAsync(_schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId);
		await LoadAsync();

		var parts = new List<string>();
		if (result.Created > 0) parts.Add($"{result.Created} created");
		if (result.Adopted > 0) parts.Add($"{result.Adopted} linked to existing timetables");
		if (result.Skipped > 0) parts.Add($"{result.Skipped} skipped (already covered)");
		// When all three counts are zero, the report says no active classes were found.
		StatusMessage = parts.Count == 0
			? "No active classes found to generate timetables for."
			: string.Join(", ", parts) + ".";
	}

	private async Task SetPublishedAsync(bool publish)
	{
		using var busy = Busy.Begin();
		if (_selected == null) return;
		long schoolId = _schoolContext.CurrentSchoolId;
		if (publish) await _timetables.PublishAsync(schoolId, _selected.Id);
		else await _timetables.UnpublishAsync(schoolId, _selected.Id);
		// The flag is set locally and announced so the publish buttons react at once, before the
		// reload replaces the list and clears the selection.
		_selected.IsPublished = publish;
		OnPropertyChanged(nameof(IsSelectedPublished));
		await LoadAsync();
	}
}

/// <summary>
/// A class picker entry pairing a nullable class id with its label. None carries a null id and
/// stands for a school-wide timetable, and ToString returns the label for display.
/// </summary>
public sealed class TimetableClassOption
{
	public static readonly TimetableClassOption None = new(null, "No class (school-wide)");
	public TimetableClassOption(long? classId, string display)
	{
		ClassId = classId;
		Display = display;
	}
	public long? ClassId { get; }
	public string Display { get; }
	public override string ToString() => Display;
}
