/*
 * One student in the quick-edit grid. The editable fields are compared with the snapshot taken by
 * StoreOriginalValues, so IsDirty is true exactly while a field differs from what was loaded or
 * last saved. RevertChanges puts the snapshot back and MarkAsClean makes the current values the
 * snapshot.
 */
using System.Runtime.CompilerServices;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Models.Forms;

public sealed class EditableStudentRow : ViewModelBase
{
    private string _firstName = string.Empty;
    private string _lastName = string.Empty;
    private string _gender = string.Empty;
    private DateTime? _dateOfBirth;
    private string _placeOfBirth = string.Empty;
    private string _govUniqueIdentifier = string.Empty;
    private string? _photoPath;
    private bool _isSelected;
    private bool _hasValidationErrors;
    private string _validationMessage = string.Empty;
    private (string, string, string, DateTime?, string, string) _original;

    public long StudentId { get; init; }
    public string StudentCode { get; init; } = string.Empty;
    public string ClassName { get; init; } = string.Empty;
    public long ClassId { get; init; }

    public string FirstName { get => _firstName; set => SetEditable(ref _firstName, value); }
    public string LastName { get => _lastName; set => SetEditable(ref _lastName, value); }
    public string Gender { get => _gender; set => SetEditable(ref _gender, value); }
    public DateTime? DateOfBirth { get => _dateOfBirth; set => SetEditable(ref _dateOfBirth, value); }
    public string PlaceOfBirth { get => _placeOfBirth; set => SetEditable(ref _placeOfBirth, value); }
    public string GovUniqueIdentifier { get => _govUniqueIdentifier; set => SetEditable(ref _govUniqueIdentifier, value); }

    public string? PhotoPath { get => _photoPath; set => SetField(ref _photoPath, value); }
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
    public bool HasValidationErrors { get => _hasValidationErrors; set => SetField(ref _hasValidationErrors, value); }
    public string ValidationMessage { get => _validationMessage; set => SetField(ref _validationMessage, value); }

    public bool IsDirty => Current() != _original;

    public void StoreOriginalValues()
    {
        _original = Current();
        OnPropertyChanged(nameof(IsDirty));
    }

    public void MarkAsClean() => StoreOriginalValues();

    public void RevertChanges()
    {
        (FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, GovUniqueIdentifier) = _original;
        HasValidationErrors = false;
        ValidationMessage = string.Empty;
    }

    private (string, string, string, DateTime?, string, string) Current() =>
        (_firstName, _lastName, _gender, _dateOfBirth, _placeOfBirth, _govUniqueIdentifier);

    private void SetEditable<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (SetFieldChanged(ref field, value, propertyName))
            OnPropertyChanged(nameof(IsDirty));
    }
}
