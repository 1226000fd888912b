/*
 * Drives the mark grid. Choosing a class loads its active subjects. Choosing a subject loads the
 * exams that have enrolments for that class and subject. The ticked exams then decide which
 * student rows and mark cells are fetched. Fetched rows sit in _allRows, the search text narrows
 * them into _filteredRows, and the current page is copied into PagedRows for binding. Each
 * selector setter clears and reloads everything beneath it, so a change higher up always discards
 * lower selections and rows. The entry form, mark sheet window and approval window open as modal
 * dialogs, and the grid and approval count reload after they close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.MarkSheets;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics
{
    /// <summary>
    /// View model for the class-mark entry page (Academics module).
    /// Allows selection of Class, Subject, and Exam(s), displays student rows
    /// with per-exam mark cells, and supports pagination and search.
    /// </summary>
    public class AcademicsMarkEntryPageViewModel : PlaceholderSubmoduleViewModel, INavigable
    {
        /// <summary>
        /// Rows per page. RefreshPagedSlice uses it to slice and number rows, and
        /// ApplyFilterAndPage uses it for the page count, so 45 rows make pages of 20, 20 and 5.
        /// </summary>
        private const int PageSize = 20;

        private readonly IClassRepository _classRepo;
        private readonly IStudentRepository _studentRepo;
        private readonly ICourseEnrollmentRepository _enrollmentRepo;
        private readonly ISubjectRegistrationRepository _subjectRegRepo;
        private readonly IExamRegistrationRepository _examRegRepo;
        private readonly ISubjectTeacherRepository _teacherRepo;
        private readonly IUserRepository _userRepo;
        private readonly IEmployeeRepository _employeeRepo;
        private readonly IIdGenerator _idGenerator;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserSessionService _session;
        private readonly INavigationService _navigation;
        private readonly ITeachingScopeService _markAccess;
        private readonly IMarkWindowService _markWindows;
        private readonly ISchoolClock _clock;
        private readonly ISubjectExemptionRepository _exemptions;
        private readonly IReportOverlayService _reportOverlay;
        private readonly IExaminationRepository _examinationRepo;
        private readonly ILocalizationService _localization;
        /// <summary>
        /// Captured in the constructor, so collection updates made after an await are pushed back
        /// through Invoke onto the thread that built the view model.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Raw search text as typed. ApplyFilterAndPage trims it and matches it case-insensitively
        /// against each row's student name and student code.
        /// </summary>
        private string _searchText = string.Empty;
        /// <summary>
        /// One-based page index. ApplyFilterAndPage clamps it between 1 and _totalPages after every
        /// filter pass.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Never below 1, even with no rows, so an empty grid still reads page 1 of 1.
        /// </summary>
        private int _totalPages = 1;
        private string _statusMessage = string.Empty;
        private string _lastSavedLabel = string.Empty;
        private bool _settingAllExams;

        // Entry-form lines, kept in reading order.
        private readonly List<MarkEntryRowViewModel> _allRows = new List<MarkEntryRowViewModel>();
        /// <summary>
        /// The rows of _allRows that match the search text, in the same order. Paging and the
        /// empty-state checks read this list.
        /// </summary>
        private readonly List<MarkEntryRowViewModel> _filteredRows = new List<MarkEntryRowViewModel>();
        public ObservableCollection<Class> AvailableClasses { get; } = new ObservableCollection<Class>();
        public ObservableCollection<SubjectRegistrationDetailDto> AvailableSubjects { get; } = new ObservableCollection<SubjectRegistrationDetailDto>();
        /// <summary>
        /// Exams offered for the current class and subject. Their IsSelected flags are the record
        /// of which exam columns the grid loads.
        /// </summary>
        public ObservableCollection<ExamSelectorItemViewModel> AvailableExams { get; } = new ObservableCollection<ExamSelectorItemViewModel>();
        /// <summary>
        /// Only the rows of the current page. The grid binds to it, and RefreshPagedSlice rebuilds
        /// it in full.
        /// </summary>
        public ObservableCollection<MarkEntryRowViewModel> PagedRows { get; } = new ObservableCollection<MarkEntryRowViewModel>();
        /// <summary>
        /// The ticked items of AvailableExams, in the same order. NotifyExamSelection rebuilds it
        /// in full rather than updating it in place.
        /// </summary>
        public ObservableCollection<ExamSelectorItemViewModel> SelectedExams { get; } = new ObservableCollection<ExamSelectorItemViewModel>();

        // ── Selected items ────────────────────────────────────────

        private MarkEntryRowViewModel? _selectedRow;
        public MarkEntryRowViewModel? SelectedRow
        {
            get => _selectedRow;
            set => SetField(ref _selectedRow, value);
        }

        private Class? _selectedClass;
        public Class? SelectedClass
        {
            get => _selectedClass;
            set
            {
                // SetFieldBool returns false when the value is unchanged, so reselecting the same
                // class neither clears the subject nor reloads.
                if (!SetFieldBool(ref _selectedClass, value)) return;
                OnPropertyChanged(nameof(HasSelectedClass));
                // Clearing the subject runs its own setter first. LoadExamsAsync then clears the
                // exams and rows and stops, since no subject remains.
                SelectedSubject = null;
                // Not awaited because a property setter cannot await. LoadSubjectsAsync catches
                // its own errors into StatusMessage.
                _ = LoadSubjectsAsync();
            }
        }

        public bool HasSelectedClass => _selectedClass is not null;

        private SubjectRegistrationDetailDto? _selectedSubject;
        public SubjectRegistrationDetailDto? SelectedSubject
        {
            get => _selectedSubject;
            set
            {
                // Skips the reload when the same subject is chosen again.
                if (!SetFieldBool(ref _selectedSubject, value)) return;
                OnPropertyChanged(nameof(HasSelectedSubject));
                // Started without awaiting. A null subject only clears the exams and rows.
                _ = LoadExamsAsync();
            }
        }

        public bool HasSelectedSubject => _selectedSubject is not null;

        // ── Exam multi-selector ──────────────────────────────────

        private bool _isExamDropdownOpen;
        public bool IsExamDropdownOpen
        {
            get => _isExamDropdownOpen;
            set => SetField(ref _isExamDropdownOpen, value);
        }

        /// <summary>Human-readable summary of selected exams.</summary>
        public string ExamSelectionLabel
        {
            get
            {
                var sel = AvailableExams.Where(e => e.IsSelected).ToList();
                // With no exam ticked, the label shows the localized hint instead of an empty
                // string.
                if (sel.Count == 0) return _localization.Translate("MarkEntry_Exam_Dropdown_Hint", "Select exams to display");
                // Joins the Display text of the ticked exams in list order, so two ticked exams
                // give "first, second".
                return string.Join(", ", sel.Select(e => e.Display));
            }
        }

        /// <summary>
        /// Both values are recomputed from AvailableExams on every read, so NotifyExamSelection
        /// must raise them whenever a flag changes.
        /// </summary>
        public bool HasSelectedExams => AvailableExams.Any(e => e.IsSelected);
        public int SelectedExamCount => AvailableExams.Count(e => e.IsSelected);

        // ── Search & pagination ──────────────────────────────────

        public string SearchText
        {
            get => _searchText;
            // Re-filters synchronously on every change, and even when the text is the same,
            // because the call does not depend on SetField's result. Nothing is fetched again
            // here.
            set { SetField(ref _searchText, value); ApplyFilterAndPage(); }
        }

        public int CurrentPage
        {
            get => _currentPage;
            // PagerLabel depends on the page, so it is raised here. CanGoNext and CanGoPrevious
            // are raised only by RefreshPagedSlice.
            private set { SetField(ref _currentPage, value); OnPropertyChanged(nameof(PagerLabel)); }
        }

        public int TotalPages
        {
            get => _totalPages;
            // Also raises PagerLabel, because the label shows the page count.
            private set { SetField(ref _totalPages, value); OnPropertyChanged(nameof(PagerLabel)); }
        }

        private int _rowCount;
        public int RowCount
        {
            get => _rowCount;
            // PagerLabel shows this count, but this setter does not raise it. The
            // RefreshPagedSlice call later in ApplyFilterAndPage does.
            private set { SetField(ref _rowCount, value); }
        }

        /// <summary>
        /// These two are raised only from RefreshPagedSlice, so every page change must go through
        /// it, as the page commands do.
        /// </summary>
        public bool CanGoNext => CurrentPage < TotalPages;
        public bool CanGoPrevious => CurrentPage > 1;

        /// <summary>
        /// With the default format, 45 matching rows on page 2 read "Page 2 of 3 (45 records)".
        /// </summary>
        public string PagerLabel => string.Format(
            _localization.Translate("MarkEntry_Pager_Format", "Page {0} of {1} ({2} records)"),
            CurrentPage, TotalPages, RowCount);

        // ── Busy / empty state ────────────────────────────────────

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // The empty-state properties are raised only on a real busy transition, because
            // SetFieldChanged reports false for an unchanged value.
            private set { if (!SetFieldChanged(ref _isBusy, value)) return; RaiseEmptyState(); }
        }

        /// <summary>
        /// Hidden while loading, so the empty message does not show before rows arrive.
        /// </summary>
        public bool ShowEmptyState => !IsBusy && _filteredRows.Count == 0;
        /// <summary>
        /// ShowEmptyAction and ShowClearFilters never hold together. The first means nothing is
        /// loaded at all; the second means rows are loaded but none match the search.
        /// </summary>
        public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0;
        public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;

        /// <summary>
        /// Title and hint switch on the same _allRows test as the two flags above, so text and
        /// buttons always agree.
        /// </summary>
        public string EmptyTitle => _allRows.Count == 0
            ? _localization.Translate("MarkEntry_Empty_Title", "Nothing to enter marks for yet")
            : _localization.Translate("MarkEntry_Empty_NoMatch_Title", "No matching rows");

        public string EmptyHint => _allRows.Count == 0
            ? _localization.Translate("MarkEntry_Empty_Subtitle", "Choose a class and an exam to begin.")
            : _localization.Translate("MarkEntry_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");

        /// <summary>
        /// The five values are raised together because they all derive from IsBusy, _filteredRows
        /// and _allRows, and the two lists do not notify on their own.
        /// </summary>
        private void RaiseEmptyState()
        {
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowEmptyAction));
            OnPropertyChanged(nameof(ShowClearFilters));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyHint));
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        public string LastSavedLabel
        {
            get => _lastSavedLabel;
            private set => SetField(ref _lastSavedLabel, value);
        }

        // Two-stage entry: managers see how much work is waiting for them.
        public bool CanApproveMarks => _session.HasPermission("APPROVE_MARKS");

        private int _marksAwaitingApproval;
        public int MarksAwaitingApproval
        {
            get => _marksAwaitingApproval;
            private set
            {
                // Only a real change raises HasMarksToApprove and asks WPF to re-query command
                // CanExecute states.
                if (!SetFieldChanged(ref _marksAwaitingApproval, value)) return;
                OnPropertyChanged(nameof(HasMarksToApprove));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Zero when the user cannot approve or nothing is pending, because
        /// RefreshApprovalQueueAsync writes 0 in those cases.
        /// </summary>
        public bool HasMarksToApprove => _marksAwaitingApproval > 0;

        // ── Commands ─────────────────────────────────────────────

        public ICommand OpenApprovalsCommand { get; }

        public ICommand OpenMarkSheetsCommand { get; }

        public ICommand SelectAllExamsCommand { get; }
        public ICommand ClearExamSelectionCommand { get; }
        public ICommand ClearSelectorsCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        /// <summary>
        /// Previews the mark sheets of the selected class: the selected
        /// subject's grid, or every subject of the class when none is selected.
        /// </summary>
        public ICommand PreviewMarksheetCommand { get; }
        public ICommand InputMarksCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }

        public AcademicsMarkEntryPageViewModel(
            ILocalizationService localization,
            IClassRepository classRepo,
            IStudentRepository studentRepo,
            ICourseEnrollmentRepository enrollmentRepo,
            ISubjectRegistrationRepository subjectRegRepo,
            IExamRegistrationRepository examRegRepo,
            IExaminationRepository examinationRepo,
            ISubjectTeacherRepository teacherRepo,
            IUserRepository userRepo,
            IEmployeeRepository employeeRepo,
            IIdGenerator idGenerator,
            ISchoolContext schoolContext,
            IUserSessionService session,
            IReportOverlayService reportOverlay,
            INavigationService navigation,
            ITeachingScopeService markAccess,
            IMarkWindowService markWindows,
            ISchoolClock clock,
            ISubjectExemptionRepository exemptions)
            : base(localization,
                "Submodule_Academics_MarkEntry_Title",
                "Submodule_Academics_MarkEntry_Subtitle",
                "Pencil",
                "academics.marks")
        {
            // Every dependency is required. A null argument fails construction at once instead of
            // failing later inside a load.
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
            _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
            _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
            _examRegRepo = examRegRepo ?? throw new ArgumentNullException(nameof(examRegRepo));
            _examinationRepo = examinationRepo ?? throw new ArgumentNullException(nameof(examinationRepo));
            _teacherRepo = teacherRepo ?? throw new ArgumentNullException(nameof(teacherRepo));
            _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
            _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
            _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
            _markAccess = markAccess ?? throw new ArgumentNullException(nameof(markAccess));
            _markWindows = markWindows ?? throw new ArgumentNullException(nameof(markWindows));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _exemptions = exemptions ?? throw new ArgumentNullException(nameof(exemptions));
            // Dispatcher.CurrentDispatcher is the calling thread's dispatcher, so the view model
            // must be constructed on the UI thread for the Invoke calls below to reach the bound
            // collections.
            _dispatcher = Dispatcher.CurrentDispatcher;

            OpenApprovalsCommand = new RelayCommand(_ => OpenApprovalsWindow());
            // Can execute only while IsBusy is false.
            OpenMarkSheetsCommand = new AsyncRelayCommand(_ => OpenMarkSheetsAsync(), _ => !IsBusy);
            SelectAllExamsCommand = new RelayCommand(_ => SetAllExams(true));
            ClearExamSelectionCommand = new RelayCommand(_ => SetAllExams(false));
            ClearSelectorsCommand = new RelayCommand(_ => ClearSelectors());
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
            // Also blocked while the report overlay is visible. OpenMarksheetPreviewAsync
            // re-queries CanExecute around showing and hiding the overlay, so the button tracks
            // it.
            PreviewMarksheetCommand = new AsyncRelayCommand(_ => OpenMarksheetPreviewAsync(),
                _ => HasSelectedClass && !IsBusy && !_reportOverlay.IsVisible);
            // Opening the form needs a class, a subject, at least one ticked exam and at least one
            // loaded row.
            InputMarksCommand = new RelayCommand(_ => OpenMarkEntryForm(), _ => HasSelectedClass && HasSelectedSubject && HasSelectedExams && _allRows.Count > 0);
            // The page commands change CurrentPage directly and then reslice. Their CanExecute
            // guards keep the page within 1 and TotalPages.
            GoToNextPageCommand = new RelayCommand(_ => { CurrentPage++; RefreshPagedSlice(); }, _ => CanGoNext);
            GoToPreviousPageCommand = new RelayCommand(_ => { CurrentPage--; RefreshPagedSlice(); }, _ => CanGoPrevious);

            // Re-render computed strings when the language changes.
            _localization.LanguageChanged += (_, _) =>
            {
                // Only the two composed strings are re-raised here. EmptyTitle and EmptyHint are
                // picked up at the next RaiseEmptyState.
                OnPropertyChanged(nameof(PagerLabel));
                OnPropertyChanged(nameof(ExamSelectionLabel));
            };
        }

        /// <summary>
        /// Loads classes first, then the approval count. Both catch their own load errors, so the
        /// count is still refreshed after a failed class load.
        /// </summary>
        public async Task OnNavigatedToAsync(object? parameter)
        {
            await LoadClassesAsync();
            await RefreshApprovalQueueAsync();
        }

        private async Task OpenMarkSheetsAsync()
        {
            try
            {
                // The mark-management scope for the current school, year and user. A missing user
                // is passed as id 0.
                var scope = await _markAccess.GetScopeAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    _session.CurrentUser?.Id ?? 0, _session.Permissions, "MANAGE_MARKS");
                // The sheet service is resolved from App.Services rather than injected. A missing
                // registration throws, and the catch below turns that into a status message.
                var sheetVm = new MarkSheetViewModel(
                    App.Services.GetService(typeof(IMarkSheetService)) as IMarkSheetService
                        ?? throw new InvalidOperationException("IMarkSheetService is not registered."),
                    _schoolContext, _session, _localization, scope, 0, string.Empty);
                // Set by the MarksImported event while the modal window is open, and read after
                // ShowDialog returns.
                bool imported = false;
                sheetVm.MarksImported += (_, _) => imported = true;
                var window = new MarkSheetWindow(sheetVm)
                {
                    Owner = Application.Current?.MainWindow,
                };
                // ShowDialog blocks until the window closes, so the imported flag is final when it
                // is checked.
                window.ShowDialog();
                // Reflect any marks loaded through the sheet in the grid.
                if (imported)
                {
                    await LoadMarkRowsAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors from building the scope, the sheet view model or the window end here and
                // show in the status line instead of propagating.
                StatusMessage = string.Format(_localization.Translate(
                    "MarkSheet_Error_Open", "Could not open marksheets: {0}"), ex.Message);
            }
        }

        /// <summary>
        /// Marks waiting for review, for the header pill. Counted only when
        /// the current user may approve — otherwise the pill stays hidden.
        /// </summary>
        private async Task RefreshApprovalQueueAsync()
        {
            // The permission check comes before any repository call, so users without
            // APPROVE_MARKS never query the queue.
            if (!CanApproveMarks)
            {
                MarksAwaitingApproval = 0;
                return;
            }
            try
            {
                var scope = await _markAccess.GetScopeAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    _session.CurrentUser?.Id ?? 0, _session.Permissions, "MANAGE_MARKS");

                // The permission alone is not enough: the scope must also allow approval,
                // otherwise the count is set to zero.
                if (!scope.CanApprove)
                {
                    MarksAwaitingApproval = 0;
                    return;
                }

                // Department-reach approvers pass their department id as the filter. Any other
                // reach passes null.
                var groups = await _enrollmentRepo.GetPendingMarkGroupsAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    scope.Reach == TeachingReach.Department ? scope.DepartmentId : null);
                // Sums the pending marks of every group, so groups of 12 and 8 give a count of 20.
                MarksAwaitingApproval = groups.Sum(g => g.MarkCount);
            }
            catch
            {
                // The pill is an ambient cue, not something worth surfacing
                // as a page error.
            }
        }

        public Task OnNavigatedFromAsync()
        {
            // Leaving the page resets every selector and row list, so each visit starts empty and
            // OnNavigatedToAsync reloads the classes.
            ClearSelectors();
            return Task.CompletedTask;
        }

        // ── Data loading ──────────────────────────────────────────

        private async Task LoadClassesAsync()
        {
            try
            {
                IsBusy = true;
                StatusMessage = _localization.Translate("MarkEntry_Loading", "Loading...");
                // Fetches every class of the current school. The filtering and sorting happen
                // inside the dispatcher callback.
                var classes = await _classRepo.GetClassesAsync(_schoolContext.CurrentSchoolId);
                // Only active classes are listed, ordered by class code ignoring case, so "b1"
                // sorts after "A2".
                _dispatcher.Invoke(() =>
                {
                    AvailableClasses.Clear();
                    foreach (var c in classes.Where(c => c.IsActive).OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
                        AvailableClasses.Add(c);
                });
                StatusMessage = _localization.Translate("MarkEntry_Status_Ready", "Ready.");
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
            finally { IsBusy = false; UpdateEmptyStates(); }
        }

        /// <summary>
        /// Clears subjects, exams and every row list before checking the class, so no stale rows
        /// remain under a new or cleared class.
        /// </summary>
        private async Task LoadSubjectsAsync()
        {
            _dispatcher.Invoke(() =>
            {
                AvailableSubjects.Clear();
                AvailableExams.Clear();
                _allRows.Clear();
                _filteredRows.Clear();
                PagedRows.Clear();
            });

            // A cleared class stops here, leaving all lists empty.
            if (_selectedClass is null) return;

            try
            {
                IsBusy = true;
                var subjects = await _subjectRegRepo.GetByClassDetailAsync(_schoolContext.CurrentSchoolId, _selectedClass.Id);
                _dispatcher.Invoke(() =>
                {
                    // Cleared again inside the callback so the list holds only this load's
                    // subjects.
                    AvailableSubjects.Clear();
                    foreach (var s in subjects.Where(s => s.IsActive).OrderBy(s => s.SubjectCode, StringComparer.OrdinalIgnoreCase))
                        AvailableSubjects.Add(s);
                });
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
            finally { IsBusy = false; UpdateEmptyStates(); }
        }

        /// <summary>
        /// Clears the exams and rows, then builds the exam list from the class schedule, enrolments
        /// and the year's examinations, then loads rows for the exams it ticked.
        /// </summary>
        private async Task LoadExamsAsync()
        {
            _dispatcher.Invoke(() =>
            {
                AvailableExams.Clear();
                _allRows.Clear();
                _filteredRows.Clear();
                PagedRows.Clear();
            });
            if (_selectedClass is null || _selectedSubject is null) return;

            try
            {
                IsBusy = true;
                // The class's exam-period schedule.
                var items = await _examRegRepo.GetExamPickerItemsAsync(_schoolContext.CurrentSchoolId, _selectedClass.Id);

                // Keep only exam periods with enrolments for this class and
                // subject, with exam code, display order and configured total
                // taken from the year's examinations.
                var enrolledExamIds = await _enrollmentRepo.GetEnrolledExamIdsAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    _selectedClass.Id, _selectedSubject.SubjectId);

                // Provides exam code, configured total and display order for each schedule entry.
                var allExams = await _examinationRepo.GetExaminationsByYearAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId);
                // ToDictionary throws on a duplicate examination id. The catch below turns that
                // into a status message.
                var examMap = allExams.ToDictionary(e => e.Id);
                // An exam's position in the year's list becomes its sort key. With examinations
                // listed as E5, E2, E9, E2 sorts second. An exam missing from the list sorts last
                // through int.MaxValue.
                var order = allExams.Select((e, index) => (e.Id, index)).ToDictionary(x => x.Id, x => x.index);

                var examVms = items
                    .Where(i => i.ExamId.HasValue && enrolledExamIds.Contains(i.ExamId.Value))
                    .Select(item =>
                    {
                        // A schedule entry with no matching examination keeps an empty exam code.
                        examMap.TryGetValue(item.ExamId!.Value, out var exam);
                        // Every exam starts ticked, so a newly chosen subject shows all its exams
                        // at once.
                        return new ExamSelectorItemViewModel
                        {
                            ExamId = item.ExamId!.Value,
                            ExamCode = exam?.ExamCode ?? string.Empty,
                            ExamName = item.DisplayName,
                            ExamTotal = exam?.ExamTotal ?? PageSize,
                            IsSelected = true
                        };
                    })
                    .OrderBy(e => order.TryGetValue(e.ExamId, out var index) ? index : int.MaxValue)
                    .ToList();

                _dispatcher.Invoke(() =>
                {
                    AvailableExams.Clear();
                    foreach (var vm in examVms)
                    {
                        // The handler runs only on IsSelected changes outside a bulk toggle, and
                        // each run starts a row reload.
                        vm.PropertyChanged += (_, e) =>
                        {
                            if (e.PropertyName == nameof(ExamSelectorItemViewModel.IsSelected) && !_settingAllExams)
                                OnExamSelectionChanged();
                        };
                        AvailableExams.Add(vm);
                    }
                    // Raised inside the callback, after all exams are added, so the label and
                    // counts reflect the full list.
                    NotifyExamSelection();
                });

                // Awaited, so this method's finally runs only after the rows have loaded or
                // failed.
                await LoadMarkRowsAsync();
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
            finally { IsBusy = false; UpdateEmptyStates(); }
        }

        /// <summary>
        /// Rebuilds every row for the current class, subject and ticked exams. It runs after
        /// selections change and after each dialog closes.
        /// </summary>
        private async Task LoadMarkRowsAsync()
        {
            if (_selectedClass is null || _selectedSubject is null) return;

            // Ticked exam ids in AvailableExams order. These ids are the query filter below.
            var selectedExamIds = AvailableExams.Where(e => e.IsSelected).Select(e => e.ExamId).ToList();
            // With no exam ticked, nothing is fetched: the rows are cleared and the empty state
            // shows.
            if (selectedExamIds.Count == 0)
            {
                _dispatcher.Invoke(() =>
                {
                    _allRows.Clear();
                    _filteredRows.Clear();
                    PagedRows.Clear();
                    UpdateEmptyStates();
                    NotifyExamSelection();
                });
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = _localization.Translate("MarkEntry_Loading", "Loading marks...");

                // One result per student, carrying mark, total and enrolment id dictionaries keyed
                // by exam id.
                var dtos = await _enrollmentRepo.GetMarkEntryRowsAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    _selectedClass.Id, _selectedSubject.SubjectId, selectedExamIds);

                // The same ticked exams as selectedExamIds, kept as view models so their totals
                // can be updated and their columns built in this order.
                var examVmList = AvailableExams.Where(e => e.IsSelected).ToList();

                // Each exam's total follows what the entered marks are out of
                // (MarkCalculator.TotalMarkedOutOf, as the entry form uses), so
                // the grid and the form agree. An unfilled exam keeps the
                // configured total.
                var markDicts = dtos.Select(r => r.TotalMarksByExamId)
                    .Cast<IReadOnlyDictionary<long, double>>().ToList();
                // Overwrites each ticked exam's total in place, so the report built by
                // SheetFromPage later uses the same totals as the grid.
                foreach (var exam in examVmList)
                    exam.ExamTotal = MarkCalculator.TotalMarkedOutOf(markDicts, exam.ExamId, exam.ExamTotal);

                // Builds one row per result, with one cell per ticked exam.
                var rowVms = dtos.Select(dto =>
                {
                    var vm = new MarkEntryRowViewModel
                    {
                        StudentId = dto.StudentId,
                        StudentCode = dto.StudentCode,
                        StudentName = dto.StudentName,
                        SubjectCode = dto.SubjectCode,
                        SubjectTitle = dto.SubjectTitle
                    };
                    foreach (var examVm in examVmList)
                    {
                        // A row's own positive total wins; zero or a missing entry falls back to
                        // the exam's total. A stored 50 stays 50, and a stored 0 with an exam
                        // total of 40 gives 40.
                        var total = dto.TotalMarksByExamId.TryGetValue(examVm.ExamId, out var t) && t > 0 ? t : examVm.ExamTotal;
                        var cell = new MarkEntryExamCellViewModel
                        {
                            EnrollmentId = dto.EnrollmentIdsByExamId.TryGetValue(examVm.ExamId, out var eid) ? eid : 0,
                            ExamId = examVm.ExamId,
                            ExamName = examVm.ExamName,
                            ExamTotal = total
                        };
                        // A student with no mark for an exam gets null rather than zero.
                        cell.SetMarkSilent(dto.MarksByExamId.TryGetValue(examVm.ExamId, out var mark) ? mark : null);
                        // Cells are added in ticked-exam order, so every row's cells line up with
                        // the exam columns.
                        vm.ExamMarks.Add(cell);
                    }
                    return vm;
                }).ToList();

                // List replacement, paging and notifications all run together on the dispatcher
                // thread that owns PagedRows.
                _dispatcher.Invoke(() =>
                {
                    _allRows.Clear();
                    _allRows.AddRange(rowVms);
                    // Returns to page 1 before filtering, because the old page may not exist in
                    // the new row set. The current search text is kept and applied.
                    CurrentPage = 1;
                    ApplyFilterAndPage();
                    NotifyExamSelection();
                });
                StatusMessage = _localization.Translate("MarkEntry_Status_Ready", "Ready.");
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
            finally
            {
                IsBusy = false;
                UpdateEmptyStates();
            }
        }

        /// <summary>
        /// Runs when an exam item's IsSelected flag changes. It refreshes the labels at once and starts a row
        /// reload without awaiting it.
        /// </summary>
        private void OnExamSelectionChanged()
        {
            NotifyExamSelection();
            _ = LoadMarkRowsAsync();
        }

        /// <summary>
        /// Raises the computed exam properties and re-syncs SelectedExams from the ticked flags.
        /// </summary>
        private void NotifyExamSelection()
        {
            OnPropertyChanged(nameof(ExamSelectionLabel));
            OnPropertyChanged(nameof(HasSelectedExams));
            OnPropertyChanged(nameof(SelectedExamCount));
            // Rebuilt in full so it always mirrors the ticked flags in AvailableExams order.
            SelectedExams.Clear();
            foreach (var e in AvailableExams.Where(e => e.IsSelected)) SelectedExams.Add(e);
        }

        private void ClearFilters()
        {
            // Writes the field directly and raises SearchText once, so only the single filter pass
            // below runs, not an extra one from the setter.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            ApplyFilterAndPage();
        }

        private void ApplyFilterAndPage()
        {
            _filteredRows.Clear();
            // The term is lowered, although the comparisons below ignore case anyway.
            var term = _searchText.Trim().ToLowerInvariant();

            // An empty term uses _allRows itself, and AddRange copies it into _filteredRows, which
            // was cleared first.
            var filtered = string.IsNullOrEmpty(term)
                ? _allRows
                : _allRows.Where(r => r.StudentName.Contains(term, StringComparison.OrdinalIgnoreCase) || r.StudentCode.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();

            _filteredRows.AddRange(filtered);

            // The count of matching rows, not of all rows, so the pager reports what the search
            // leaves.
            RowCount = _filteredRows.Count;
            // 41 rows give ceiling(41/20) = 3 pages, and 0 rows still give 1 page.
            TotalPages = Math.Max(1, (int)Math.Ceiling(RowCount / (double)PageSize));
            // Keeps the page valid after the filter shrinks the list: on page 3 with only 15
            // matches left, the page drops to 1.
            CurrentPage = Math.Clamp(CurrentPage, 1, TotalPages);
            RefreshPagedSlice();
            UpdateEmptyStates();
        }

        private void RefreshPagedSlice()
        {
            // Page 3 skips 40 rows and takes up to 20.
            var page = _filteredRows.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();
            PagedRows.Clear();
            // The one-based number of the first row on this page, so page 3 starts at 41.
            var start = (CurrentPage - 1) * PageSize + 1;
            for (int i = 0; i < page.Count; i++)
            {
                // Rows in order, continuing across pages, so the 48th student
                // is still 48 on page three instead of "3".
                page[i].RowNumber = start + i;
                PagedRows.Add(page[i]);
            }
            // The pager state is raised here because this is the one place every page change
            // passes through.
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(PagerLabel));
        }

        /// <summary>
        /// Kept as a separate name so load paths read as one step. It raises the same five
        /// properties.
        /// </summary>
        private void UpdateEmptyStates()
        {
            RaiseEmptyState();
        }

        /// <summary>
        /// Toggles every exam chip and reloads the grid.
        /// </summary>
        private void SetAllExams(bool selected)
        {
            // Sets every exam item's IsSelected flag to the given value, then refreshes the labels
            // and reloads the rows.
            _settingAllExams = true;
            try { foreach (var e in AvailableExams) e.IsSelected = selected; }
            finally { _settingAllExams = false; }
            NotifyExamSelection();
            _ = LoadMarkRowsAsync();
        }

        /// <summary>Clears class, subject and exam selectors (returns to the start).</summary>
        private void ClearSelectors()
        {
            // Clearing the subject runs its own cleanup first. Clearing the class then starts
            // LoadSubjectsAsync, which clears again and stops because no class remains.
            SelectedSubject = null;
            SelectedClass = null;
            // Cleared here as well, because the setters above do nothing when their values are
            // already null.
            AvailableSubjects.Clear();
            AvailableExams.Clear();
            SelectedExams.Clear();
            _allRows.Clear();
            _filteredRows.Clear();
            PagedRows.Clear();
            UpdateEmptyStates();
        }

        private void OpenApprovalsWindow()
        {
            // A fresh VM per opening is small and keeps the queue current.
            var vm = new AcademicsMarkApprovalPageViewModel(
                _localization, _enrollmentRepo, _userRepo, _markAccess, _schoolContext, _session);
            // Modal on the main window. The code below runs only after the user closes it.
            var window = new MarkApprovalWindow(vm)
            {
                Owner = Application.Current?.MainWindow,
            };
            window.ShowDialog();
            // A verdict may unlock marks (approve), so refresh the grid and
            // the queue count behind the now-closed window.
            _ = LoadMarkRowsAsync();
            // Not awaited, so both reloads run alongside each other.
            _ = RefreshApprovalQueueAsync();
        }

        /// <summary>
        /// Hands the form all loaded rows and the ticked exams, ignoring the search and the current
        /// page, so the form covers every student.
        /// </summary>
        private void OpenMarkEntryForm()
        {
            // Returns at once without a class and a subject, even though the command's CanExecute
            // already requires both.
            if (_selectedClass is null || _selectedSubject is null) return;

            var selectedExams = AvailableExams.Where(e => e.IsSelected).ToList();
            // The list is a new copy, so later reloads of _allRows do not change what the form
            // holds. The row objects themselves are shared.
            var allRows = _allRows.ToList();

            var vm = new MarkEntryFormViewModel(
                _localization,
                _enrollmentRepo,
                _subjectRegRepo,
                _teacherRepo,
                _userRepo,
                _employeeRepo,
                _idGenerator,
                _schoolContext,
                _session,
                _markAccess,
                _markWindows,
                _clock,
                _exemptions,
                _selectedClass,
                _selectedSubject,
                selectedExams,
                allRows);

            var window = new MarkEntryFormWindow(vm)
            {
                Owner = Application.Current?.MainWindow
            };
            // Blocks until the form closes. The reloads below run afterwards, without being
            // awaited.
            window.ShowDialog();

            // Refresh the mark grid after the form closes
            _ = LoadMarkRowsAsync();
            // Saving marks usually puts them in the approval queue.
            _ = RefreshApprovalQueueAsync();
        }

        /// <summary>
        /// The grid of the given subject, across the selected exams, as a
        /// report source.
        /// </summary>
        private MarksheetSource SheetFromPage(ZalsaRen.Library.Models.DTOs.SubjectRegistrationDetailDto subject)
        {
            // Only ticked exams become report columns, and they carry the totals as adjusted in
            // LoadMarkRowsAsync.
            var exams = AvailableExams.Where(e => e.IsSelected)
                .Select(e => new MarksheetExamSource(e.ExamId, e.ExamCode, e.ExamName, e.ExamTotal))
                .ToList();
            // Uses all rows, ignoring search and page. GroupBy keeps the first cell per exam, so a
            // repeated exam in a row cannot make ToDictionary throw.
            var students = _allRows.Select(r => new MarksheetStudentSource(
                    r.StudentName,
                    r.ExamMarks.GroupBy(c => c.ExamId).ToDictionary(g => g.Key, g => g.First().Mark)))
                .ToList();
            // The subject's registration id, code, title and coefficient travel with the exam
            // columns and student marks.
            return new MarksheetSource(subject.Id, subject.SubjectCode, subject.SubjectTitle,
                subject.Coefficient, subject.TotalMark ?? PageSize, exams, students);
        }

        /// <summary>
        /// Every mark sheet the current class has, built for the class's
        /// available subjects.
        /// </summary>
        private async Task<List<MarksheetSource>> SheetsForClassAsync()
        {
            // With no class selected, an empty list is returned.
            if (_selectedClass is null) return new();
            // Passes a copy of AvailableSubjects, so later selection changes do not alter the list
            // being built.
            return await StudentMarkReports.ClassSheetsAsync(App.Services, _selectedClass.Id, AvailableSubjects.ToArray());
        }

        /// <summary>
        /// Previews a printable report of the marks of the selected class:
        /// the selected subject's grid, or every subject's sheet when no
        /// subject is selected.
        /// </summary>
        private async Task OpenMarksheetPreviewAsync()
        {
            // Returns at once without a class, even though the command's CanExecute already
            // requires one.
            if (_selectedClass is null) return;

            // Shown synchronously *before* the first await: building the
            // report takes a moment and with nothing on screen the button
            // looked dead.
            _reportOverlay.Show(_localization.Translate("Marksheet_Building", "Building report…"));
            // Re-queries CanExecute so the preview command sees the overlay as visible and
            // disables itself.
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // A selected subject reuses the grid already on screen. Without one, every
                // subject's sheet is built by SheetsForClassAsync.
                var sheets = _selectedSubject is not null
                    ? new List<MarksheetSource> { SheetFromPage(_selectedSubject) }
                    : await SheetsForClassAsync();
                await StudentMarkReports.PreviewMarksheetsAsync(App.Services, _selectedClass.ClassName, _selectedClass.ClassCode ?? string.Empty, sheets);
            }
            catch (Exception ex)
            {
                // Errors are shown in a warning box instead of the status line, because the
                // overlay covers the page.
                _reportOverlay.Hide();
                MessageBox.Show(ex.Message,
                    _localization.Translate("Marksheet_Error_Title", "Marksheet"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on success and failure alike, hiding the overlay and re-enabling the
                // preview command.
                _reportOverlay.Hide();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Compares with the default equality comparer. On a change it stores the value, raises
        /// PropertyChanged for the calling property and returns true. The selector setters use a
        /// false result to skip their reload cascade.
        /// </summary>
        private bool SetFieldBool<T>(ref T field, T value, [CallerMemberName] string? prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(prop);
            return true;
        }
    }
}
