/*
 * Loads every class, registered student and subject registration for the current school and year
 * once, and keeps them in two private row lists. The visible Students and Subjects collections are
 * then rebuilt from those lists whenever the class selection changes, without querying again.
 * Report commands regroup the same lists by class and either preview them or write a PDF to a path
 * the user picks, then open the file. LoadClassesCommand must have completed before a class
 * filter, PreSelectClass or a report has anything to work on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models.Reports;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Reports
{
    /// <summary>
    /// View model behind the class list report screen, holding both the cached year data and the
    /// filtered view of it.
    /// </summary>
    public sealed class ClassListReportViewModel : ViewModelBase
    {
        // ── Repos ────────────────────────────────────────────────────────────────

        private readonly IClassRepository _classRepo;
        private readonly IStudentRepository _studentRepo;
        private readonly ISubjectRegistrationRepository _subjectRegRepo;
        private readonly ISubjectTeacherRepository _subjectTeacherRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserSessionService _session;
        private readonly IThemePersistenceService _preferences;
        private readonly ILocalizationService _localization;
        private readonly IReportOverlayService _reportOverlay;
        /// <summary>
        /// Captured from the constructing thread, so the view model must be created on the UI
        /// thread for the InvokeAsync calls below to update bound collections there.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        // ── Backing data ──────────────────────────────────────────────────────────

        private List<ClassStudentReportRow> _allStudentRows = new();
        private List<ClassSubjectReportRow> _allSubjectRows = new();

        // ── Constructor ──────────────────────────────────────────────────────────

        public ClassListReportViewModel(
            IClassRepository classRepo,
            IStudentRepository studentRepo,
            ISubjectRegistrationRepository subjectRegRepo,
            ISubjectTeacherRepository subjectTeacherRepo,
            ISchoolContext schoolContext,
            IUserSessionService session,
            IThemePersistenceService preferences,
            ILocalizationService localization,
            IReportOverlayService reportOverlay)
        {
            _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
            _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
            _subjectTeacherRepo = subjectTeacherRepo ?? throw new ArgumentNullException(nameof(subjectTeacherRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
            _dispatcher = Dispatcher.CurrentDispatcher;

            Classes = new ObservableCollection<ClassRowViewModel>();

            // The load command has no CanExecute, while preview and export stay disabled until
            // some data exists and no other operation is running.
            LoadClassesCommand = new AsyncRelayCommand(_ => LoadClassesAsync());
            PreviewCommand = new AsyncRelayCommand(_ => RunReportAsync(ReportAction.Preview), _ => HasData && !IsBusy);
            ExportPdfCommand = new AsyncRelayCommand(_ => RunReportAsync(ReportAction.ExportPdf), _ => HasData && !IsBusy);
            OpenHelpCommand = new RelayCommand(_ =>
            {
                // Resolved at click time; if no IHelpService is registered the as-cast yields null
                // and the click does nothing.
                var help = App.Services.GetService(typeof(IHelpService)) as IHelpService;
                help?.OpenTo("forms.report-class-list");
            });
        }

        // ── Observable collections ────────────────────────────────────────────────

        public ObservableCollection<ClassRowViewModel> Classes { get; }

        public ObservableCollection<ClassStudentReportRow> Students { get; } = new();

        public ObservableCollection<ClassSubjectReportRow> Subjects { get; } = new();

        // ── Selected class ────────────────────────────────────────────────────────

        private ClassRowViewModel? _selectedClass;
        public ClassRowViewModel? SelectedClass
        {
            get => _selectedClass;
            set
            {
                // ApplyClassFilter runs on every assignment regardless of what SetField reports,
                // so setting the same class again still rebuilds the collections.
                SetField(ref _selectedClass, value);
                ApplyClassFilter();
            }
        }

        /// <summary>
        /// A null selection is treated the same as the "all classes" entry, so report and filter
        /// code fall back to the full data set.
        /// </summary>
        public bool IsAllClasses => _selectedClass is null || _selectedClass.IsAllClassesSentinel;

        // ── State ────────────────────────────────────────────────────────────────

        public bool HasData => _allStudentRows.Count > 0 || _allSubjectRows.Count > 0;

        /// <summary>
        /// Mirrors HasData, so it is raised together with HasData after a load.
        /// </summary>
        public bool HasSelection => HasData;

        private int _activeTabIndex;
        /// <summary>0 = Eleves tab, 1 = Matieres tab.</summary>
        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set => SetField(ref _activeTabIndex, value);
        }

        private int _studentCount;
        public int StudentCount
        {
            get => _studentCount;
            private set => SetField(ref _studentCount, value);
        }

        private int _subjectCount;
        public int SubjectCount
        {
            get => _subjectCount;
            private set => SetField(ref _subjectCount, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        // ── Commands ──────────────────────────────────────────────────────────────

        public ICommand LoadClassesCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand OpenHelpCommand { get; }

        // ── Public API ────────────────────────────────────────────────────────────

        /// <summary>Called by the host to pre-select a known class. Must run after Classes is populated.</summary>
        public void PreSelectClass(long classId)
        {
            // When no class has this id the current selection is left unchanged.
            var match = Classes.FirstOrDefault(c => c.Id == classId);
            if (match is not null)
                SelectedClass = match;
        }

        // ── Data loading ──────────────────────────────────────────────────────────

        private async Task LoadClassesAsync()
        {
            // Returns before IsBusy or the status are touched when the school context is not
            // ready.
            if (!_schoolContext.IsInitialized)
                return;

            IsBusy = true;
            StatusMessage = _localization.Translate("ClassReport_Status_Loading", "Loading…");

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId = _schoolContext.CurrentAcademicYearId;

                var rows = await _classRepo.GetClassesWithStatsAsync(schoolId, yearId);

                var allLabel = _localization.Translate("ClassReport_AllClasses", "All Classes");
                var sentinel = ClassRowViewModel.CreateAllClassesSentinel(allLabel);
                // The sentinel always sits at index 0, followed by the real classes in
                // case-insensitive ordinal order of ClassCode.
                await _dispatcher.InvokeAsync(() =>
                {
                    Classes.Clear();
                    Classes.Add(sentinel);
                    foreach (var row in rows.OrderBy(r => r.ClassCode, StringComparer.OrdinalIgnoreCase))
                        Classes.Add(new ClassRowViewModel(row));
                });
                // The sentinel is selected before the data arrives, so on the first load
                // ApplyClassFilter finds no student rows and returns early; LoadAllDataAsync fills
                // the collections itself afterwards.
                await _dispatcher.InvokeAsync(() => SelectedClass = sentinel);

                // Pre-load all data for the year
                await LoadAllDataAsync(schoolId, yearId);
            }
            catch (Exception ex)
            {
                // Failures from either query in LoadAllDataAsync also end up here, because
                // Task.WhenAll rethrows them.
                StatusMessage = $"Failed to load: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task LoadAllDataAsync(long schoolId, long yearId)
        {
            StatusMessage = _localization.Translate("ClassReport_Status_LoadingStudents", "Loading students…");

            // Both queries are started before either is awaited, so they run concurrently.
            var studentsTask = _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, yearId);
            var subjectsTask = _subjectRegRepo.GetAllDetailAsync(schoolId);

            await Task.WhenAll(studentsTask, subjectsTask);

            // Reading Result is non-blocking here because WhenAll has already completed both
            // tasks. The class-then-name order is what the per-class numbering below depends on.
            var studentDtos = studentsTask.Result
                .OrderBy(s => s.ClassName)
                .ThenBy(DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Students block
            var studentRows = new List<ClassStudentReportRow>(studentDtos.Count);
            string? lastCn = null;
            int rn = 0;

            foreach (var s in studentDtos)
            {
                // Numbering restarts whenever the class name changes between consecutive rows; for
                // classes A, A, B the row numbers are 1, 2, 1.
                if (s.ClassName != lastCn) { rn = 0; lastCn = s.ClassName; }
                rn++;
                studentRows.Add(new ClassStudentReportRow
                {
                    RowNumber = rn,
                    ClassName = s.ClassName,
                    ClassCode = s.ClassCode,
                    StudentCode = s.StudentCode ?? string.Empty,
                    FullName = DisplayName(s),
                    Gender = s.Gender ?? string.Empty,
                    DateOfBirth = s.DateOfBirth ?? string.Empty,
                    PlaceOfBirth = s.PlaceOfBirth ?? string.Empty,
                });
            }

            // Subjects block
            StatusMessage = _localization.Translate("ClassReport_Status_LoadingSubjects", "Loading subjects…");

            var subjectDtos = subjectsTask.Result
                .OrderBy(s => s.ClassName)
                .ThenBy(s => s.CategoryName)
                .ThenBy(s => s.SubjectTitle)
                .ToList();

            // Load all teachers in parallel
            string noTeacher = _localization.Translate("Report_NoTeacher", "—");
            // One lookup per subject registration, all started at once. A faulted or cancelled
            // lookup becomes an empty list, so the WhenAll below never throws for teachers and
            // that subject simply shows the no-teacher text.
            var teacherTasks = subjectDtos
                .Select(sub => _subjectTeacherRepo
                    .GetByRegistrationIdAsync(schoolId, sub.Id)
                    .ContinueWith(t => t.IsCompletedSuccessfully
                        ? t.Result
                        : new List<SubjectTeacherDetailDto>()))
                .ToArray();

            // Select keeps order, so teacherTasks[i] belongs to subjectDtos[i] in the loop below.
            await Task.WhenAll(teacherTasks);

            string? lastSNClass = null;
            int sn = 0;
            var subjectRows = new List<ClassSubjectReportRow>(subjectDtos.Count);

            for (var i = 0; i < subjectDtos.Count; i++)
            {
                var sub = subjectDtos[i];
                // Same per-class restart as for students, relying on the ClassName-first ordering
                // of subjectDtos.
                if (sub.ClassName != lastSNClass) { sn = 0; lastSNClass = sub.ClassName; }
                sn++;

                var teachers = teacherTasks[i].Result;
                // Only the first word of each teacher's full name is kept, and a blank name shows
                // as a dash. For two teachers "Given1 Family1" and "Given2 Family2" the cell reads
                // "Given1, Given2".
                var teacherName = teachers.Count > 0
                    ? string.Join(", ", teachers.Select(t =>
                        string.IsNullOrWhiteSpace(t.FullName) ? "—" : t.FullName.Trim().Split(' ')[0]))
                    : noTeacher;

                subjectRows.Add(new ClassSubjectReportRow
                {
                    RowNumber = sn,
                    ClassName = sub.ClassName,
                    SubjectCode = sub.SubjectCode,
                    SubjectName = sub.SubjectTitle,
                    GceCode = sub.GceCode ?? string.Empty,
                    CategoryName = sub.CategoryName,
                    Coefficient = sub.Coefficient,
                    TeacherName = teacherName,
                });
            }

            // Both lists are swapped in only after they are fully built, so a failed load leaves
            // the previous data in place.
            _allStudentRows = studentRows;
            _allSubjectRows = subjectRows;

            // Counts distinct class names among students only; a class with subjects but no
            // students is not included in the count.
            var classCount = studentDtos
                .Select(s => s.ClassName)
                .Distinct()
                .Count();

            await _dispatcher.InvokeAsync(() =>
            {
                // Shows the whole year, matching the sentinel selected earlier, and raises HasData
                // so the report commands can re-evaluate.
                PopulateCollections(_allStudentRows, _allSubjectRows);
                OnPropertyChanged(nameof(HasData));
                OnPropertyChanged(nameof(HasSelection));
                StatusMessage = string.Format(
                    _localization.Translate("ClassReport_Status_AllLoaded", "{0} students across {1} classes · {2} subjects"),
                    _allStudentRows.Count, classCount, _allSubjectRows.Count);
            });
        }

        private void ApplyClassFilter()
        {
            // IsAllClasses is computed, so it has to be raised by hand whenever the selection
            // changes.
            OnPropertyChanged(nameof(IsAllClasses));
            // Returns before touching the collections while neither student nor subject rows are
            // loaded.
            if (!HasData) return;

            if (IsAllClasses)
            {
                PopulateCollections(_allStudentRows, _allSubjectRows);

                var classCount = _allStudentRows
                    .Select(r => r.ClassName)
                    .Distinct()
                    .Count();
                StatusMessage = string.Format(
                    _localization.Translate("ClassReport_Status_AllLoaded", "{0} students across {1} classes · {2} subjects"),
                    _allStudentRows.Count, classCount, _allSubjectRows.Count);
                return;
            }

            // Not the all-classes case, so the selection is non-null here; classes are matched by
            // name, not by id or code.
            var cn = _selectedClass!.ClassName;
            var filteredStudents = _allStudentRows.Where(r => r.ClassName == cn).ToList();
            var filteredSubjects = _allSubjectRows.Where(r => r.ClassName == cn).ToList();
            PopulateCollections(filteredStudents, filteredSubjects);

            StatusMessage = $"{cn}  ·  {filteredStudents.Count} students · {filteredSubjects.Count} subjects";
        }

        /// <summary>
        /// Display order on screen is by name across all classes, unlike the report groups, which
        /// keep the class-then-name order of the backing lists. The counts come from the input
        /// lists.
        /// </summary>
        private void PopulateCollections(
            List<ClassStudentReportRow> students,
            List<ClassSubjectReportRow> subjects)
        {
            Students.Clear();
            foreach (var r in students.OrderBy(s => s.FullName)) Students.Add(r);
            StudentCount = students.Count;

            Subjects.Clear();
            foreach (var r in subjects.OrderBy(s => s.SubjectName)) Subjects.Add(r);
            SubjectCount = subjects.Count;
        }

        // ── Report run ────────────────────────────────────────────────────────────

        private enum ReportAction { Preview, ExportPdf }

        private async Task RunReportAsync(ReportAction action)
        {
            // Re-checks the command guard in case the method is reached while no data is loaded.
            if (!HasData) return;
            IsBusy = true;
            StatusMessage = _localization.Translate("ClassReport_Status_Building", "Building report…");

            try
            {
                var provider = App.Services;
                string? exportPath = action == ReportAction.ExportPdf ? AskExportPath() : null;
                // A cancelled save dialog aborts the run before anything is built; the finally
                // block still clears IsBusy.
                if (action == ReportAction.ExportPdf && exportPath is null) return;

                // Tab 0 produces the student report; any other index produces the subject report.
                if (ActiveTabIndex == 0)
                {
                    // ── Students report ────────────────────────────────────────
                    var groups = StudentGroups();

                    if (exportPath is null)
                        await ClassListReports.PreviewStudentsAsync(provider, groups);
                    else
                        await ClassListReports.ExportStudentsAsync(provider, groups, exportPath);
                }
                else
                {
                    // ── Subjects report ────────────────────────────────────────
                    var groups = SubjectGroups();

                    if (exportPath is null)
                        await ClassListReports.PreviewSubjectsAsync(provider, groups);
                    else
                        await ClassListReports.ExportSubjectsAsync(provider, groups, exportPath);
                }

                // The file is opened only for exports, after the PDF has been written.
                if (exportPath is not null)
                    OpenExported(exportPath);

                StatusMessage = action == ReportAction.ExportPdf
                    ? _localization.Translate("ClassReport_Status_Exported", "PDF exported successfully.")
                    : _localization.Translate("ClassReport_Status_Done", "Done.");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Report error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ── Build report groups ───────────────────────────────────────────────────

        private List<ClassStudentGroup> StudentGroups()
        {
            // GroupBy keeps first-appearance order, so groups follow the class-name order of the
            // backing list and students inside a group keep their alphabetical order. Classes that
            // share a name but differ in code become separate groups.
            return GetStudentRowsForReport()
                  .GroupBy(r => (r.ClassName, r.ClassCode))
                  .Select(g => new ClassStudentGroup
                  {
                      ClassName = g.Key.ClassName,
                      ClassCode = g.Key.ClassCode,
                      Students = g.Select(r => new ClassStudentLine
                      {
                          StudentCode = r.StudentCode,
                          FullName = r.FullName,
                          Gender = r.Gender,
                          DateOfBirth = r.DateOfBirth,
                          PlaceOfBirth = r.PlaceOfBirth,
                      }).ToList(),
                  })
                  .ToList();
        }

        private List<ClassSubjectGroup> SubjectGroups()
        {
            // Grouped by class name only, and within each group rows stay in category then title
            // order from the load.
            return _allSubjectRows
                  .Where(r => IsAllClasses || r.ClassName == _selectedClass!.ClassName)
                  .GroupBy(r => r.ClassName)
                  .Select(g => new ClassSubjectGroup
                  {
                      ClassName = g.Key,
                      Subjects = g.Select(r => new ClassSubjectLine
                      {
                          SubjectCode = r.SubjectCode,
                          SubjectName = r.SubjectName,
                          GceCode = r.GceCode,
                          Category = r.CategoryName,
                          Coefficient = (decimal)r.Coefficient,
                          TeacherName = r.TeacherName ?? string.Empty,
                      }).ToList(),
                  })
                  .ToList();
        }

        // ── Export helpers ────────────────────────────────────────────────────────

        private string? AskExportPath()
        {
            // Falls back to My Documents when no folder was saved, and again below when the saved
            // folder no longer exists.
            var initial = _preferences.LoadLastPdfExportFolder()
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            var dlg = new SaveFileDialog
            {
                Title = _localization.Translate("ClassReport_ExportTitle", "Export class report as PDF"),
                Filter = "PDF Files|*.pdf",
                DefaultExt = "pdf",
                FileName = SuggestFileName(),
                InitialDirectory = Directory.Exists(initial) ? initial : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation.
            if (dlg.ShowDialog() != true) return null;
            // Remembers the chosen folder before returning, so the next export starts there.
            _preferences.SaveLastPdfExportFolder(Path.GetDirectoryName(dlg.FileName));
            return dlg.FileName;
        }

        /// <summary>
        /// Without a last name the result is the trimmed first name; otherwise a null first name
        /// still trims down to just the last name, for example (null, "Family") gives "Family".
        /// </summary>
        private static string DisplayName(StudentWithClassDto s)
            => string.IsNullOrWhiteSpace(s.LastName)
               ? (s.FirstName ?? string.Empty).Trim()
               : $"{s.FirstName} {s.LastName}".Trim();

        private static void OpenExported(string path)
        {
            try
            {
                // Shell execution opens the PDF with whatever program the system associates with
                // it.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch { /* non-critical */ }
        }

        private string SuggestFileName()
        {
            // Example: the subject tab with the all-classes entry selected gives
            // "SubjectList_AllClasses_" followed by today's local date as yyyyMMdd and ".pdf".
            var docType = ActiveTabIndex == 0 ? "StudentList" : "SubjectList";
            var className = IsAllClasses ? "AllClasses" : (_selectedClass?.ClassCode ?? "Class");
            var date = DateTime.Now.ToString("yyyyMMdd");
            return $"{docType}_{className}_{date}.pdf";
        }

        private List<ClassStudentReportRow> GetStudentRowsForReport()
        {
            // In the all-classes case the backing list itself is returned, not a copy; callers
            // only read it.
            if (IsAllClasses) return _allStudentRows;
            var cn = _selectedClass!.ClassName;
            return _allStudentRows.Where(r => r.ClassName == cn).ToList();
        }
    }
}
