/*
 * Backs the Management ▸ Students page: the year's registered students, filtered by class and by
 * a search on name or code. A student opens in the student form (edit, class change with its fee
 * transfer, delete, photo); a class's students can be edited together in the quick-edit window.
 * Both windows reload the list when they close.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

public class ManagementStudentsPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly ILocalizationService _localization;
    private readonly IClassTransferService _classTransfer;
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private readonly IIdGenerator _idGenerator;
    private readonly IStudentCodeGenerator _codeGenerator;
    private readonly IImageProcessor _imageProcessor;
    /// <summary>
    /// The unfiltered year list, from which Students is rebuilt on every filter change without
    /// calling the repository again.
    /// </summary>
    private List<StudentWithClassDto> _all = new();
    private Class? _selectedClass;
    private string _searchText = string.Empty;
    private bool _isBusy;
    private string _statusMessage = string.Empty;

    public ManagementStudentsPageViewModel(
        ILocalizationService localization,
        IClassTransferService classTransfer,
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        IUserSessionService session,
        IIdGenerator idGenerator,
        IStudentCodeGenerator codeGenerator,
        IImageProcessor imageProcessor)
        : base(localization, "Submodule_Management_Students_Title", "Submodule_Management_Students_Subtitle",
            "AccountEditOutline", "management.students")
    {
        _localization = localization;
        _classTransfer = classTransfer ?? throw new ArgumentNullException(nameof(classTransfer));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _codeGenerator = codeGenerator ?? throw new ArgumentNullException(nameof(codeGenerator));
        _imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));

        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        // The command runs only when its parameter is a student row.
        EditStudentCommand = new RelayCommand(p => OpenStudentForm(p as StudentRowViewModel), p => p is StudentRowViewModel);
        // Quick edit works on one class, so it is disabled while all classes are shown.
        QuickEditCommand = new RelayCommand(_ => OpenQuickEdit(), _ => SelectedClass != null);
    }

    public ObservableCollection<Class> Classes { get; } = new();
    public ObservableCollection<StudentRowViewModel> Students { get; } = new();

    /// <summary>Null shows every class.</summary>
    public Class? SelectedClass
    {
        get => _selectedClass;
        // The list is filtered again only when the class really changes.
        set { if (SetFieldChanged(ref _selectedClass, value)) ApplyFilter(); }
    }

    public string SearchText
    {
        get => _searchText;
        // Null is stored as an empty string, so the filter can always trim it.
        set { if (SetFieldChanged(ref _searchText, value ?? string.Empty)) ApplyFilter(); }
    }

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    /// <summary>
    /// Announced by ApplyFilter after each rebuild of Students.
    /// </summary>
    public int StudentCount => Students.Count;

    public ICommand RefreshCommand { get; }
    public ICommand EditStudentCommand { get; }
    public ICommand QuickEditCommand { get; }

    /// <summary>
    /// Loading is queued on the UI thread. Unwrap makes the returned task finish when the load
    /// finishes, not merely when it has started.
    /// </summary>
    public Task OnNavigatedToAsync(object? parameter) =>
        Application.Current.Dispatcher.InvokeAsync(LoadAsync).Task.Unwrap();

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    public async Task LoadAsync()
    {
        // Until a school is set, the call returns and leaves the lists as they are.
        if (!_schoolContext.IsInitialized) return;
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Only students registered in the current academic year are listed.
            _all = (await _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, _schoolContext.CurrentAcademicYearId)).ToList();
            var previous = _selectedClass?.Id;
            Classes.Clear();
            // Inactive classes are left out, and the rest are ordered by class code.
            foreach (var c in (await _classRepo.GetClassesAsync(schoolId)).Where(c => c.IsActive).OrderBy(c => c.ClassCode))
                Classes.Add(c);
            // The earlier class is restored by id through the field, so the filter runs once below
            // instead of twice. If that class is gone, inactive, or there was none, the selection
            // falls back to null, which shows all classes.
            _selectedClass = Classes.FirstOrDefault(c => c.Id == previous);
            OnPropertyChanged(nameof(SelectedClass));
            ApplyFilter();
            // A successful load clears any earlier error text.
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            // On failure the message is shown, and lists already filled before the failure keep
            // their contents.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        // The search is trimmed and matches name or code in any case. For example, " ab " matches
        // a name "Abel" or a code "AB12".
        var q = _searchText.Trim();
        Students.Clear();
        foreach (var dto in _all
                     .Where(s => _selectedClass is null || s.ClassId == _selectedClass.Id)
                     .Where(s => q.Length == 0
                                 || s.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || s.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(s => s.ClassName).ThenBy(s => s.FullName))
            Students.Add(new StudentRowViewModel(dto));
        OnPropertyChanged(nameof(StudentCount));
    }

    private void OpenStudentForm(StudentRowViewModel? row)
    {
        // The form needs the full record, so it is looked up in the loaded list by id. If the
        // row's student is not found there, nothing opens.
        var dto = row is null ? null : _all.FirstOrDefault(s => s.StudentId == row.StudentId);
        if (dto is null) return;
        var formVm = new StudentFormViewModel(_studentRepo, _classRepo, _schoolContext, _idGenerator,
            _codeGenerator, _imageProcessor, _localization, _classTransfer, dto);
        // A save or delete reloads the page without waiting for the reload to finish.
        formVm.StudentSaved += (_, _) => _ = LoadAsync();
        formVm.StudentDeleted += (_, _) => _ = LoadAsync();
        // The dialog is modal, so this method returns only once the form closes.
        new StudentFormWindow(formVm) { Owner = Application.Current?.MainWindow }.ShowDialog();
    }

    private void OpenQuickEdit()
    {
        var vm = new QuickEditStudentsWindowViewModel(_localization, _studentRepo, _classRepo, _schoolContext, _session, SelectedClass);
        new QuickEditStudentsWindow(vm) { Owner = Application.Current?.MainWindow }.ShowDialog();
        // The page reloads after the quick-edit window closes, whatever was changed in it.
        _ = LoadAsync();
    }
}
