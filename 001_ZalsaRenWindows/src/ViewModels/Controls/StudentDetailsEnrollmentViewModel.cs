/*
 * Drives a student's subject-enrollment screen. LoadAsync reads the class's subjects, its exams
 * and the student's existing enrollments, lists the class subjects not yet enrolled, and rebuilds
 * the enrolled panel grouped by subject. Enrolling pairs every ticked subject (class or extra)
 * with the ticked exams, or with all class exams when none is ticked, skips pairs already stored,
 * batch-inserts the rest and reloads everything. Dropping deletes every stored enrollment id of
 * the ticked enrolled rows and reloads. Extra subjects come from an overlay of school subjects
 * outside the class, and IsBusy gates the async commands while collection changes go through the
 * captured dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.ViewModels.Controls;

// ── ViewModel ─────────────────────────────────────────────────────────────────
public class StudentDetailsEnrollmentViewModel : ViewModelBase
{
    private readonly ISubjectRegistrationRepository _subjectRegRepo;
    private readonly IExamRegistrationRepository    _examRegRepo;
    private readonly ICourseEnrollmentRepository    _enrollmentRepo;
    private readonly ISubjectTeacherRepository      _teacherRepo;
    private readonly ISubjectRepository             _subjectRepo;
    private readonly ISchoolContext                 _schoolContext;
    private readonly ILocalizationService           _localization;
    /// <summary>
    /// Taken from the thread that runs the constructor, so the view model must be built on the UI
    /// thread for the later Invoke calls to reach the thread that owns the bound collections.
    /// </summary>
    private readonly Dispatcher                     _dispatcher;

    public long StudentId { get; }
    public long ClassId { get; }
    public long AcademicYearId { get; }
    public string StudentName { get; }

    // Top bar
    private string _extraSearchText = string.Empty;
    public string ExtraSearchText
    {
        get => _extraSearchText;
        // The setter always calls ApplyExtraFilter, even when the value is unchanged, so assigning
        // the search text always rebuilds FilteredExtraSubjects from _allExtraSubjects.
        set { SetField(ref _extraSearchText, value); ApplyExtraFilter(); }
    }

    // Overlay state
    private bool _isOverlayOpen;
    public bool IsOverlayOpen { get => _isOverlayOpen; set => SetField(ref _isOverlayOpen, value); }

    // Busy/error/status
    private bool _isBusy;
    private bool _hasError;
    private string _errorMessage = string.Empty;
    private string _statusMessage = string.Empty;
    private string _enrolledCountLabel = string.Empty;
    private bool _showDropButton;
    /// <summary>
    /// Copied unchanged into every CourseEnrollment that EnrollSelectedAsync creates. It starts at
    /// 20 and keeps whatever the user sets until then.
    /// </summary>
    private double _totalMark = 20;
    /// <summary>
    /// Holds the toggle state for SelectAllSubjects only. Ticking rows one by one does not update
    /// it, and LoadAsync resets it to false whenever the left lists are rebuilt.
    /// </summary>
    private bool _allSelected;

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public bool HasError { get => _hasError; private set => SetField(ref _hasError, value); }
    public string ErrorMessage { get => _errorMessage; private set => SetField(ref _errorMessage, value); }
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    public string EnrolledCountLabel { get => _enrolledCountLabel; private set => SetField(ref _enrolledCountLabel, value); }
    public bool ShowDropButton { get => _showDropButton; private set => SetField(ref _showDropButton, value); }
    public double TotalMark { get => _totalMark; set => SetField(ref _totalMark, value); }
    public bool AllSelected { get => _allSelected; private set => SetField(ref _allSelected, value); }

    /// <summary>
    /// These computed flags raise no notification of their own, so the code calls OnPropertyChanged
    /// for them after it changes the collections behind them.
    /// </summary>
    public bool LeftIsEmpty => ClassSubjects.Count == 0 && ExtraSubjects.Count == 0;
    public bool RightIsEmpty => EnrolledSubjects.Count == 0;

    // ── Collections ───────────────────────────────────────────────────────────
    public ObservableCollection<EnrollableSubjectRowViewModel> ClassSubjects { get; } = new();
    public ObservableCollection<EnrollableSubjectRowViewModel> ExtraSubjects { get; } = new();
    public ObservableCollection<EnrollableExamRowViewModel> ClassExams { get; } = new();

    /// <summary>
    /// Holds every overlay row whatever the current filter. AddExtraSubjectsAsync reads the ticked
    /// rows from here, so a ticked row hidden by the search text is still added.
    /// </summary>
    private readonly List<EnrollableSubjectRowViewModel> _allExtraSubjects = new();
    public ObservableCollection<EnrollableSubjectRowViewModel> FilteredExtraSubjects { get; } = new();

    /// <summary>
    /// Holds one row per enrolled subject, each carrying that subject's per-exam enrollment ids.
    /// </summary>
    public ObservableCollection<EnrolledSubjectRowViewModel> EnrolledSubjects { get; } = new();

    // ── Commands ──────────────────────────────────────────────────────────────
    public ICommand EnrollSelectedCommand   { get; }
    public ICommand DropSelectedCommand     { get; }
    public ICommand OpenExtraSubjectsCommand { get; }
    public ICommand CloseOverlayCommand     { get; }
    public ICommand AddExtraSubjectsCommand { get; }
    public ICommand SelectAllSubjectsCommand { get; }

    // ── Constructor ───────────────────────────────────────────────────────────
    public StudentDetailsEnrollmentViewModel(
        long studentId,
        long classId,
        long academicYearId,
        string studentName,
        ISubjectRegistrationRepository subjectRegRepo,
        IExamRegistrationRepository examRegRepo,
        ICourseEnrollmentRepository enrollmentRepo,
        ISubjectTeacherRepository teacherRepo,
        ISubjectRepository subjectRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        StudentId      = studentId;
        ClassId        = classId;
        AcademicYearId = academicYearId;
        StudentName    = studentName;

        _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
        _examRegRepo    = examRegRepo    ?? throw new ArgumentNullException(nameof(examRegRepo));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _teacherRepo    = teacherRepo    ?? throw new ArgumentNullException(nameof(teacherRepo));
        _subjectRepo    = subjectRepo    ?? throw new ArgumentNullException(nameof(subjectRepo));
        _schoolContext  = schoolContext  ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization   = localization   ?? throw new ArgumentNullException(nameof(localization));
        _dispatcher     = Dispatcher.CurrentDispatcher;

        EnrollSelectedCommand    = new AsyncRelayCommand(_ => EnrollSelectedAsync(), _ => !IsBusy);
        DropSelectedCommand      = new AsyncRelayCommand(_ => DropSelectedAsync(),   _ => !IsBusy && ShowDropButton);
        // The overlay load is fire-and-forget with no busy guard. OpenExtraOverlayAsync catches
        // its own exceptions and reports them through SetError.
        OpenExtraSubjectsCommand = new RelayCommand(_ => _ = OpenExtraOverlayAsync());
        CloseOverlayCommand      = new RelayCommand(_ => IsOverlayOpen = false);
        AddExtraSubjectsCommand  = new AsyncRelayCommand(_ => AddExtraSubjectsAsync(), _ => !IsBusy);
        SelectAllSubjectsCommand = new RelayCommand(_ => SelectAllSubjects());

        StatusMessage = _localization.Translate("SDE_Status_Ready", "Ready.");
    }

    // ── Data loading ──────────────────────────────────────────────────────────
    public async Task LoadAsync()
    {
        // EnrollSelectedAsync and DropSelectedAsync also call this, so this finally sets IsBusy
        // back to false before their own finally runs.
        IsBusy = true;
        ClearError();
        StatusMessage = _localization.Translate("SDE_Status_Loading", "Loading...");

        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            // Load class subjects and exams
            var classSubjects = await _subjectRegRepo.GetByClassDetailAsync(schoolId, ClassId);
            var classExams    = await LoadClassExamsAsync(schoolId, ClassId);

            // Load already enrolled subject IDs
            var enrolledIds = await _enrollmentRepo.GetEnrolledSubjectIdsAsync(
                schoolId, AcademicYearId, ClassId, StudentId);

            // Update UI collections on dispatcher
            _dispatcher.Invoke(() =>
            {
                ClassExams.Clear();
                foreach (var e in classExams)
                    ClassExams.Add(new EnrollableExamRowViewModel(e.ExamId, e.ExamName, e.SessionName));

                ClassSubjects.Clear();
                ExtraSubjects.Clear();

                foreach (var s in classSubjects)
                {
                    if (enrolledIds.Contains(s.SubjectId)) continue;
                    // The teacher name starts empty and is filled in later by LoadTeachersAsync.
                    var row = new EnrollableSubjectRowViewModel(s, string.Empty);
                    // With this wiring, ticking a class subject also ticks every class exam.
                    WireSubjectSelection(row);
                    ClassSubjects.Add(row);
                }

                AllSelected = false;
                OnPropertyChanged(nameof(LeftIsEmpty));
            });

            // Load teachers for each subject in background
            _ = LoadTeachersAsync(schoolId, classSubjects);

            // Load enrolled panel
            await RefreshEnrolledPanelAsync(schoolId);
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("SDE_Status_Ready", "Ready.");
        }
    }

    // ── Enroll selected ───────────────────────────────────────────────────────
    private async Task EnrollSelectedAsync()
    {
        ClearError();
        long schoolId = _schoolContext.CurrentSchoolId;

        // Class subjects and the extra subjects added through the overlay are enrolled together in
        // one pass.
        var selectedSubjects = ClassSubjects.Concat(ExtraSubjects)
            .Where(s => s.IsSelected).ToList();

        if (selectedSubjects.Count == 0)
        {
            SetError(_localization.Translate("SDE_No_Selection", "Please select at least one subject."));
            return;
        }

        IsBusy = true;
        StatusMessage = _localization.Translate("SDE_Status_Saving", "Enrolling...");

        try
        {
            var allClassExams = ClassExams.ToList();
            var rows = new List<CourseEnrollment>();

            foreach (var subject in selectedSubjects)
            {
                // Get selected exams
                var selectedExams = allClassExams.Where(e => e.IsSelected).ToList();
                // If none selected, enroll in all exams
                var examsForThisSubject = selectedExams.Count > 0 ? selectedExams : allClassExams;

                foreach (var exam in examsForThisSubject)
                {
                    // Check not already enrolled for this specific exam
                    bool alreadyEnrolled = await _enrollmentRepo.IsEnrolledAsync(
                        schoolId, AcademicYearId, ClassId, subject.SubjectId, exam.ExamId, StudentId);
                    if (alreadyEnrolled) continue;

                    rows.Add(new CourseEnrollment
                    {
                        SchoolId       = schoolId,
                        AcademicYearId = AcademicYearId,
                        ClassId        = ClassId,
                        SubjectId      = subject.SubjectId,
                        ExamId         = exam.ExamId,
                        StudentId      = StudentId,
                        TotalMark      = TotalMark
                    });
                }
            }

            // When every pair was already stored, nothing is written but both panels still reload.
            if (rows.Count > 0)
                await _enrollmentRepo.BatchInsertAsync(schoolId, rows, null);

            // Reload both panels
            await LoadAsync();
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("SDE_Status_Ready", "Ready.");
        }
    }

    // ── Drop selected ─────────────────────────────────────────────────────────
    private async Task DropSelectedAsync()
    {
        ClearError();
        long schoolId = _schoolContext.CurrentSchoolId;

        // Collect all enrollment record IDs for selected enrolled subjects
        var idsToDelete = EnrolledSubjects
            .Where(s => s.IsSelected)
            .SelectMany(s => s.ExamEnrollmentIds.Values)
            .ToList();

        // With nothing ticked this returns silently, unlike the enroll path, which sets an error.
        if (idsToDelete.Count == 0) return;

        IsBusy = true;
        StatusMessage = _localization.Translate("SDE_Status_Dropping", "Dropping courses...");

        try
        {
            await _enrollmentRepo.BatchDeleteAsync(schoolId, idsToDelete);
            await LoadAsync();
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("SDE_Status_Ready", "Ready.");
        }
    }

    // ── Extra subjects overlay ────────────────────────────────────────────────
    private async Task OpenExtraOverlayAsync()
    {
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            // Unenrolled class subjects are excluded through this set, and enrolled ones through
            // enrolledIds. Together they keep every class subject out of the overlay, along with
            // any extra subject already enrolled.
            var classSubjectIds = ClassSubjects.Select(s => s.SubjectId).ToHashSet();
            var enrolledIds     = await _enrollmentRepo.GetEnrolledSubjectIdsAsync(
                schoolId, AcademicYearId, ClassId, StudentId);

            // Load ALL subjects
            var allSubjects = await _subjectRepo.GetSubjectsAsync(schoolId);

            _allExtraSubjects.Clear();
            _dispatcher.Invoke(() => FilteredExtraSubjects.Clear());

            foreach (var s in allSubjects)
            {
                if (classSubjectIds.Contains(s.Id) || enrolledIds.Contains(s.Id)) continue;
                // The plain subject is wrapped in a registration DTO so the overlay can reuse the
                // class-subject row type. The DTO's Id is left at its default, which is harmless
                // because LoadTeachersAsync only walks class subjects.
                var row = new EnrollableSubjectRowViewModel(new SubjectRegistrationDetailDto
                {
                    SubjectId      = s.Id,
                    SubjectTitle   = s.SubjectTitle,
                    SubjectCode    = s.SubjectCode,
                    Coefficient    = s.Coefficient
                }, string.Empty);
                // Ticking an extra subject in the overlay also ticks every class exam.
                WireSubjectSelection(row);
                _allExtraSubjects.Add(row);
            }

            _dispatcher.Invoke(() =>
            {
                FilteredExtraSubjects.Clear();
                foreach (var r in _allExtraSubjects)
                    FilteredExtraSubjects.Add(r);
                // Resetting the text runs ApplyExtraFilter, which with empty text rebuilds the
                // same full list again.
                ExtraSearchText = string.Empty;
                IsOverlayOpen = true;
            });
        }
        catch (Exception ex) { SetError(ex.Message); }
    }

    /// <summary>
    /// The trimmed text is matched case-insensitively against the title or the code. For example, "
    /// mat " becomes "mat" and keeps a row titled Mathematics, and empty text keeps every row.
    /// </summary>
    private void ApplyExtraFilter()
    {
        FilteredExtraSubjects.Clear();
        string search = _extraSearchText.Trim();
        foreach (var r in _allExtraSubjects)
        {
            if (string.IsNullOrEmpty(search)
                || r.SubjectTitle.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.SubjectCode.Contains(search, StringComparison.OrdinalIgnoreCase))
                FilteredExtraSubjects.Add(r);
        }
    }

    private async Task AddExtraSubjectsAsync()
    {
        // The overlay closes first. ExtraSubjects is then replaced with the ticked rows from the
        // full list, and those rows are enrolled together with any ticked class subjects.
        IsOverlayOpen = false;
        _dispatcher.Invoke(() =>
        {
            ExtraSubjects.Clear();
            foreach (var r in _allExtraSubjects.Where(r => r.IsSelected))
                ExtraSubjects.Add(r);
            OnPropertyChanged(nameof(LeftIsEmpty));
        });

        // Now enroll selected extra subjects
        await EnrollSelectedAsync();
    }

    // ── Enrolled panel ────────────────────────────────────────────────────────
    private async Task RefreshEnrolledPanelAsync(long schoolId)
    {
        // This returns one record per subject and exam enrollment, which the next step folds into
        // one row per subject.
        var details = await _enrollmentRepo.GetEnrolledDetailAsync(
            schoolId, AcademicYearId, ClassId, StudentId);

        // Group by subject
        var grouped = details
            .GroupBy(d => d.SubjectId)
            .Select(g =>
            {
                // Title, code, coefficient and teacher are taken from the first record of each
                // subject's group.
                var first = g.First();
                var row   = new EnrolledSubjectRowViewModel(
                    g.Key, first.SubjectTitle, first.SubjectCode,
                    first.Coefficient, first.TeacherName);

                foreach (var d in g)
                {
                    // Assigning by indexer means that if two records share an exam id, the later
                    // id replaces the earlier one in the map, while both still get a chip.
                    row.ExamEnrollmentIds[d.ExamId] = d.Id;
                    row.ExamChips.Add(new EnrolledExamChipViewModel(d.Id, d.ExamName, d.SessionName));
                }

                // Wire drop button visibility
                row.PropertyChanged += delegate (object? _, PropertyChangedEventArgs _) { ShowDropButton = EnrolledSubjects.Any(s => s.IsSelected); };

                return row;
            })
            .ToList();

        _dispatcher.Invoke(() =>
        {
            EnrolledSubjects.Clear();
            foreach (var r in grouped) EnrolledSubjects.Add(r);
            // Reset after the rebuild, so the drop button stays hidden until a row is ticked.
            ShowDropButton = false;
            // Counts subjects rather than exam enrollments. For example, 2 subjects across 3 exams
            // each gives "2 subject(s) enrolled".
            EnrolledCountLabel = string.Format(
                _localization.Translate("SDE_EnrolledCount", "{0} subject(s) enrolled"),
                EnrolledSubjects.Count);
            OnPropertyChanged(nameof(RightIsEmpty));
        });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    /// <summary>
    /// Select-All logic: when a subject row is selected,
    /// automatically select ALL exams for that row.
    /// </summary>
    private void WireSubjectSelection(EnrollableSubjectRowViewModel row)
    {
        // Only ticking has an effect here. Unticking a subject leaves the exams ticked; only
        // SelectAllSubjects clears them.
        row.SelectionChanged += new Action<bool>(
            (bool isSelected) =>
            {
                if (!isSelected) return;
                foreach (var exam in ClassExams)
                    exam.IsSelected = true;
            });
    }

    /// <summary>
    /// The first call ticks every class and extra subject, and through WireSubjectSelection every
    /// exam too. The next call unticks all subjects and all exams.
    /// </summary>
    private void SelectAllSubjects()
    {
        var all = ClassSubjects.Concat(ExtraSubjects).ToList();
        bool newState = !AllSelected;
        foreach (var s in all) s.IsSelected = newState;
        AllSelected = newState;

        // When deselecting all, also deselect all exams
        if (!newState)
            foreach (var e in ClassExams) e.IsSelected = false;
    }

    /// <summary>
    /// Picker items without an exam id are dropped, and the session name is left empty for every
    /// exam.
    /// </summary>
    private async Task<List<ClassExamRow>> LoadClassExamsAsync(long schoolId, long classId)
    {
        var items = await _examRegRepo.GetExamPickerItemsAsync(schoolId, classId);
        return items
            .Where(i => i.ExamId.HasValue)
            .Select(i => new ClassExamRow(i.ExamId!.Value, i.DisplayName, string.Empty))
            .ToList();
    }

    /// <summary>
    /// Queries teachers one subject at a time and shows the first teacher's name. Subjects with no
    /// teacher, or that are already enrolled and so absent from ClassSubjects, are left unchanged.
    /// </summary>
    private async Task LoadTeachersAsync(long schoolId,
        List<SubjectRegistrationDetailDto> classSubjects)
    {
        foreach (var dto in classSubjects)
        {
            try
            {
                // Looks teachers up by the registration Id, but matches the row by SubjectId.
                var teachers = await _teacherRepo.GetByRegistrationIdAsync(schoolId, dto.Id);
                string name  = teachers.FirstOrDefault()?.FullName ?? string.Empty;
                if (string.IsNullOrEmpty(name)) continue;

                var row = ClassSubjects.FirstOrDefault(r => r.SubjectId == dto.SubjectId);
                if (row is not null)
                    _dispatcher.Invoke(() => row.UpdateTeacher(name));
            }
            catch { /* best-effort */ }
        }
    }

    private void ClearError()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }
    /// <summary>
    /// An empty message leaves HasError false, so SetError with an empty string only clears the
    /// error.
    /// </summary>
    private void SetError(string message)
    {
        ErrorMessage = message;
        HasError = !string.IsNullOrEmpty(message);
    }

    // ── Private record ────────────────────────────────────────────────────────
    private record ClassExamRow(long ExamId, string ExamName, string SessionName);
}
