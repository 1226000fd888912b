/*
 * Backs the Registration ▸ Subjects page: the subjects registered to one class, and the school's
 * subject catalogue to register more from. Choosing a class loads its registrations (with a short
 * teacher line each) and marks the catalogue subjects it already has. Ticked catalogue subjects
 * are registered in one batch with their catalogue coefficient and total. A registered row can be
 * edited in place (coefficient and total), removed, or opened in the subject details window; the
 * catalogue itself is maintained in the subject form window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

/// <summary>
/// Lists the school's active classes and active catalogue subjects, and keeps one class's
/// registrations and the catalogue's per-class flags in step. LoadAsync builds _catalog and
/// re-selects a class; the SelectedClass setter then starts LoadClassAsync. LoadClassAsync flags
/// each catalogue entry as registered or of another option, refilters AvailableSubjects through
/// ApplySearch and fills RegisteredSubjects. Registering, removing and the two dialogs reload the
/// class or the whole page afterwards. IsBusy gates the register and remove commands, and the
/// loaders and actions show exception messages in StatusMessage instead of throwing.
/// </summary>
public class RegistrationSubjectsPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly ILocalizationService _localization;
    private readonly IClassRepository _classRepo;
    private readonly ISubjectRepository _subjectRepo;
    private readonly ISubjectRegistrationRepository _registrationRepo;
    private readonly ISubjectTeacherRepository _teacherRepo;
    private readonly ISubjectCategoryRepository _categoryRepo;
    private readonly IOptionRepository _optionRepo;
    private readonly ISchoolContext _schoolContext;
    /// <summary>
    /// Active subjects of the school in title order, rebuilt by each LoadAsync. LoadClassAsync
    /// flags these same EditableSubject objects and ApplySearch puts them into AvailableSubjects,
    /// so a flag or tick set on one object shows in both places.
    /// </summary>
    private List<EditableSubject> _catalog = new();
    /// <summary>
    /// LoadAsync and LoadClassAsync read and write this field directly to bypass the setter's
    /// reload; only the property setter starts a class load.
    /// </summary>
    private ClassesWithOptions? _selectedClass;
    private string _searchText = string.Empty;
    private bool _isBusy;
    private string _statusMessage = string.Empty;

    public RegistrationSubjectsPageViewModel(
        ILocalizationService localization,
        IClassRepository classRepo,
        ISubjectRepository subjectRepo,
        ISubjectRegistrationRepository registrationRepo,
        ISubjectTeacherRepository teacherRepo,
        ISubjectCategoryRepository categoryRepo,
        IOptionRepository optionRepo,
        ISchoolContext schoolContext)
        : base(localization, "Submodule_Registration_Subjects_Title", "Submodule_Registration_Subjects_Subtitle",
            "BookOpenPageVariantOutline", "registration.subjects")
    {
        _localization = localization;
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _subjectRepo = subjectRepo ?? throw new ArgumentNullException(nameof(subjectRepo));
        _registrationRepo = registrationRepo ?? throw new ArgumentNullException(nameof(registrationRepo));
        _teacherRepo = teacherRepo ?? throw new ArgumentNullException(nameof(teacherRepo));
        _categoryRepo = categoryRepo ?? throw new ArgumentNullException(nameof(categoryRepo));
        _optionRepo = optionRepo ?? throw new ArgumentNullException(nameof(optionRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        // Enabled only while idle, with a class chosen and at least one ticked subject among those
        // the search currently shows. Ticked subjects hidden by the search count neither here nor
        // in RegisterSelectedAsync.
        RegisterSelectedCommand = new AsyncRelayCommand(_ => RegisterSelectedAsync(),
            _ => !IsBusy && SelectedClass != null && AvailableSubjects.Any(s => s.IsSelected));
        // The row arrives as the command parameter; any other parameter, including null, does
        // nothing.
        EditCommand = new RelayCommand(p => (p as EditableSubjectRegistration)?.BeginEdit());
        CancelEditCommand = new RelayCommand(p => (p as EditableSubjectRegistration)?.CancelEdit());
        SaveEditCommand = new AsyncRelayCommand(p => SaveEditAsync(p as EditableSubjectRegistration));
        RemoveCommand = new AsyncRelayCommand(p => RemoveAsync(p as EditableSubjectRegistration), _ => !IsBusy);
        ViewDetailsCommand = new RelayCommand(p => OpenDetails(p as EditableSubjectRegistration));
        ManageSubjectsCommand = new RelayCommand(_ => OpenSubjectForm());
    }

    public ObservableCollection<ClassesWithOptions> Classes { get; } = new();
    public ObservableCollection<EditableSubject> AvailableSubjects { get; } = new();
    public ObservableCollection<EditableSubjectRegistration> RegisteredSubjects { get; } = new();

    public ClassesWithOptions? SelectedClass
    {
        get => _selectedClass;
        // A changed selection starts LoadClassAsync without awaiting it, so loads can overlap;
        // LoadClassAsync drops a result whose class is no longer selected.
        set { if (SetFieldChanged(ref _selectedClass, value)) _ = LoadClassAsync(); }
    }

    public string SearchText
    {
        get => _searchText;
        // Null is stored as an empty string, which ApplySearch treats as no filter; each change
        // refilters at once.
        set { if (SetFieldChanged(ref _searchText, value ?? string.Empty)) ApplySearch(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Makes WPF ask every command's CanExecute again, since the register and remove commands
        // depend on IsBusy.
        private set { if (SetFieldChanged(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    /// <summary>
    /// Computed from the collection, so LoadClassAsync raises its change by hand after filling or
    /// clearing RegisteredSubjects.
    /// </summary>
    public bool HasRegisteredSubjects => RegisteredSubjects.Count > 0;

    public ICommand RefreshCommand { get; }
    public ICommand RegisterSelectedCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand SaveEditCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ViewDetailsCommand { get; }
    public ICommand ManageSubjectsCommand { get; }

    /// <summary>
    /// Runs LoadAsync on the UI dispatcher because it fills bound ObservableCollections.
    /// InvokeAsync yields a task of a task, and Unwrap returns the inner one, so the caller waits
    /// for LoadAsync itself to finish.
    /// </summary>
    public Task OnNavigatedToAsync(object? parameter) =>
        Application.Current.Dispatcher.InvokeAsync(LoadAsync).Task.Unwrap();

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    /// <summary>Reloads the classes and the catalogue, keeping the chosen class when it still exists.</summary>
    public async Task LoadAsync()
    {
        // Until a school is set in the context nothing is loaded, and the lists keep their
        // contents.
        if (!_schoolContext.IsInitialized) return;
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var classes = await _classRepo.GetAllClassesWithOptionsAsync(schoolId);
            // Lookup tables from id to category name and from id to option code, used to label
            // catalogue subjects. ToDictionary throws on a duplicate id, and the catch below turns
            // that into a status message.
            var categories = (await _categoryRepo.GetCategoriesAsync(schoolId)).ToDictionary(c => c.Id, c => c.CategoryName);
            var options = (await _optionRepo.GetOptionsAsync(schoolId)).ToDictionary(o => o.Id, o => o.OptionCode);
            // A subject with no category, an unknown category or an unknown option gets an empty
            // label rather than failing.
            _catalog = (await _subjectRepo.GetSubjectsAsync(schoolId))
                .Where(s => s.IsActive)
                .OrderBy(s => s.SubjectTitle)
                .Select(s => new EditableSubject(s)
                {
                    CategoryName = s.CategoryId is long c && categories.TryGetValue(c, out var name) ? name : string.Empty,
                    OptionCode = options.GetValueOrDefault(s.OptionId, string.Empty),
                })
                .ToList();

            // The chosen class is remembered by id so it can be found again among the reloaded
            // classes.
            var previous = _selectedClass?.ClassId;
            Classes.Clear();
            foreach (var c in classes.Where(c => c.IsActive)) Classes.Add(c);
            // Clearing the field first makes the assignment below count as a change, so the setter
            // starts LoadClassAsync even when the same class is chosen again. Example: if class 12
            // is still active, it is chosen again; if it was deactivated, the first class is
            // chosen. With no active classes the value stays null, the setter sees no change, and
            // the next line refilters the catalogue instead.
            _selectedClass = null;
            SelectedClass = Classes.FirstOrDefault(c => c.ClassId == previous) ?? Classes.FirstOrDefault();
            if (SelectedClass is null) ApplySearch();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // IsBusy clears here while the class load that the setter started may still be
            // running.
            IsBusy = false;
        }
    }

    private async Task LoadClassAsync()
    {
        // Cleared before any await, so the previous class's rows vanish at once and a null
        // selection leaves the list empty.
        RegisteredSubjects.Clear();
        var cls = _selectedClass;
        if (cls is null)
        {
            ApplySearch();
            OnPropertyChanged(nameof(HasRegisteredSubjects));
            return;
        }
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var registrations = await _registrationRepo.GetByClassDetailAsync(schoolId, cls.ClassId);
            // The selection changed while the query ran; the newer load owns the collections, so
            // this result is dropped.
            if (!ReferenceEquals(cls, _selectedClass)) return;

            // Each catalogue entry is re-flagged for this class. It counts as registered if its id
            // is among the registrations, and as foreign if its option differs from the class's
            // option.
            var registeredIds = registrations.Select(r => r.SubjectId).ToHashSet();
            foreach (var subject in _catalog)
            {
                subject.IsAlreadyRegistered = registeredIds.Contains(subject.Id);
                subject.IsForeignOption = subject.OptionId != cls.OptionId;
            }
            ApplySearch();

            // Rows are added in category, then title order, each before its teacher query so it
            // shows at once. Teachers is a comma-separated list of full names, or null when the
            // registration has no teacher.
            foreach (var dto in registrations.OrderBy(r => r.CategoryName).ThenBy(r => r.SubjectTitle))
            {
                var row = new EditableSubjectRegistration(dto);
                RegisteredSubjects.Add(row);
                var teachers = await _teacherRepo.GetByRegistrationIdAsync(schoolId, dto.Id);
                row.Teachers = teachers.Count == 0 ? null : string.Join(", ", teachers.Select(t => t.FullName));
            }
            OnPropertyChanged(nameof(HasRegisteredSubjects));
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>Shows the catalogue subjects matching the search; those of other options follow the class's own.</summary>
    private void ApplySearch()
    {
        AvailableSubjects.Clear();
        // Empty or blank text matches every subject. Otherwise the title or the code must contain
        // the text, ignoring case, so "math" matches both a "Mathematics" title and a "MATH1"
        // code. OrderBy is stable and false sorts first, so the class's own option comes first and
        // each group keeps the catalogue's title order.
        var q = _searchText.Trim();
        foreach (var subject in _catalog
                     .Where(s => q.Length == 0
                                 || s.SubjectTitle.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || s.SubjectCode.Contains(q, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(s => s.IsForeignOption))
            AvailableSubjects.Add(subject);
    }

    private async Task RegisterSelectedAsync()
    {
        var cls = _selectedClass;
        // Only ticked subjects that are visible and not yet registered are sent. For example,
        // three ticked with one already registered sends two; if none are left, nothing happens.
        var chosen = AvailableSubjects.Where(s => s.IsSelected && !s.IsAlreadyRegistered).ToList();
        if (cls is null || chosen.Count == 0) return;

        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Each registration takes its coefficient, total and category from the catalogue
            // subject. The message counts what BatchInsertAsync returns, then the class is
            // reloaded so the flags and rows match the store.
            var created = await _registrationRepo.BatchInsertAsync(schoolId, chosen.Select(s => new SubjectRegistration
            {
                SchoolId = schoolId,
                ClassId = cls.ClassId,
                SubjectId = s.Id,
                CategoryId = s.CategoryId,
                Coefficient = s.Coefficient,
                TotalMark = s.TotalMark,
            }).ToList());
            StatusMessage = string.Format(_localization.Translate("RegistrationSubjects_Registered",
                "{0} subject(s) registered to {1}."), created.Count, cls.ClassDisplay);
            await LoadClassAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveEditAsync(EditableSubjectRegistration? row)
    {
        // Fetches the stored registration and overwrites only its coefficient and total; if the
        // registration is no longer found, the method returns silently.
        if (row is null) return;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var registration = await _registrationRepo.GetByIdAsync(schoolId, row.Id);
            if (registration is null) return;
            registration.Coefficient = row.EditedCoefficient;
            registration.TotalMark = row.EditedTotalMark;
            await _registrationRepo.UpdateAsync(schoolId, registration);
            // CommitEdit runs only after UpdateAsync has returned; if UpdateAsync throws, the
            // message is shown and CommitEdit is skipped.
            row.CommitEdit();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private async Task RemoveAsync(EditableSubjectRegistration? row)
    {
        if (row is null) return;
        // Any answer but Yes, including closing the box, cancels the removal.
        if (MessageBox.Show(
                string.Format(_localization.Translate("RegistrationSubjects_ConfirmRemove",
                    "Remove {0} from this class? Its marks and teachers for this class go with it."), row.SubjectTitle),
                _localization.Translate("Common_Confirm", "Confirm"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            await _registrationRepo.DeleteAsync(_schoolContext.CurrentSchoolId, row.Id);
            // Reloads the class so the row disappears and the catalogue entry is no longer flagged
            // as registered.
            await LoadClassAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OpenDetails(EditableSubjectRegistration? row)
    {
        if (row is null) return;
        var services = App.Services;
        // The details window is fed from the row's DTO plus the context's current academic year,
        // and it runs modally.
        var dto = row.Dto;
        var vm = new SubjectDetailsViewModel(
            _teacherRepo,
            services.GetRequiredService<IUserRepository>(),
            services.GetRequiredService<IEmployeeRepository>(),
            services.GetRequiredService<IIdGenerator>(),
            services.GetRequiredService<ISubjectCompetenceRepository>(),
            services.GetRequiredService<ISessionRepository>(),
            _schoolContext,
            dto.Id, dto.SubjectTitle, dto.SubjectCode, dto.ClassName, dto.ClassId,
            _schoolContext.CurrentAcademicYearId, dto.CategoryName, dto.OptionCode, dto.Coefficient, dto.TotalMark);
        new SubjectDetailsWindow(vm) { Owner = Application.Current?.MainWindow }.ShowDialog();
        // The class is reloaded, unawaited, after the modal closes, so the rows and teacher lines
        // show what the store holds at that point.
        _ = LoadClassAsync();
    }

    private void OpenSubjectForm()
    {
        var services = App.Services;
        var vm = new SubjectFormViewModel(_subjectRepo, _categoryRepo, _optionRepo, _schoolContext,
            services.GetRequiredService<IIdGenerator>(), services.GetRequiredService<ISyncTracker>(), _localization);
        new SubjectFormWindow(vm) { Owner = Application.Current?.MainWindow }.ShowDialog();
        // The whole page is reloaded, not just the class, because only LoadAsync builds _catalog.
        _ = LoadAsync();
    }
}
