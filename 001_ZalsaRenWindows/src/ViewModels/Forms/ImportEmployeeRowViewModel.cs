/*
 * Wraps one row of an imported staff spreadsheet so it can be edited before import. The
 * constructor copies the row's values, matches its department text against the supplied list and
 * its employment-type text against EmploymentTypeChoices, and keeps any non-blank text that
 * matched nothing so validation can report it. Validate runs at construction and after each change
 * to a checked field. It keeps only the first failing rule in ErrorMessage, forces the row
 * unselected while an error stands, and raises StateChanged. A separate, non-blocking duplicate
 * warning is set from outside, and ToInput turns the row into an EmployeeImportInput.
 */
using System.Collections.ObjectModel;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.EmployeeImport;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public sealed class ImportEmployeeRowViewModel : ViewModelBase
    {
        private readonly ILocalizationService _localization;
        private readonly IReadOnlyList<Department> _departments;
        /// <summary>
        /// Callback given the whole row; Validate calls it last, only for a non-blank, well-formed
        /// e-mail, and treats true as an error.
        /// </summary>
        private readonly Func<ImportEmployeeRowViewModel, bool> _isEmailTaken;
        /// <summary>
        /// Original cell text that matched no department or employment type; it is never reset, and
        /// the error messages quote it.
        /// </summary>
        private readonly string?              _unresolvedDepartment;
        private readonly string?              _unresolvedEmploymentType;

        public event EventHandler? StateChanged;

        public ImportEmployeeRowViewModel(
            EmployeeTemplateRow row,
            IReadOnlyList<Department> departments,
            ILocalizationService localization,
            Func<ImportEmployeeRowViewModel, bool> isEmailTaken)
        {
            ArgumentNullException.ThrowIfNull(row);
            _departments = departments ?? throw new ArgumentNullException(nameof(departments));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _isEmailTaken = isEmailTaken ?? throw new ArgumentNullException(nameof(isEmailTaken));

            ExcelRow      = row.ExcelRow;
            _firstName    = row.FirstName;
            _lastName     = row.LastName;
            _gender       = row.Gender;
            _email        = row.Email;
            _telephone    = row.Telephone;

            // Pre-resolve department by name or code (case-insensitive).
            _department = _departments.FirstOrDefault(d =>
                string.Equals(d.DepartmentName, row.Department, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(d.DepartmentCode, row.Department, StringComparison.OrdinalIgnoreCase));
            // Names compare with the current culture and codes ordinally, both ignoring case. A
            // blank cell leaves the department unset with no error, while non-blank text that
            // matches nothing is kept for Validate.
            if (_department is null && !string.IsNullOrWhiteSpace(row.Department))
                _unresolvedDepartment = row.Department;

            // The employment type is stored as the matching choice's Key; unmatched non-blank text
            // is kept aside the same way as the department.
            var employmentChoice = EmploymentTypeChoices.For(row.EmploymentType);
            if (employmentChoice is not null)
            {
                _employmentType = employmentChoice.Key;
            }
            else if (!string.IsNullOrWhiteSpace(row.EmploymentType))
            {
                _unresolvedEmploymentType = row.EmploymentType;
            }

            Validate();
        }

        public int ExcelRow { get; }

        public IReadOnlyList<Department> Departments { get => _departments; }


        public static System.Collections.ObjectModel.ObservableCollection<EmploymentTypeChoice> EmploymentTypeOptions
            => EmploymentTypeChoices.All;



        private string _firstName;
        private string _lastName;
        private string _gender;
        private string _email;
        private string _telephone;
        private Department? _department;
        private string? _employmentType;
        private string? _errorMessage;
        private string? _duplicateMessage;

        public string FirstName
        {
            get => _firstName;
            // Validation reruns only when SetFieldChanged returns true, so rebinding an equal
            // value causes no extra checks or StateChanged events.
            set { if (SetFieldChanged(ref _firstName, value)) Validate(); }
        }
        public string LastName
        {
            get => _lastName;
            set { if (SetFieldChanged(ref _lastName, value)) Validate(); }
        }
        public string Gender
        {
            get => _gender;
            set { if (SetFieldChanged(ref _gender, value)) Validate(); }
        }
        public string Email
        {
            get => _email;
            set { if (SetFieldChanged(ref _email, value)) Validate(); }
        }
        public string Telephone
        {
            get => _telephone;
            // Validate does not check Telephone, so editing it never changes errors or selection.
            set => SetField(ref _telephone, value);
        }
        public Department? Department
        {
            get => _department;
            set { if (SetFieldChanged(ref _department, value)) Validate(); }
        }
        public string? EmploymentType
        {
            get => _employmentType;
            set { if (SetFieldChanged(ref _employmentType, value)) Validate(); }
        }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Selection is forced off by validation errors.
                var effective = value && !HasErrors;
                // Asking to select a row with errors stores false, and StateChanged fires only
                // when the stored value actually changes.
                if (!SetFieldChanged(ref _isSelected, effective)) return;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (!SetFieldChanged(ref _errorMessage, value)) return;
                OnPropertyChanged(nameof(HasErrors));
                OnPropertyChanged(nameof(StatusTooltip));
            }
        }

        public bool HasErrors => !string.IsNullOrEmpty(_errorMessage);

        /// <summary>Non-blocking warning — "possible duplicate of another person".
        /// The row stays selectable.</summary>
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

        /// <summary>What the status tooltip should say. Error message
        /// wins; falls back to the duplicate warning.</summary>
        public string? StatusTooltip => _errorMessage ?? _duplicateMessage;

        /// <summary>Flags the row as a possible duplicate. It is unchecked so it
        /// isn't imported by accident, but the user can still select it again.</summary>
        public void MarkPossibleDuplicate(string message)
        {
            // StateChanged is raised here even when the row was already unselected and the
            // IsSelected setter raised nothing.
            DuplicateMessage = message;
            IsSelected       = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Clear the duplicate warning without touching the selection.</summary>
        public void ClearDuplicateFlag() => DuplicateMessage = null;

        /// <summary>
        /// Public entry to Validate, needed when the e-mail callback's answer can change without
        /// any field of this row changing.
        /// </summary>
        public void Revalidate() => Validate();

        private void Validate()
        {
            // Rules run in a fixed order and stop at the first failure: first name, gender,
            // department, employment type, e-mail format, then e-mail in use. Last name,
            // department and employment type may be blank; gender must be exactly "Male" or
            // "Female", case and spacing included.
            string? err = null;

            if (string.IsNullOrWhiteSpace(_firstName))
                err = _localization.Translate("EmployeeImport_Error_FirstNameRequired", "First name is required.");
            else if (_gender is not ("Male" or "Female"))
                err = _localization.Translate("EmployeeImport_Error_GenderRequired", "Gender must be Male or Female.");
            else if (_department is null && !string.IsNullOrWhiteSpace(_unresolvedDepartment))
                err = string.Format(_localization.Translate("EmployeeImport_Error_UnknownDepartment", "Department '{0}' does not exist. Pick one from the list or clear the cell."), _unresolvedDepartment);
            else if (_employmentType is null && !string.IsNullOrWhiteSpace(_unresolvedEmploymentType))
                err = string.Format(_localization.Translate("EmployeeImport_Error_UnknownEmploymentType", "'{0}' is not a valid employment type."), _unresolvedEmploymentType);
            else if (!string.IsNullOrWhiteSpace(_email) && !LooksLikeEmail(_email))
                err = string.Format(_localization.Translate("EmployeeImport_Error_BadEmail", "'{0}' is not a valid email address."), _email);
            else if (!string.IsNullOrWhiteSpace(_email) && _isEmailTaken(this))
                err = string.Format(_localization.Translate("EmployeeImport_Error_EmailTaken", "The email '{0}' is already in use."), _email);

            ErrorMessage = err;

            // Auto-deselect on error so the user can't accidentally submit a known-bad row.
            if (HasErrors && _isSelected)
            {
                // Writes the backing field directly rather than through IsSelected, so it raises
                // the IsSelected notification itself; clearing the error never reselects the row.
                _isSelected = false;
                OnPropertyChanged(nameof(IsSelected));
            }

            // Raised after every validation, whether or not anything changed.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private static bool LooksLikeEmail(string value)
        {
            var at = value.IndexOf('@');
            if (at <= 0 || at == value.Length - 1) return false;
            if (value.IndexOf('@', at + 1) >= 0) return false;
            if (value.Contains(' ')) return false;
            // Has a dot AFTER the @ (TLD lives in the domain part)
            return value.LastIndexOf('.') > at + 1;
        }

        /// <summary>Builds the import input for this row.</summary>
        public EmployeeImportInput ToInput()
        {
            // Blank optional fields become null and the rest are trimmed; the employment type's
            // nullable Id is cast to long.
            var employmentChoice = EmploymentTypeChoices.For(_employmentType);
            return new EmployeeImportInput
            {
                FirstName        = _firstName.Trim(),
                LastName         = NullIfBlank(_lastName),
                Gender           = _gender,
                Email            = NullIfBlank(_email),
                Telephone        = NullIfBlank(_telephone),
                DepartmentId     = _department?.Id,
                EmploymentTypeId = employmentChoice?.Id is null ? null : (long)employmentChoice.Id,
            };
        }

        public string NormalizedEmail => string.IsNullOrWhiteSpace(_email) ? string.Empty : _email.Trim().ToLowerInvariant();

        private static string? NullIfBlank(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
