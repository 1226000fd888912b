/*
 * Holds one imported spreadsheet row as an editable grid row and decides whether it may be
 * imported. Edits to first name, gender or date of birth rerun Validate, which sets the error text
 * and drops the selection of an invalid row. The other fields are stored without any check. An
 * outside caller can flag a possible duplicate, which deselects the row but does not block it.
 * StateChanged tells listeners that selection, error or duplicate state may have changed, and
 * ToStudent turns the final values into an active student.
 */
using System;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.StudentImport;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>Visningsmodel for én række på import-listen.</summary>
public sealed class ImportStudentRowViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Raw date text from the sheet is never edited, so a row whose date failed to parse keeps its
    /// error until DateOfBirth is given a value.
    /// </summary>
    private readonly string? _unparsedDateOfBirth;

    private string _firstName;
    private string? _lastName;
    private string _gender;
    private DateTime? _dateOfBirth;
    private string? _placeOfBirth;
    private string? _address;
    private string? _govUniqueIdentifier;
    private string? _errorMessage;
    private string? _duplicateMessage;

    public ImportStudentRowViewModel(StudentTemplateRow row, ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(row);
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        ExcelRow = row.ExcelRow;
        _firstName = row.FirstName;
        _lastName = row.LastName;
        _gender = row.Gender;
        _dateOfBirth = row.DateOfBirth;
        _placeOfBirth = row.PlaceOfBirth;
        _address = row.Address;
        _govUniqueIdentifier = row.GovUniqueIdentifier;
        _unparsedDateOfBirth = row.UnparsedDateOfBirth;

        // Validating here sets the first error text and selection, so an invalid row starts
        // deselected.
        Validate();
    }

    /// <summary>Rækkenummeret i Excel-filen, så brugeren kan finde fejlen igen.</summary>
    public int ExcelRow { get; }

    public string FirstName
    {
        get => _firstName;
        set
        {
            // SetFieldChanged returns false when the value is unchanged, which skips revalidation
            // and the StateChanged event.
            if (!SetFieldChanged(ref _firstName, value)) return;
            Validate();
        }
    }

    public string? LastName
    {
        get => _lastName;
        set
        {
            if (!SetFieldChanged(ref _lastName, value)) return;
            Validate();
        }
    }

    public string Gender
    {
        get => _gender;
        set
        {
            if (!SetFieldChanged(ref _gender, value)) return;
            Validate();
        }
    }

    public DateTime? DateOfBirth
    {
        get => _dateOfBirth;
        set
        {
            if (!SetFieldChanged(ref _dateOfBirth, value)) return;
            // DateOfBirthFormatted is derived from the same field, so it needs its own change
            // notice.
            OnPropertyChanged(nameof(DateOfBirthFormatted));
            Validate();
        }
    }

    /// <summary>Fødselsdatoen som yyyy-MM-dd, til visning.</summary>
    public string DateOfBirthFormatted => _dateOfBirth?.ToString("yyyy-MM-dd") ?? string.Empty;

    public string? PlaceOfBirth
    {
        get => _placeOfBirth;
        // Place of birth, address and identifier are not validated, so they only store the value
        // and notify.
        set => SetField(ref _placeOfBirth, value);
    }

    public string? Address
    {
        get => _address;
        set => SetField(ref _address, value);
    }

    public string? GovUniqueIdentifier
    {
        get => _govUniqueIdentifier;
        set => SetField(ref _govUniqueIdentifier, value);
    }

    private bool _isSelected = true;

    /// <summary>Rækken er valgt fra start. Rækker med fejl kan ikke vælges.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A request to select a row with errors is stored as false, so a checkbox click on an
            // invalid row leaves it unselected.
            var effective = value && !HasErrors;
            if (!SetFieldChanged(ref _isSelected, effective)) return;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Fejlbeskeden på rækken, eller null hvis rækken kan importeres.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (!SetFieldChanged(ref _errorMessage, value)) return;
            // HasErrors and StatusTooltip are derived from the error text and would show stale
            // values without these notices.
            OnPropertyChanged(nameof(HasErrors));
            OnPropertyChanged(nameof(StatusTooltip));
        }
    }

    public bool HasErrors => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// Beskeden når rækken minder om en eksisterende elev. Den blokerer <i>ikke</i> importen:
    /// det afgør brugeren i sidste ende. Kun flaget i brugergrænsefladen.
    /// </summary>
    public string? DuplicateMessage
    {
        get => _duplicateMessage;
        private set
        {
            if (!SetFieldChanged(ref _duplicateMessage, value)) return;
            OnPropertyChanged(nameof(IsPossibleDuplicate));
            OnPropertyChanged(nameof(StatusTooltip));
        }
    }

    public bool IsPossibleDuplicate => !string.IsNullOrEmpty(_duplicateMessage);

    /// <summary>Teksten som vises ved hjælp af musen på statuscellen.</summary>
    public string? StatusTooltip => _errorMessage ?? _duplicateMessage;

    /// <summary>
    /// Markerer rækken som mulig dublet af en eksisterende elev: rækken afvælges,
    /// men brugeren kan vælge den alligevel bagefter.
    /// </summary>
    public void MarkPossibleDuplicate(string message)
    {
        DuplicateMessage = message;
        // If the row was already deselected, this assignment raises no event, so the next line
        // makes sure listeners hear of the flag; otherwise they hear twice.
        IsSelected = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clearing the flag does not select the row again.
    /// </summary>
    public void ClearDuplicateFlag() => DuplicateMessage = null;

    /// <summary>Validerer felterne fornavn, køn og fødselsdato.</summary>
    private void Validate()
    {
        // Only the first failing rule is reported, in the order name, gender, unreadable date,
        // future date.
        string? error = null;

        if (string.IsNullOrWhiteSpace(_firstName))
            error = _localization.Translate("StudentImport_Error_FirstNameRequired", "First name is required.");
        else if (_gender != "Male" && _gender != "Female")
            error = _localization.Translate("StudentImport_Error_GenderRequired", "Gender must be Male or Female.");
        else if (_dateOfBirth == null && !string.IsNullOrWhiteSpace(_unparsedDateOfBirth))
            error = string.Format(_localization.Translate("StudentImport_Error_UnreadableDob",
                "'{0}' is not a valid date. Use the format yyyy-MM-dd."), _unparsedDateOfBirth);
        else if (_dateOfBirth is { Date: var dob } && dob > DateTime.Today)
            error = _localization.Translate("StudentImport_Error_FutureDob", "Date of birth cannot be in the future.");

        ErrorMessage = error;

        if (HasErrors && _isSelected)
        {
            // Writing the field directly skips the IsSelected setter, and fixing the errors later
            // does not select the row again.
            _isSelected = false;
            OnPropertyChanged(nameof(IsSelected));
        }
        // Raised after every validation, even when nothing changed.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Bygger elev-modellen ud fra rækken.</summary>
    public Student ToStudent() => new()
    {
        FirstName = _firstName.Trim(),
        LastName = NullIfBlank(_lastName),
        Gender = _gender,
        DateOfBirth = _dateOfBirth?.Date,
        PlaceOfBirth = NullIfBlank(_placeOfBirth),
        Address = NullIfBlank(_address),
        GovUniqueIdentifier = NullIfBlank(_govUniqueIdentifier),
        IsActive = true
    };

    /// <summary>
    /// Trims kept values, so "  Oslo " becomes "Oslo" and "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Udløses når rækkens tilstand ændrer sig.</summary>
    public event EventHandler? StateChanged;
}
