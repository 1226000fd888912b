/*
 * Drives a teacher-first assignment screen. The window calls InitializeAsync to fill the teacher
 * list, and choosing a teacher triggers LoadAssignmentsAsync, which splits that teacher's
 * class-subject registrations into assigned and available rows. Each row's ToggleCommand calls
 * back into ToggleAsync on the owning view model. ToggleAsync inserts or deletes a subject-teacher
 * record and moves the row into the other collection at its sorted position. After every load or
 * toggle, the class filter list is rebuilt from the available rows, and the filtered views are
 * recomputed on each read from the search text and the chosen class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    /// <summary>
    /// Teacher-centric inverse of Subject Teachers: pick a staff member, view the
    /// classes/subjects they teach, and toggle new assignments on or off.
    /// </summary>
    public class SubjectTeacherManagerViewModel : ViewModelBase
    {
        private readonly ISubjectTeacherRepository _repo;
        private readonly IEmployeeRepository _employees;
        private readonly ISchoolContext _schoolContext;

        /// <summary>The searchable teacher list.</summary>
        public ObservableRangeCollection<EmployeeWithUserDto> Teachers { get; } = new();

        private string _teacherSearch = string.Empty;
        public string TeacherSearch
        {
            get => _teacherSearch;
            // FilteredTeachers is computed on every read rather than stored, so a change must be
            // raised for it by hand.
            set { SetField(ref _teacherSearch, value); OnPropertyChanged(nameof(FilteredTeachers)); }
        }

        /// <summary>
        /// Blank search returns the live Teachers collection itself. Otherwise a new list is built,
        /// matching name or email case-insensitively, so "ann" matches "Joanne"; a null email
        /// counts as empty.
        /// </summary>
        public IReadOnlyList<EmployeeWithUserDto> FilteredTeachers =>
            string.IsNullOrWhiteSpace(_teacherSearch)
                ? Teachers
                : Teachers.Where(t =>
                    t.FullName.Contains(_teacherSearch, StringComparison.OrdinalIgnoreCase) ||
                    (t.Email ?? string.Empty).Contains(_teacherSearch, StringComparison.OrdinalIgnoreCase)).ToList();

        private EmployeeWithUserDto? _selectedTeacher;
        public EmployeeWithUserDto? SelectedTeacher
        {
            get => _selectedTeacher;
            set
            {
                SetField(ref _selectedTeacher, value);
                OnPropertyChanged(nameof(HasSelectedTeacher));
                // The reload is started without awaiting it, and it also runs when the same
                // teacher is set again. A null teacher makes the load clear every list.
                _ = ReloadForSelectionAsync();
            }
        }

        private async Task ReloadForSelectionAsync()
        {
            try { await LoadAssignmentsAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        public bool HasSelectedTeacher => _selectedTeacher is not null;

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; private set => SetField(ref _isLoading, value); }

        public ObservableRangeCollection<SubjectAssignmentRowVm> AssignedRows { get; } = new();
        public ObservableRangeCollection<SubjectAssignmentRowVm> AvailableRows { get; } = new();

        private string _subjectSearch = string.Empty;
        public string SubjectSearch
        {
            get => _subjectSearch;
            set { SetField(ref _subjectSearch, value); OnPropertyChanged(nameof(FilteredAvailableRows)); }
        }

        /// <summary>Distinct classes that have available subjects, for the filter.</summary>
        public ObservableRangeCollection<ClassFilterItem> AvailableClasses { get; } = new();

        private ClassFilterItem? _selectedClassFilter;
        public ClassFilterItem? SelectedClassFilter
        {
            get => _selectedClassFilter;
            set { SetField(ref _selectedClassFilter, value); OnPropertyChanged(nameof(FilteredAvailableRows)); }
        }

        public IReadOnlyList<SubjectAssignmentRowVm> FilteredAvailableRows
        {
            get
            {
                IEnumerable<SubjectAssignmentRowVm> baseList = AvailableRows;
                // The "All Classes" item carries a null ClassId, so choosing it applies no class
                // restriction.
                if (_selectedClassFilter?.ClassId is long cid)
                    baseList = baseList.Where(r => r.ClassId == cid);
                if (!string.IsNullOrWhiteSpace(_subjectSearch))
                    baseList = baseList.Where(r =>
                        r.SubjectTitle.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase) ||
                        r.SubjectCode.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase) ||
                        r.ClassName.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase));
                // The cast only succeeds when neither filter applied, returning AvailableRows
                // itself; a filtered query is materialized into a new list.
                return baseList as IReadOnlyList<SubjectAssignmentRowVm> ?? baseList.ToList();
            }
        }

        public ICommand OpenHelpCommand { get; }

        public ICommand OpenWizardCommand { get; }

        public SubjectTeacherManagerViewModel(
            ISubjectTeacherRepository repo,
            IEmployeeRepository employees,
            ISchoolContext schoolContext)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _employees = employees ?? throw new ArgumentNullException(nameof(employees));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

            // The help service is looked up when the command runs; if none is registered, the
            // command does nothing.
            OpenHelpCommand = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)
                    ?.OpenTo("forms.subject-teacher-manager"));

            // Enabled only while a teacher is selected; OpenWizard checks again in case the
            // selection cleared.
            OpenWizardCommand = new RelayCommand(_ => OpenWizard(),
                _ => HasSelectedTeacher);
        }

        /// <summary>Loads the teacher list. Called when the window loads.</summary>
        public async Task InitializeAsync()
        {
            // Both ids are read before Task.Run, so the context is read on the calling thread.
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId   = _schoolContext.CurrentAcademicYearId;

            var teachers = await Task.Run(async () =>
                (await _employees.GetEmployeesWithUserAsync(schoolId, yearId))
                    .OrderBy(e => e.FullName).ToList());

            // Replacing Teachers does not on its own refresh the computed FilteredTeachers, hence
            // the explicit notification.
            Teachers.ReplaceAll(teachers);
            OnPropertyChanged(nameof(FilteredTeachers));
        }

        /// <summary>Reloads the assigned/available rows for the selected teacher.</summary>
        public async Task LoadAssignmentsAsync()
        {
            // The teacher is captured so the comparison after the query can tell whether the
            // selection moved while it ran.
            var teacher = _selectedTeacher;
            if (teacher is null)
            {
                // With no teacher, all three lists are emptied and the filtered view is notified,
                // since it reads AvailableRows.
                AssignedRows.ReplaceAllWithNothing();
                AvailableRows.ReplaceAllWithNothing();
                AvailableClasses.ReplaceAllWithNothing();
                OnPropertyChanged(nameof(FilteredAvailableRows));
                return;
            }

            IsLoading = true;
            try
            {
                long schoolId = _schoolContext.CurrentSchoolId;

                // Row conversion runs off the UI thread; only the collection replace touches it.
                var (assigned, available) = await Task.Run(async () =>
                {
                    // A registration that comes back with a SubjectTeacherId becomes an assigned
                    // row; one without becomes an available row.
                    var regRows = await _repo.GetRegistrationsWithAssignmentAsync(schoolId, teacher.EmployeeId);
                    var assignedRows  = new List<SubjectAssignmentRowVm>();
                    var availableRows = new List<SubjectAssignmentRowVm>();

                    foreach (var r in regRows)
                    {
                        // Each row holds this view model so its ToggleCommand can call back into
                        // ToggleAsync.
                        var row = new SubjectAssignmentRowVm(this)
                        {
                            RegistrationId  = r.RegistrationId,
                            ClassId         = r.ClassId,
                            ClassCode       = r.ClassCode,
                            ClassName       = r.ClassName,
                            SubjectTitle    = r.SubjectTitle,
                            SubjectCode     = r.SubjectCode,
                            SubjectTeacherId= r.SubjectTeacherId,
                            IsAssigned      = r.SubjectTeacherId.HasValue
                        };
                        (row.IsAssigned ? assignedRows : availableRows).Add(row);
                    }
                    return (assignedRows, availableRows);
                });

                // A result for a teacher who is no longer selected is discarded, leaving the
                // collections for the newer load to fill.
                if (_selectedTeacher != teacher) return; // the teacher changed mid-load

                AssignedRows.ReplaceAll(assigned);
                AvailableRows.ReplaceAll(available);
                // The class filter is rebuilt only after AvailableRows is replaced, because it is
                // derived from those rows.
                RebuildAvailableClasses();
            }
            catch
            {
                // Rows from an earlier teacher must not stay shown for the current one.
                if (_selectedTeacher == teacher)
                {
                    AssignedRows.ReplaceAllWithNothing();
                    AvailableRows.ReplaceAllWithNothing();
                    RebuildAvailableClasses();
                }
                throw;
            }
            finally
            {
                // IsLoading is cleared even when the query throws; the exception still reaches
                // whoever awaits this task.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Discoverability bridge into the Teaching Assignment wizard for the
        /// currently selected teacher.
        /// </summary>
        private void OpenWizard()
        {
            var teacher = _selectedTeacher;
            if (teacher is null) return;
            try
            {
                // The wizard's repositories and services come from App.Services, while this view
                // model's subject-teacher repository and school context are shared with it.
                // Resolve throws when a service is missing, and the catch below absorbs that, so
                // the wizard simply does not open.
                var vm = new TeachingAssignmentWizardViewModel(
                    employeeId: teacher.EmployeeId,
                    teacherName: teacher.FullName,
                    subjects: Resolve<ISubjectRepository>(),
                    categories: Resolve<ISubjectCategoryRepository>(),
                    options: Resolve<IOptionRepository>(),
                    classes: Resolve<IClassRepository>(),
                    registrations: Resolve<ISubjectRegistrationRepository>(),
                    teachers: _repo,
                    schoolContext: _schoolContext,
                    localization: Resolve<ILocalizationService>());

                var window = new TeachingAssignmentWizardWindow(vm)
                {
                    Owner = Application.Current?.MainWindow
                };
                // Wizard data is loaded only once its window has loaded.
                window.Loaded += async (_, _) => await vm.InitializeAsync();

                // The AssignmentsCreated handler runs while the modal dialog is open and sets this
                // flag; the flag is read after ShowDialog returns.
                bool wrote = false;
                vm.AssignmentsCreated += (_, _) => wrote = true;

                window.ShowDialog();

                // Refresh this screen's matrix so a newly-created assignment
                // is visible here without a manual reload.
                if (wrote) _ = LoadAssignmentsAsync();
            }
            catch (Exception)
            {
                // Wizard is a discoverability convenience; failures here should
                // not break the manager's own workflow.
            }
        }

        /// <summary>
        /// Returns the registered service, or throws InvalidOperationException naming the type, for
        /// example "IClassRepository is not registered."
        /// </summary>
        private static T Resolve<T>() where T : class
        {
            if (App.Services.GetService(typeof(T)) is not T svc)
                throw new InvalidOperationException($"{typeof(T).Name} is not registered.");
            return svc;
        }

        /// <summary>Assign or unassign a subject-teacher slot for the selected teacher.</summary>
        internal async Task ToggleAsync(SubjectAssignmentRowVm row)
        {
            // Without a selected teacher a toggle is a no-op.
            if (_selectedTeacher is null) return;
            long schoolId = _schoolContext.CurrentSchoolId;

            // An unassigned row gets a new record and moves to AssignedRows. An assigned row with
            // an id has its record deleted and moves back. An assigned row without an id is left
            // as it is.
            if (!row.IsAssigned)
            {
                // Assignments made here never mark the teacher as main teacher and use the current
                // academic year.
                var st = new ZalsaRen.Library.Models.SubjectTeacher
                {
                    SchoolId             = schoolId,
                    AcademicYearId       = _schoolContext.CurrentAcademicYearId,
                    ClassId              = row.ClassId,
                    SubjectRegistrationId= row.RegistrationId,
                    EmployeeId           = _selectedTeacher.EmployeeId,
                    IsMainTeacher        = false
                };
                // If the insert throws, the row is left unchanged in the available list, because
                // every change to it comes after this await.
                long newId = await _repo.InsertAsync(schoolId, st);
                row.SubjectTeacherId = newId;
                row.IsAssigned = true;
                // Removing and then inserting in sorted order keeps each list ordered by class
                // name, then subject title.
                AvailableRows.Remove(row);
                InsertSorted(AssignedRows, row);
            }
            else if (row.SubjectTeacherId.HasValue)
            {
                // As with insert, a failed delete leaves the row and both lists untouched.
                await _repo.DeleteAsync(schoolId, row.SubjectTeacherId.Value);
                row.SubjectTeacherId = null;
                row.IsAssigned = false;
                AssignedRows.Remove(row);
                InsertSorted(AvailableRows, row);
            }

            // The filter is rebuilt in both directions, since a class can gain its first or lose
            // its last available subject.
            RebuildAvailableClasses();
        }

        private void RebuildAvailableClasses()
        {
            // The current filter's class id is remembered so the same class can be chosen again
            // after the list is rebuilt.
            long? currentId = _selectedClassFilter?.ClassId;

            // A string resource supplies the label; any other or missing resource falls back to
            // "All Classes".
            string allClassesLabel = Application.Current?.TryFindResource(
                    "TimeTable_Window_SubjectTeachers_AllClasses") is string s
                    ? s : "All Classes";

            // The list always starts with the null-id "All Classes" item, followed by one item per
            // distinct ClassId among available rows, ordered by ClassCode case-insensitively. Code
            // and name come from each group's first row. Rows in classes 7, 7 and 9 give three
            // items.
            AvailableClasses.ReplaceAll(
                new[] { new ClassFilterItem { ClassId = null, ClassName = allClassesLabel } }
                    .Concat(AvailableRows
                        .GroupBy(r => r.ClassId)
                        .OrderBy(g => g.First().ClassCode, StringComparer.OrdinalIgnoreCase)
                        .Select(g => new ClassFilterItem
                        {
                            ClassId   = g.Key,
                            ClassCode = g.First().ClassCode,
                            ClassName = g.First().ClassName
                        })));

            // The backing field is set directly and notified by hand. The previous class is kept
            // if it still has available subjects, otherwise the filter falls back to "All
            // Classes". For example, assigning class 9's last available subject while filtered to
            // 9 switches the filter to All.
            _selectedClassFilter = currentId is null
                ? AvailableClasses[0]
                : AvailableClasses.FirstOrDefault(c =>
                    c.ClassId == currentId) ?? AvailableClasses[0];
            OnPropertyChanged(nameof(SelectedClassFilter));
            OnPropertyChanged(nameof(FilteredAvailableRows));
        }

        /// <summary>
        /// Scans linearly for the first item whose ClassName sorts after the row, or has an equal
        /// name and a later SubjectTitle (case-insensitive), and inserts before it. Equal entries
        /// keep the new row after them; an empty list inserts at 0. For example, [A/Math, B/Art]
        /// plus A/Science gives index 1.
        /// </summary>
        private static void InsertSorted(ObservableRangeCollection<SubjectAssignmentRowVm> col, SubjectAssignmentRowVm row)
        {
            int idx = 0;
            while (idx < col.Count)
            {
                int cmp = string.Compare(col[idx].ClassName, row.ClassName, StringComparison.OrdinalIgnoreCase);
                if (cmp > 0 ||
                    (cmp == 0 &&
                     string.Compare(col[idx].SubjectTitle, row.SubjectTitle, StringComparison.OrdinalIgnoreCase) > 0))
                    break;
                idx++;
            }
            col.Insert(idx, row);
        }
    }

    /// <summary>
    /// One entry in the class filter list; a null ClassId stands for all classes.
    /// </summary>
    public class ClassFilterItem
    {
        public long? ClassId        { get; set; }
        public string ClassCode     { get; set; } = string.Empty;
        public string ClassName     { get; set; } = string.Empty;
        public string ClassDisplay  => ZalsaRen.Library.Models.ClassLabel.Format(ClassCode, ClassName);
    }

    /// <summary>
    /// One class-subject registration for the selected teacher. Only IsAssigned raises change
    /// notifications; ToggleAsync also rewrites SubjectTeacherId.
    /// </summary>
    public class SubjectAssignmentRowVm : ViewModelBase
    {
        private readonly SubjectTeacherManagerViewModel _parent;

        public long    RegistrationId   { get; set; }
        public long    ClassId          { get; set; }
        public string  ClassCode        { get; set; } = string.Empty;
        public string  ClassName        { get; set; } = string.Empty;
        public string  SubjectTitle     { get; set; } = string.Empty;
        public string  SubjectCode      { get; set; } = string.Empty;
        public long?   SubjectTeacherId { get; set; }

        private bool _isAssigned;
        public bool IsAssigned { get => _isAssigned; set => SetField(ref _isAssigned, value); }

        public SubjectAssignmentRowVm(SubjectTeacherManagerViewModel parent) => _parent = parent;

        private ICommand? _toggleCommand;
        /// <summary>
        /// Created once per row on first use, and always toggles this same row through the parent.
        /// </summary>
        public ICommand ToggleCommand =>
            _toggleCommand ??= new AsyncRelayCommand(_ => _parent.ToggleAsync(this));
    }
}
