/*
 * Maintains a school's subject categories through one shared form that both adds and edits: a null
 * edit target means a save inserts, and a set one means it updates that category's id. Each
 * successful save clears the form and reloads the whole list from the repository, while a delete
 * only removes the row locally. Loading starts from the constructor without being awaited, so the
 * list fills in after the window opens. Every operation clears the error first and writes a
 * failure's message to ErrorMessage instead of letting it escape.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Backs the "Manage Categories" window.
///
/// Loads all subject categories for the current school, lets the user
/// add a new one (name + optional sort-order) or edit / delete an existing one.
/// </summary>
public class SubjectCategoryFormViewModel : ViewModelBase
{
    private readonly ISubjectCategoryRepository _categoryRepo;
    private readonly ISchoolContext             _schoolContext;

    /// <summary>Full list of categories for the current school, loaded at startup.</summary>
    public ObservableCollection<EditableCategoryRow> Categories { get; } = new();

    private string _categoryName = string.Empty;
    /// <summary>Input for the category name — used for both adding and editing.</summary>
    public string CategoryName
    {
        get => _categoryName;
        // Null input is stored as empty, and CanSave is re-announced because it depends on this
        // text.
        set { SetField(ref _categoryName, value ?? string.Empty); OnPropertyChanged(nameof(CanSave)); }
    }

    /// <summary>
    /// New and cleared forms start at order 1; ClearForm restores this value.
    /// </summary>
    private int _categoryOrder = 1;
    /// <summary>Input for the display sort-order.</summary>
    public int CategoryOrder
    {
        get => _categoryOrder;
        set => SetField(ref _categoryOrder, value);
    }

    /// <summary>True when not busy and <see cref="CategoryName"/> holds a non-empty value.</summary>
    public bool CanSave => !_isBusy && !string.IsNullOrWhiteSpace(CategoryName);

    /// <summary>True when editing an existing category (not adding a new one).</summary>
    public bool IsEditMode => _editTarget != null;

    /// <summary>Opens the help topic for this screen.</summary>
    public ICommand OpenHelpCommand { get; }

    /// <summary>Saves the current form values as a new category or an update to the edited one.</summary>
    public ICommand SaveCommand { get; }

    /// <summary>Discards the form without saving.</summary>
    public ICommand CancelEditCommand { get; }

    /// <summary>Loads the given row's values into the form for editing.</summary>
    public ICommand EditCategoryCommand { get; }

    /// <summary>Removes the given category row.</summary>
    public ICommand DeleteCategoryCommand { get; }

    /// <summary>Closes the window.</summary>
    public ICommand CloseCommand { get; }

    /// <summary>
    /// Null means add mode; IsEditMode reads this field, so every assignment is followed by a
    /// change notice for IsEditMode.
    /// </summary>
    private EditableCategoryRow? _editTarget;
    /// <summary>
    /// A plain field, not a notifying property, so SaveAsync raises the CanSave change itself when
    /// it sets and clears the flag.
    /// </summary>
    private bool _isBusy;
    private string? _errorMessage;

    /// <summary>Most recent error message, or null when the last operation succeeded. Drives the shared error banner.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    /// <summary>True when <see cref="ErrorMessage"/> holds a value — toggles the shared error banner.</summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Fires when the window should close.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Wires repositories and commands, then fires LoadAsync in the background.</summary>
    public SubjectCategoryFormViewModel(ISubjectCategoryRepository categoryRepo,
                                        ISchoolContext schoolContext)
    {
        _categoryRepo  = categoryRepo  ?? throw new ArgumentNullException(nameof(categoryRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        SaveCommand        = new AsyncRelayCommand(_ => SaveAsync(), _ => CanSave);
        CancelEditCommand  = new RelayCommand(_ => CancelEdit());
        EditCategoryCommand  = new RelayCommand(p => BeginEdit(p as EditableCategoryRow));
        DeleteCategoryCommand = new AsyncRelayCommand(p => DeleteAsync(p as EditableCategoryRow));
        CloseCommand       = new RelayCommand(_ => CloseRequested?.Invoke(this, true));

        // The load task is discarded; the constructor returns before any category is fetched.
        _ = LoadAsync();
    }

    /// <summary>Loads (or reloads) the full category list for the current school.</summary>
    public async Task LoadAsync()
    {
        await UiPause.LetTheWindowPaintAsync();
        // Clearing the error first lets a successful reload hide an earlier banner.
        ErrorMessage = null;
        try
        {
            var categories = await _categoryRepo.GetCategoriesAsync(_schoolContext.CurrentSchoolId);
            // Every row is rebuilt, so earlier row objects drop out of the list; SaveAsync clears
            // the edit target before reloading, so it never points at a discarded row.
            Categories.Clear();
            foreach (var c in categories)
                Categories.Add(new EditableCategoryRow(c));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load categories: {ex.Message}";
        }
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private async Task SaveAsync()
    {
        // The busy scope lasts until the method returns, including the reload at its end.
        using var busy = Busy.Begin(null, false);
        ErrorMessage = null;
        _isBusy = true;
        OnPropertyChanged(nameof(CanSave));
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // A new category goes out with Id 0; when category 7 is being edited, the model keeps
            // Id 7 and the update path is taken. The name is trimmed, so "  Sciences " is saved as
            // "Sciences".
            var model = new SubjectCategory
            {
                Id            = _editTarget?.Category.Id ?? 0,
                SchoolId      = schoolId,
                CategoryName  = CategoryName.Trim(),
                CategoryOrder = CategoryOrder
            };

            if (_editTarget == null)
            {
                await _categoryRepo.InsertCategoryAsync(schoolId, model);
            }
            else
            {
                await _categoryRepo.UpdateCategoryAsync(schoolId, model);
            }

            // Reached only on success; after a failed save the form keeps the user's input so it
            // can be corrected and saved again.
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            _isBusy = false;
            OnPropertyChanged(nameof(CanSave));
        }
    }

    private async Task DeleteAsync(EditableCategoryRow? row)
    {
        using var busy = Busy.Begin(null, false);
        if (row == null) return;
        ErrorMessage = null;
        try
        {
            await _categoryRepo.DeleteCategoryAsync(_schoolContext.CurrentSchoolId, row.Category.Id);
            Categories.Remove(row);
            // Deleting the category that is being edited also resets the form, so a later save
            // cannot target a removed id.
            if (_editTarget?.Category.Id == row.Category.Id)
                CancelEdit();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Delete failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Only copies the row's values into the inputs; the row's category is untouched until a save,
    /// so cancelling leaves it as it was.
    /// </summary>
    private void BeginEdit(EditableCategoryRow? row)
    {
        if (row == null) return;
        _editTarget       = row;
        CategoryName      = row.Category.CategoryName;
        CategoryOrder     = row.Category.CategoryOrder;
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(CanSave));
    }

    private void CancelEdit()
    {
        _editTarget = null;
        ClearForm();
        OnPropertyChanged(nameof(IsEditMode));
    }

    private void ClearForm()
    {
        CategoryName  = string.Empty;
        CategoryOrder = 1;
        _editTarget   = null;
        OnPropertyChanged(nameof(IsEditMode));
    }
}

/// <summary>
/// Wraps a <see cref="SubjectCategory"/> for display — exposes the full name
/// and the first-letter Initial shown on the avatar circle.
/// </summary>
public sealed class EditableCategoryRow : ViewModelBase
{
    /// <summary>Underlying model.</summary>
    public SubjectCategory Category { get; }

    /// <summary>First character of the name, displayed in the avatar circle.</summary>
    public string Initial =>
        !string.IsNullOrWhiteSpace(Category.CategoryName)
            ? Category.CategoryName[0].ToString().ToUpper()
            : "?";

    /// <summary>Wraps the given category.</summary>
    public EditableCategoryRow(SubjectCategory category)
    {
        // The category is fixed for the row's lifetime, and Initial reads its name on each access:
        // "mathematics" shows "M", and an empty or blank name shows "?".
        Category = category ?? throw new ArgumentNullException(nameof(category));
    }
}
