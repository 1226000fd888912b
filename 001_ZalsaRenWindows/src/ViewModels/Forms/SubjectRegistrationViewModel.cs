/*
 * Drives a form that registers subjects to a class for the current school and lists the
 * registrations already made. LoadAsync fills classes, the option filter, categories and teachers
 * once. Choosing a class then runs LoadClassDataAsync, which reloads that class's subjects and
 * registrations; teacher names are filled into the listed rows afterwards, without being awaited.
 * The list of subjects offered for registration is always rebuilt by RefreshAvailableSubjects from
 * two shared caches: _allSubjectsRaw and _registeredSubjectIds. Saving and removing update those
 * caches and the bound collections on the captured dispatcher, while IsBusy and CanSave gate the
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class SubjectRegistrationViewModel : ViewModelBase
{
    private readonly ISubjectRegistrationRepository _subjectRegRepo;
    private readonly ISubjectTeacherRepository _teacherRepo;
    private readonly IClassRepository _classRepo;
    private readonly IOptionRepository _optionRepo;
    /// <summary>
    /// Optional: when null, no subjects are ever offered, so no subject can be selected and saving
    /// stays disabled.
    /// </summary>
    private readonly ISubjectRepository? _subjectRepo;
    /// <summary>
    /// Optional: when null, Categories stays empty, so SelectedCategory can never be set and
    /// CanSave stays false.
    /// </summary>
    private readonly ISubjectCategoryRepository? _categoryRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly ClassesWithOptions? _initialClass;
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Active subjects of the selected class's school, kept unfiltered so the option filter can be
    /// reapplied without another repository call.
    /// </summary>
    private readonly List<Subject> _allSubjectsRaw = new();
    /// <summary>
    /// Subject ids already registered to the selected class; RefreshAvailableSubjects hides any
    /// subject whose id is in this set.
    /// </summary>
    private readonly HashSet<long> _registeredSubjectIds = new();
    /// <summary>
    /// Sentinel "all options" entry; its Id of 0 is what RefreshAvailableSubjects treats as "no
    /// filter".
    /// </summary>
    private readonly Option _allOptionsOption = new() { Id = 0 };
    public event EventHandler? SubjectSaved;
    public event EventHandler<bool>? CloseRequested;

    public ObservableCollection<ClassesWithOptions> Classes { get; } = new();
    public ObservableCollection<Option> OptionsForFilter { get; } = new();
    public ObservableCollection<Subject> AvailableSubjects { get; } = new();
    public ObservableCollection<SubjectCategory> Categories { get; } = new();
    public ObservableCollection<SelectableTeacherVm> Teachers { get; } = new();
    public ObservableCollection<RegisteredSubjectVm> RegisteredSubjects { get; } = new();

    private ClassesWithOptions? _selectedClass;
    public ClassesWithOptions? SelectedClass
    {
        get => _selectedClass;
        set
        {
            // The previous value is captured before SetField so that picking the same instance
            // again does not trigger a reload.
            var prev = _selectedClass;
            SetField(ref _selectedClass, value);
            if (!ReferenceEquals(value, prev))
            {
                // The filter is reset only once options exist; during LoadAsync the options are
                // filled before the initial class is selected, so the reset applies there too.
                if (OptionsForFilter.Count > 0)
                    SelectedOptionFilter = _allOptionsOption;
                // Not awaited: LoadClassDataAsync catches its own exceptions and reports them
                // through SetError.
                _ = LoadClassDataAsync();
            }
        }
    }

    private Option? _selectedOptionFilter;
    public Option? SelectedOptionFilter
    {
        get => _selectedOptionFilter;
        // Every filter change rebuilds AvailableSubjects from the cached lists, even when the
        // value is unchanged.
        set { SetField(ref _selectedOptionFilter, value); RefreshAvailableSubjects(); }
    }

    private Subject? _selectedSubject;
    public Subject? SelectedSubject
    {
        get => _selectedSubject;
        set { SetField(ref _selectedSubject, value); RaiseCanSaveChanged(); }
    }

    private SubjectCategory? _selectedCategory;
    public SubjectCategory? SelectedCategory
    {
        get => _selectedCategory;
        set { SetField(ref _selectedCategory, value); RaiseCanSaveChanged(); }
    }

    private int _coefficient = 1;
    public int Coefficient
    {
        get => _coefficient;
        set { SetField(ref _coefficient, value); RaiseCanSaveChanged(); }
    }

    private int? _totalMark = 100;
    public int? TotalMark
    {
        get => _totalMark;
        // Unlike the other inputs, TotalMark does not affect CanSave, and null is passed through
        // to the saved registration.
        set => SetField(ref _totalMark, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set { SetField(ref _isBusy, value); RaiseCanSaveChanged(); }
    }

    private bool _hasError;
    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// Save requires a class, a subject and a category, and a coefficient of at least 1; each
    /// setter feeding this calls RaiseCanSaveChanged so the button state follows.
    /// </summary>
    public bool CanSave =>
        !IsBusy &&
        SelectedClass is not null &&
        SelectedSubject is not null &&
        SelectedCategory is not null &&
        Coefficient >= 1;

    /// <summary>
    /// This is computed from the collection, so it is not raised automatically; every method that
    /// changes RegisteredSubjects raises it by hand.
    /// </summary>
    public bool IsRegisteredEmpty => RegisteredSubjects.Count == 0;

    public string RegisteredHeaderText
    {
        get
        {
            var header = _localization.Translate(
                "SubjectRegistration_Registered_Header",
                "Registered Subjects");
            // With three rows and no translation this gives "Registered Subjects (3)".
            return $"{header} ({RegisteredSubjects.Count})";
        }
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveSubjectCommand { get; }
    public ICommand OpenHelpCommand { get; }

    public SubjectRegistrationViewModel(
        ISchoolContext schoolContext,
        ILocalizationService localization,
        ISubjectRegistrationRepository subjectRegRepo,
        ISubjectTeacherRepository teacherRepo,
        IClassRepository classRepo,
        IOptionRepository optionRepo,
        ISubjectRepository? subjectRepo = null,
        ISubjectCategoryRepository? categoryRepo = null,
        ClassesWithOptions? initialClass = null)
    {
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
        _teacherRepo = teacherRepo ?? throw new ArgumentNullException(nameof(teacherRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _optionRepo = optionRepo ?? throw new ArgumentNullException(nameof(optionRepo));
        _subjectRepo = subjectRepo;
        _categoryRepo = categoryRepo;
        _initialClass = initialClass;
        // Captures the dispatcher of the constructing thread; every later change to the bound
        // collections is marshalled to it.
        _dispatcher = Dispatcher.CurrentDispatcher;

        SaveCommand = new AsyncRelayCommand(
            _ => SaveAsync(),
            _ => CanSave);

        CancelCommand = new RelayCommand(
            _ => CloseRequested?.Invoke(this, false));

        RemoveSubjectCommand = new AsyncRelayCommand(
            p => RemoveSubjectAsync(p as RegisteredSubjectVm),
            _ => !IsBusy);

        OpenHelpCommand = new RelayCommand(
            _ => (App.Services.GetService(typeof(Services.IHelpService)) as Services.IHelpService)
                     ?.OpenTo("forms.subject-registration"));

        _localization.LanguageChanged += (_, _) =>
        {
            // Renames the sentinel option in place and refreshes the header so both follow the new
            // language.
            _allOptionsOption.OptionName = _localization.Translate(
                "SubjectRegistration_Option_All", "All Options");
            OnPropertyChanged(nameof(RegisteredHeaderText));
        };
    }

    public async Task LoadAsync()
    {
        // Without an initialized school context, nothing loads and all collections stay empty.
        if (!_schoolContext.IsInitialized)
            return;

        IsBusy = true;
        ClearError();
        StatusMessage = _localization.Translate("SubjectRegistration_Status_Loading", "Loading…");

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // The four queries run one after another, and each uses the same school id.
            var classes = await _classRepo.GetAllClassesWithOptionsAsync(schoolId);
            var options = await _optionRepo.GetOptionsAsync(schoolId);
            var employees = await _teacherRepo.GetEmployeesAsync(schoolId);

            var cats = _categoryRepo != null
                ? await _categoryRepo.GetCategoriesAsync(schoolId)
                : Array.Empty<SubjectCategory>();

            await _dispatcher.InvokeAsync(() =>
            {
                Classes.Clear();
                // Inactive classes are dropped, and the rest are sorted by code, ignoring case.
                foreach (var cls in classes.Where(c => c.IsActive).OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
                    Classes.Add(cls);

                _allOptionsOption.OptionName = _localization.Translate(
                    "SubjectRegistration_Option_All", "All Options");

                OptionsForFilter.Clear();
                OptionsForFilter.Add(_allOptionsOption);
                foreach (var o in options.Where(o => o.IsActive).OrderBy(o => o.OptionName))
                    OptionsForFilter.Add(o);
                // The backing field is set directly, which skips the RefreshAvailableSubjects call
                // that the setter would run.
                _selectedOptionFilter = _allOptionsOption;
                OnPropertyChanged(nameof(SelectedOptionFilter));

                Categories.Clear();
                foreach (var cat in cats)
                    Categories.Add(cat);

                Teachers.Clear();
                foreach (var emp in employees)
                    Teachers.Add(new SelectableTeacherVm(emp));

                // The initial class is matched by ClassId against the loaded active list; if it is
                // inactive or missing, SelectedClass becomes null and no class data loads.
                if (_initialClass != null)
                    SelectedClass = Classes.FirstOrDefault(c => c.ClassId == _initialClass.ClassId);
            });
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("SubjectRegistration_Status_Ready", "Ready.");
        }
    }

    private async Task LoadClassDataAsync()
    {
        // Both the class selection and the school context must be present; otherwise the method
        // leaves the previous class's data in place.
        if (SelectedClass is null || !_schoolContext.IsInitialized) return;

        IsBusy = true;
        ClearError();

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;
            var classId = SelectedClass.ClassId;

            var allSubjects = _subjectRepo != null
                ? await _subjectRepo.GetSubjectsAsync(schoolId)
                : (IEnumerable<Subject>)Array.Empty<Subject>();

            var regIds = await _subjectRegRepo.GetRegisteredSubjectIdsByClassAsync(schoolId, classId);
            var regSubjects = await _subjectRegRepo.GetByClassDetailAsync(schoolId, classId);

            await _dispatcher.InvokeAsync(() =>
            {
                // A load for a class that is no longer selected leaves the lists untouched.
                if (SelectedClass is null || SelectedClass.ClassId != classId) return;

                _allSubjectsRaw.Clear();
                // Only active subjects are cached, so inactive ones can never be registered from
                // this form.
                _allSubjectsRaw.AddRange(allSubjects.Where(s => s.IsActive));

                _registeredSubjectIds.Clear();
                foreach (var id in regIds) _registeredSubjectIds.Add(id);

                // The registered-id set is filled before this call so that already registered
                // subjects are excluded from the first refresh.
                RefreshAvailableSubjects();

                RegisteredSubjects.Clear();
                foreach (var detail in regSubjects.OrderBy(d => d.SubjectTitle, StringComparer.CurrentCultureIgnoreCase))
                    RegisteredSubjects.Add(new RegisteredSubjectVm(detail));

                // Clearing the selection prevents a subject from the previous class, or one just
                // saved, from being saved again.
                SelectedSubject = null;
                OnPropertyChanged(nameof(IsRegisteredEmpty));
                OnPropertyChanged(nameof(RegisteredHeaderText));
            });

            // Teacher names are fetched afterwards without being awaited, so rows appear first and
            // gain their names as each lookup finishes.
            _ = LoadTeacherNamesAsync(schoolId, regSubjects);
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadTeacherNamesAsync(
        long schoolId,
        List<SubjectRegistrationDetailDto> subjects)
    {
        // Each registration is looked up separately; a failing lookup is swallowed so the
        // remaining rows still get their names.
        foreach (var subj in subjects)
        {
            try
            {
                var teachers = await _teacherRepo.GetByRegistrationIdAsync(schoolId, subj.Id);
                var name = string.Join(", ", teachers.Select(t => t.FullName));
                // When a registration has no teachers, the row keeps its empty TeacherName.
                if (string.IsNullOrEmpty(name)) continue;
                // The row is found by registration id, so if the list has been reloaded in the
                // meantime, rows that no longer match are skipped.
                var row = RegisteredSubjects.FirstOrDefault(r =>
                    r.SubjectRegistrationId == subj.Id);
                if (row is not null)
                    await _dispatcher.InvokeAsync(() => row.TeacherName = name);
            }
            catch { }
        }
    }

    private void RefreshAvailableSubjects()
    {
        // A null filter and the sentinel with Id 0 both mean "show every option"; for example,
        // with a filter Id of 3, only subjects whose OptionId is 3 pass.
        var filterByOption = !(_selectedOptionFilter == null || _selectedOptionFilter.Id == 0);

        var filtered = _allSubjectsRaw.AsEnumerable();

        if (filterByOption && _selectedOptionFilter != null)
            filtered = filtered.Where(s => s.OptionId == _selectedOptionFilter.Id);

        // Registered subjects are always excluded, whatever the option filter.
        filtered = filtered.Where(s => !_registeredSubjectIds.Contains(s.Id));

        AvailableSubjects.Clear();
        // Sorted by subject code ignoring case, so "ma101" and "MA102" sort together.
        foreach (var s in filtered.OrderBy(s => s.SubjectCode, StringComparer.OrdinalIgnoreCase))
            AvailableSubjects.Add(s);
    }

    private async Task SaveAsync()
    {
        // The check is repeated here because the command may run after its state has changed.
        if (!CanSave || !_schoolContext.IsInitialized) return;

        IsBusy = true;
        ClearError();
        StatusMessage = _localization.Translate("SubjectRegistration_Status_Saving", "Saving…");

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            var reg = new SubjectRegistration
            {
                SchoolId = schoolId,
                ClassId = SelectedClass!.ClassId,
                SubjectId = SelectedSubject!.Id,
                CategoryId = SelectedCategory!.Id,
                Coefficient = Coefficient,
                TotalMark = TotalMark,
                IsActive = true,
            };

            // The id returned for the new registration links each teacher row inserted below.
            var regId = await _subjectRegRepo.InsertAsync(schoolId, reg);

            // One SubjectTeacher row is written per ticked teacher, tagged with the current
            // academic year.
            foreach (var teacher in Teachers.Where(t => t.IsSelected))
            {
                await _teacherRepo.InsertAsync(schoolId, new SubjectTeacher
                {
                    SchoolId = schoolId,
                    AcademicYearId = yearId,
                    ClassId = SelectedClass.ClassId,
                    SubjectRegistrationId = regId,
                    EmployeeId = teacher.EmployeeId,
                });
            }

            // Listeners are notified before the reload, once the registration and teacher rows are
            // written.
            SubjectSaved?.Invoke(this, EventArgs.Empty);
            // The reload moves the saved subject from the available list to the registered list
            // and clears SelectedSubject.
            await LoadClassDataAsync();

            await _dispatcher.InvokeAsync(() =>
            {
                // The inputs are reset to the same defaults the fields start with, and every
                // teacher is unticked.
                Coefficient = 1;
                TotalMark = 100;
                foreach (var t in Teachers) t.IsSelected = false;
            });

            StatusMessage = _localization.Translate("SubjectRegistration_Status_Ready", "Ready.");
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RemoveSubjectAsync(RegisteredSubjectVm? item)
    {
        if (item is null || SelectedClass is null || !_schoolContext.IsInitialized) return;

        IsBusy = true;
        ClearError();

        try
        {
            // Only the registration is deleted here; the shown code does nothing itself about
            // teacher rows linked to it.
            await _subjectRegRepo.DeleteAsync(_schoolContext.CurrentSchoolId, item.SubjectRegistrationId);

            await _dispatcher.InvokeAsync(() =>
            {
                // The lists are updated locally instead of reloading: dropping the subject id lets
                // the subject reappear in AvailableSubjects under the current filter.
                RegisteredSubjects.Remove(item);
                _registeredSubjectIds.Remove(item.SubjectId);
                RefreshAvailableSubjects();
                OnPropertyChanged(nameof(IsRegisteredEmpty));
                OnPropertyChanged(nameof(RegisteredHeaderText));
            });

            StatusMessage = _localization.Translate("SubjectRegistration_Status_Removed", "Subject removed.");
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearError()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }

    private void SetError(string msg)
    {
        ErrorMessage = msg;
        // HasError follows the message, so an empty exception message leaves the error flag off.
        HasError = !string.IsNullOrEmpty(msg);
    }

    /// <summary>
    /// Notifies CanSave bindings and the save command; other commands are not raised here.
    /// </summary>
    private void RaiseCanSaveChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        (SaveCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A teacher row with a tick box; the ticked rows decide which teachers SaveAsync links to a
    /// new registration.
    /// </summary>
    public class SelectableTeacherVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long EmployeeId { get; }
        public string FullName { get; }
        public string Initials { get; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Raises a change even when the value is the same, which SaveAsync's reset relies on
            // harmlessly.
            set { _isSelected = value; Notify(nameof(IsSelected)); }
        }

        public SelectableTeacherVm(EmployeeWithUserDto dto)
        {
            EmployeeId = dto.EmployeeId;
            FullName = dto.FullName;
            Initials = dto.Initials;
        }
    }

    /// <summary>
    /// A read-only snapshot of one registration; only TeacherName changes after construction, when
    /// the background lookup fills it.
    /// </summary>
    public class RegisteredSubjectVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public long SubjectRegistrationId { get; }
        public long SubjectId { get; }
        public string SubjectTitle { get; }
        public string SubjectCode { get; }
        public int Coefficient { get; }
        public string CategoryName { get; }
        public int? TotalMark { get; }
        /// <summary>
        /// Eight accent colours, picked per subject code.
        /// </summary>
        private static readonly string[] _palette =
        {
            "#4CAF50", "#2196F3", "#FF9800", "#9C27B0",
            "#00BCD4", "#F44336", "#3F51B5", "#009688",
        };

        public SolidColorBrush AccentBrush { get; }

        private string _teacherName = string.Empty;
        public string TeacherName
        {
            get => _teacherName;
            set { _teacherName = value; Notify(nameof(TeacherName)); }
        }

        public RegisteredSubjectVm(SubjectRegistrationDetailDto dto)
        {
            SubjectRegistrationId = dto.Id;
            SubjectId = dto.SubjectId;
            SubjectTitle = dto.SubjectTitle;
            SubjectCode = dto.SubjectCode;
            Coefficient = dto.Coefficient;
            CategoryName = dto.CategoryName;
            TotalMark = dto.TotalMark;

            // The hash of the subject code selects an entry; for example, a hash of -13 gives 13 %
            // 8 = 5, the sixth entry. Because .NET randomizes string hashes per process, a code
            // keeps its colour only within one run.
            var colorHex = _palette[Math.Abs(dto.SubjectCode.GetHashCode()) % _palette.Length];
            AccentBrush = new SolidColorBrush(
                (Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex));
        }
    }
}
