/*
 * Backs a grid for entering marks in one subject registration for one class. The constructor
 * copies in the chosen subject, exams and pupil rows, hooks each cell's dirty flag, builds the
 * commands and starts three background loads: the assigned teachers, the per-exam write windows
 * and the pupils exempt from the subject. The write windows and the exemptions decide which cells
 * are read-only. The writer's teaching scope decides both the banner wording and whether saved
 * marks go in as Pending or Approved. Saving stores exemption changes first, then sends dirty
 * cells in one batch and clears the dirty flag on every cell the repository did not report as
 * missing or refused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Views.Forms;
using ZalsaRen.Library.Models.Academics;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics
{
    public class MarkEntryFormViewModel : ViewModelBase
    {
        private readonly ICourseEnrollmentRepository _enrollmentRepo;
        private readonly ISubjectRegistrationRepository _subjectRegRepo;
        private readonly ISubjectTeacherRepository _teacherRepo;
        private readonly IUserRepository _userRepo;
        private readonly IEmployeeRepository _employeeRepo;
        private readonly IIdGenerator _idGenerator;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserSessionService _session;
        private readonly ITeachingScopeService _markAccess;
        private readonly IMarkWindowService _markWindows;
        private readonly ISchoolClock _clock;
        private readonly ISubjectExemptionRepository _exemptions;
        /// <summary>
        /// The subject's own id, used for exemptions, unlike SubjectRegistrationId, which keys the
        /// teacher list and the coefficient.
        /// </summary>
        private readonly long _subjectId;
        private readonly ILocalizationService _localization;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Seeded from the registration in the constructor; edits made through Coefficient reach
        /// the repository only when ToggleCoefficientAsync leaves edit mode.
        /// </summary>
        private int _coefficient;
        private bool _isEditingCoefficient;
        private readonly long _classId;
        /// <summary>
        /// Read once from the school context at construction, so a later change of current year
        /// does not move the exemptions or scope this sheet reads and writes.
        /// </summary>
        private readonly long _academicYearId;
        private readonly string _categoryName;
        private readonly string _optionCode;
        /// <summary>
        /// In the shown code, _categoryName, _optionCode and _totalMark are only passed on to the
        /// subject details dialog.
        /// </summary>
        private readonly int? _totalMark;

        public string ClassName { get; }
        public string SubjectTitle { get; }
        public string SubjectCode { get; }
        public long SubjectRegistrationId { get; }

        public int Coefficient
        {
            get => _coefficient;
            set => SetField(ref _coefficient, value);
        }

        public bool IsEditingCoefficient
        {
            get => _isEditingCoefficient;
            set => SetField(ref _isEditingCoefficient, value);
        }

        private string _teachersDisplay = string.Empty;
        public string TeachersDisplay
        {
            get => _teachersDisplay;
            private set => SetField(ref _teachersDisplay, value);
        }

        /// <summary>
        /// Filled once by the constructor and renumbered from 1 in the order given.
        /// </summary>
        public ObservableCollection<MarkEntryRowViewModel> Rows { get; }
            = new ObservableCollection<MarkEntryRowViewModel>();

        /// <summary>
        /// The exam columns; their ids are the keys looked up in _windows, and their names are used
        /// in the banner and in refusal messages.
        /// </summary>
        public ObservableCollection<ExamSelectorItemViewModel> SelectedExams { get; }
            = new ObservableCollection<ExamSelectorItemViewModel>();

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
            set => SetField(ref _statusMessage, value);
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is computed from the same field and cannot notify by itself, so the setter
            // raises it.
            set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        public ICommand ToggleEditCoefficientCommand { get; }
        public ICommand ManageTeachersCommand { get; }
        public ICommand SaveMarksCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>True when at least one cell has unsaved edits. Drives the Save button's enabled state.</summary>
        public bool HasDirtyRows => Rows.SelectMany(r => r.ExamMarks).Any(c => c.IsDirty);

        /// <summary>Called by the code-behind when a cell's dirty state changes.</summary>
        public void NotifyDirtyChanged() => OnPropertyChanged(nameof(HasDirtyRows));

        /// <summary>
        /// Raised only by RequestClose, and only after the user confirms when cells are still
        /// dirty.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Raised first thing in SaveMarksAsync so the view can push text-box edits into the cells
        /// before the dirty cells are collected.
        /// </summary>
        public event EventHandler CommitEditRequested;

        /// <summary>Per-exam write status for the columns on screen.</summary>
        private IReadOnlyDictionary<long, MarkWindow> _windows = new Dictionary<long, MarkWindow>();

        /// <summary>
        /// Tells the user what the lock-out is doing before they type - a banner above
        /// the grid. The save-time refusal is the backstop.
        /// </summary>
        private string _deadlineMessage = string.Empty;
        public string DeadlineMessage
        {
            get => _deadlineMessage;
            private set
            {
                // SetFieldChanged reports whether the value changed, so HasDeadlineMessage is
                // re-raised only when the text actually differs.
                if (SetFieldChanged(ref _deadlineMessage, value))
                {
                    OnPropertyChanged(nameof(HasDeadlineMessage));
                }
            }
        }

        public bool HasDeadlineMessage => !string.IsNullOrEmpty(DeadlineMessage);

        /// <summary>
        /// Fires once the write windows for the exams on this sheet have been loaded.
        /// </summary>
        public event EventHandler MarkWindowsLoaded;

        /// <summary>
        /// Whether the write window for an exam on this sheet is shut.
        /// </summary>
        public bool IsExamShut(long examId)
            => _windows.TryGetValue(examId, out MarkWindow window) && !window.IsOpen;

        /// <summary>When an exam on this sheet locks - null unless its window is on a deadline.</summary>
        public DateTime? ShutAt(long examId) =>
            _windows.TryGetValue(examId, out MarkWindow window) ? window.ClosesAt : null;

        /// <summary>
        /// Set by LoadMarkWindowsAsync to true whenever at least one exam on the sheet is shut; a
        /// change re-raises DeadlineBrush.
        /// </summary>
        private bool _deadlineIsWarning;
        public bool DeadlineIsWarning
        {
            get => _deadlineIsWarning;
            private set
            {
                if (SetFieldChanged(ref _deadlineIsWarning, value))
                {
                    OnPropertyChanged(nameof(DeadlineBrush));
                }
            }
        }

        /// <summary>
        /// Red once a window is shut, amber while only a deadline is pending.
        /// </summary>
        private static readonly Brush ShutBar = FrozenBar(0xC6, 0x28, 0x28);
        private static readonly Brush SoonBar = FrozenBar(0xE6, 0x7E, 0x22);

        /// <summary>
        /// ShutBar while any window on the sheet is shut, SoonBar otherwise, including when the
        /// banner only names an upcoming deadline.
        /// </summary>
        public Brush DeadlineBrush => DeadlineIsWarning ? ShutBar : SoonBar;

        /// <summary>
        /// Freezing makes the brush immutable, so the two static instances can be shared by every
        /// sheet and read from any thread.
        /// </summary>
        private static Brush FrozenBar(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Every service argument is checked for null up front; selectedClass, selectedSubject,
        /// selectedExams and rows are read directly and must be non-null.
        /// </summary>
        public MarkEntryFormViewModel(
            ILocalizationService localization,
            ICourseEnrollmentRepository enrollmentRepo,
            ISubjectRegistrationRepository subjectRegRepo,
            ISubjectTeacherRepository teacherRepo,
            IUserRepository userRepo,
            IEmployeeRepository employeeRepo,
            IIdGenerator idGenerator,
            ISchoolContext schoolContext,
            IUserSessionService session,
            ITeachingScopeService markAccess,
            IMarkWindowService markWindows,
            ISchoolClock clock,
            ISubjectExemptionRepository exemptions,
            Class selectedClass,
            SubjectRegistrationDetailDto selectedSubject,
            IReadOnlyList<ExamSelectorItemViewModel> selectedExams,
            IReadOnlyList<MarkEntryRowViewModel> rows)
        {
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
            _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
            _teacherRepo = teacherRepo ?? throw new ArgumentNullException(nameof(teacherRepo));
            _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
            _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _markAccess = markAccess ?? throw new ArgumentNullException(nameof(markAccess));
            _markWindows = markWindows ?? throw new ArgumentNullException(nameof(markWindows));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _exemptions = exemptions ?? throw new ArgumentNullException(nameof(exemptions));
            // Captures the dispatcher of the thread running the constructor; LoadOfferingAsync
            // marshals row updates onto it, so the view model must be built on the UI thread that
            // owns the rows.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            ClassName = selectedClass.ClassName;
            SubjectTitle = selectedSubject.SubjectTitle;
            SubjectCode = selectedSubject.SubjectCode;
            SubjectRegistrationId = selectedSubject.Id;
            _coefficient = selectedSubject.Coefficient;

            _classId = selectedSubject.ClassId;
            // The academic year comes from the school context, not from the selected subject.
            _academicYearId = schoolContext.CurrentAcademicYearId;
            _categoryName = selectedSubject.CategoryName;
            _optionCode = selectedSubject.OptionCode;
            _totalMark = selectedSubject.TotalMark;
            _subjectId = selectedSubject.SubjectId;

            foreach (var exam in selectedExams)
            {
                SelectedExams.Add(exam);
            }

            // Row numbers are rewritten here from 1 in arrival order; for example, three rows
            // become 1, 2, 3 whatever numbers they carried.
            int n = 1;
            foreach (var row in rows)
            {
                row.RowNumber = n++;
                foreach (var cell in row.ExamMarks)
                {
                    // Each cell's IsDirty change re-raises HasDirtyRows so the Save button's state
                    // follows the grid.
                    cell.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName == nameof(MarkEntryExamCellViewModel.IsDirty))
                        {
                            NotifyDirtyChanged();
                        }
                    };
                }
                Rows.Add(row);
            }

            // The first press enters edit mode and the second saves; see ToggleCoefficientAsync.
            ToggleEditCoefficientCommand = new AsyncRelayCommand(_ => ToggleCoefficientAsync());
            ManageTeachersCommand = new RelayCommand(_ => OpenTeachersForm());
            // Save is enabled when nothing is in flight and either a cell is dirty or a pupil's
            // offering flag has changed.
            SaveMarksCommand = new AsyncRelayCommand(_ => SaveMarksAsync(),
                _ => !IsBusy && (HasDirtyRows || HasOfferingChanges));
            ToggleOfferingCommand = new RelayCommand(param => ToggleOffering(param),
                _ => !IsBusy && _offeringLoaded);
            CloseCommand = new RelayCommand(_ => RequestClose());

            // The three loads are fire-and-forget and may finish in any order. Each first lets the
            // window paint, then catches exceptions from its own reads, so a failed read does not
            // reach the constructor.
            _ = LoadTeachersAsync();
            _ = LoadMarkWindowsAsync();
            _ = LoadOfferingAsync();
        }

        // ------------------------------------------------------------------
        // Pupils who do not take this subject: the column stays and the
        // pupil's cells are locked.
        // ------------------------------------------------------------------

        public bool CanSetOffering => true;

        /// <summary>
        /// True once the exemptions have been read, so the full list sent on save starts from them.
        /// </summary>
        private bool _offeringLoaded;

        /// <summary>
        /// Reads the exemptions for this school, year, class and subject, then marks each row. Both
        /// flags are set to the same value, making the loaded state the baseline that
        /// SaveOfferingAsync also resets after a save.
        /// </summary>
        async Task LoadOfferingAsync()
        {
            await UiPause.LetTheWindowPaintAsync();
            try
            {
                // A hash set gives each row a constant-time lookup, and duplicate exemption
                // records for one pupil collapse into one id.
                var ids = (await _exemptions.GetForSubjectAsync(
                    _schoolContext.CurrentSchoolId, _academicYearId, _classId, _subjectId))
                    .Select(e => e.StudentId).ToHashSet();
                // Marshal so the flags are set on the UI thread that owns the rows.
                await _dispatcher.InvokeAsync(() =>
                {
                    foreach (var row in Rows)
                    {
                        row.DidNotOfferOnOpen = ids.Contains(row.StudentId);
                        row.DoesNotOffer = row.DidNotOfferOnOpen;
                        foreach (var c in row.ExamMarks)
                            c.IsReadOnly = row.DoesNotOffer || IsExamShut(c.ExamId);
                    }
                    _offeringLoaded = true;
                    NotifyDirtyChanged();
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ignores any parameter that is not a row. Flipping the flag recomputes every cell's lock
        /// from both causes, so turning the flag back off still leaves cells in shut exam columns
        /// locked. For example, with exam A open and exam B shut, an exempt pupil has both cells
        /// locked; un-exempting unlocks A only.
        /// </summary>
        void ToggleOffering(object parameter)
        {
            if (!(parameter is MarkEntryRowViewModel row)) return;
            if (!_offeringLoaded) return;
            row.DoesNotOffer = !row.DoesNotOffer;
            // A row that does not offer the subject has nothing to write on any CA/exam;
            // lock the cells so the user sees where an entry cannot go.
            foreach (var c in row.ExamMarks)
                c.IsReadOnly = row.DoesNotOffer || IsExamShut(c.ExamId);
            NotifyDirtyChanged();
        }

        /// <summary>
        /// Assigned in the constructor; the private setter keeps the view from replacing it.
        /// </summary>
        public ICommand ToggleOfferingCommand { get; private set; }

        /// <summary>
        /// Returns without a call when no row changed. Otherwise it sends the full list of
        /// non-offering pupils, not just the changed ones, with the current user id, or null when
        /// there is none. It then resets the baseline so no row counts as changed. Exceptions
        /// propagate to SaveMarksAsync.
        /// </summary>
        async Task SaveOfferingAsync()
        {
            if (!Rows.Any(r => r.OfferingWasChanged)) return;
            var doesNotOffer = Rows.Where(r => r.DoesNotOffer).Select(r => r.StudentId).ToList();

            await _exemptions.SetForSubjectAsync(_schoolContext.CurrentSchoolId, _academicYearId,
                _classId, _subjectId, doesNotOffer, _session.CurrentUser?.Id);
            foreach (var row in Rows) row.DidNotOfferOnOpen = row.DoesNotOffer;
        }

        public bool HasOfferingChanges => Rows.Any(r => r.OfferingWasChanged);

        /// <summary>
        /// Reads which write windows are shut: a locked column is not editable and the
        /// banner says when the others close.
        /// </summary>
        private async System.Threading.Tasks.Task LoadMarkWindowsAsync()
        {
            await UiPause.LetTheWindowPaintAsync();
            try
            {
                // Must run before the banner is built: it also sets _markAccessIsUnrestricted,
                // which BuildDeadlineMessage reads.
                var writer = await WriterForDeadlineAsync();
                var examIds = SelectedExams.Select(e => e.ExamId).ToList();
                // Replaces the whole map; an exam missing from the result counts as open in
                // IsExamShut and has no deadline in ShutAt.
                _windows = await _markWindows.ForExamsAsync(
                    _schoolContext.CurrentSchoolId, examIds, writer, classId: _classId);

                // Collects shut exam names in column order for the banner.
                var shut = new List<string>();
                foreach (var exam in SelectedExams)
                {
                    if (_windows.TryGetValue(exam.ExamId, out var w) && !w.IsOpen)
                    {
                        shut.Add(exam.ExamName);
                    }
                }

                // A read-only column, not one hidden: the teacher sees what was entered
                // and why it can no longer be changed.
                foreach (var row in Rows)
                {
                    foreach (var cell in row.ExamMarks)
                    {
                        // This pass sets each cell's lock from its exam window and the pupil's
                        // exemption.
                        cell.IsReadOnly = row.DoesNotOffer
                            || (_windows.TryGetValue(cell.ExamId, out var w) && !w.IsOpen);
                    }
                }

                // The banner text and colour are set before MarkWindowsLoaded fires, so handlers
                // see the updated cells and message. This method runs again after a refused save.
                DeadlineMessage = BuildDeadlineMessage(shut);
                DeadlineIsWarning = shut.Count > 0;
                MarkWindowsLoaded?.Invoke(this, EventArgs.Empty);
            }
            catch (System.Exception)
            {
                // A failed read of the windows must not stop the marks loading.
            }
        }

        /// <summary>
        /// Any shut exam takes precedence, and the wording depends on whether the writer's scope is
        /// unrestricted. Otherwise the earliest ClosesAt among the sheet's exams is named. Example:
        /// exam A closes on day 12 and exam B on day 10; B is chosen. If today is day 5, the gap is
        /// 5 days and the banner shows; if today is day 1, the gap is 9 days and the banner is
        /// empty.
        /// </summary>
        private string BuildDeadlineMessage(IReadOnlyList<string> shut)
        {
            // By name: the id is not what a teacher knows the test as.
            if (shut.Count > 0)
            {
                var key = _markAccessIsUnrestricted
                    ? "MarkEntry_Form_Deadline_ClosedToTeachers"
                    : "MarkEntry_Form_Deadline_Closed";
                // The shut exam names, joined by commas, fill the first placeholder of the
                // translated text.
                return string.Format(_localization.Translate(key, null), string.Join(", ", shut));
            }

            // The nearest deadline that is still to come, so it can be named before it
            // arrives rather than after.
            DateTime? nearest = null;
            string nearestExam = string.Empty;
            bool extensionExpected = false;
            foreach (var exam in SelectedExams)
            {
                if (!_windows.TryGetValue(exam.ExamId, out var window) || window.ClosesAt == null) continue;
                // The comparison uses greater-or-equal, so on equal deadlines the exam earlier in
                // column order keeps its place.
                if (nearest != null && window.ClosesAt.Value >= nearest.Value) continue;

                nearest = window.ClosesAt;
                nearestExam = exam.ExamName;
                // The extension wording follows only the exam finally chosen, not any other exam
                // on the sheet.
                extensionExpected = window.State == MarkWindowState.OpenOnExtension;
            }

            if (nearest == null) return string.Empty;

            var closes = nearest.Value;
            // Compares calendar dates only, so a close at 23:59 on day 12 seen at 09:00 on day 5
            // is 7 days away and shown, while on day 4 it is 8 days away and suppressed. Only
            // deadlines more than seven days ahead are suppressed.
            if ((closes.Date - _clock.Now.Date).TotalDays > 7) return string.Empty;

            var pattern = _localization.Translate(extensionExpected
                ? "MarkEntry_Form_Deadline_Extension"
                : "MarkEntry_Form_Deadline_ClosesSoon", null);
            // The first placeholder gets the exam name and the second gets the closing time as
            // day, month, year, hour and minute.
            return string.Format(pattern, nearestExam, closes.ToString("dd/MM/yyyy HH:mm"));
        }

        /// <summary>
        /// The writer whose windows the banner reads: built from the current user's
        /// teaching scope, so a window granted to the teacher reaches this sheet too.
        /// </summary>
        private async System.Threading.Tasks.Task<MarkWriter> WriterForDeadlineAsync()
        {
            // Uses 0 when no user is signed in.
            var userId = _session.CurrentUser?.Id ?? 0;
            var scope = (await ApprovalForWriterAsync()).scope;
            // Side effect read by BuildDeadlineMessage; it stays false when the scope lookup
            // failed and returned no scope.
            _markAccessIsUnrestricted = scope?.IsUnrestricted ?? false;
            // Without a scope, the writer carries only the user id; otherwise it is derived from
            // the scope.
            return scope == null ? new MarkWriter(userId, null, false) : MarkWriter.From(scope, userId);
        }

        private bool _markAccessIsUnrestricted;

        /// <summary>
        /// Also rerun after the subject details dialog closes. An empty list shows a translated
        /// placeholder, and a failed read blanks the text.
        /// </summary>
        private async System.Threading.Tasks.Task LoadTeachersAsync()
        {
            await UiPause.LetTheWindowPaintAsync();
            try
            {
                var list = await _teacherRepo.GetByRegistrationIdAsync(
                    _schoolContext.CurrentSchoolId, SubjectRegistrationId);
                TeachersDisplay = list.Count == 0
                    ? _localization.Translate("MarkEntry_Form_NoTeacher", "No teacher assigned")
                    : string.Join(", ", list.Select(t => t.FullName));
            }
            catch (System.Exception) { TeachersDisplay = string.Empty; }
        }

        /// <summary>
        /// On the first press it only switches to edit mode. On the second, it re-reads the
        /// registration, changes only its coefficient and writes it back. Nothing is written when
        /// the registration is not found.
        /// </summary>
        private async System.Threading.Tasks.Task ToggleCoefficientAsync()
        {
            if (!IsEditingCoefficient)
            {
                IsEditingCoefficient = true;
                return;
            }

            IsEditingCoefficient = false;
            // While busy, the Save and offering-toggle commands report they cannot execute.
            IsBusy = true;
            StatusMessage = _localization.Translate("MarkEntry_Form_Saving", "Saving...");
            try
            {
                var reg = await _subjectRegRepo.GetByIdAsync(_schoolContext.CurrentSchoolId, SubjectRegistrationId);
                if (!(reg is null))
                {
                    reg.Coefficient = Coefficient;
                    await _subjectRegRepo.UpdateAsync(_schoolContext.CurrentSchoolId, reg);
                    StatusMessage = _localization.Translate("MarkEntry_Form_Saved", "Coefficient saved.");
                }
            }
            catch (System.Exception ex)
            {
                ErrorMessage = ex.Message;
                StatusMessage = string.Empty;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The two extra repositories are resolved from App.Services here rather than injected. A
        /// missing registration throws InvalidOperationException, which is caught below and shown
        /// as the error. The dialog receives the current Coefficient value, including an unsaved
        /// edit.
        /// </summary>
        private void OpenTeachersForm()
        {
            try
            {
                var compRepo = (App.Services.GetService(typeof(ISubjectCompetenceRepository))
                               as ISubjectCompetenceRepository)
                               ?? throw new InvalidOperationException("ISubjectCompetenceRepository not registered");
                var sesRepo = (App.Services.GetService(typeof(ISessionRepository))
                              as ISessionRepository)
                              ?? throw new InvalidOperationException("ISessionRepository not registered");

                var vm = new SubjectDetailsViewModel(
                    _teacherRepo, _userRepo, _employeeRepo, _idGenerator, compRepo, sesRepo,
                    _schoolContext,
                    SubjectRegistrationId,
                    SubjectTitle, SubjectCode, ClassName,
                    _classId, _academicYearId,
                    _categoryName, _optionCode,
                    Coefficient, _totalMark);

                var dialog = new SubjectDetailsWindow(vm)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };
                // ShowDialog blocks until the modal dialog closes, so the teacher reload below
                // sees any changes made in it.
                dialog.ShowDialog();

                // Refresh the teacher list.
                _ = LoadTeachersAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Could not open Subject Details: " + ex.Message;
            }
        }

        /// <summary>
        /// A teacher's own writes are interim (Pending) until a holder of MANAGE_MARKS
        /// approves; whoever holds that permission writes straight to record (Approved).
        /// </summary>
        private async System.Threading.Tasks.Task<(string status, long? approver, TeachingScope scope)>
            ApprovalForWriterAsync()
        {
            try
            {
                // Passes the current user id (0 if none), the session permissions and the
                // permission name; the scope service decides CanApprove.
                var scope = await _markAccess.GetScopeAsync(
                    _schoolContext.CurrentSchoolId, _academicYearId,
                    _session.CurrentUser?.Id ?? 0, _session.Permissions, "MANAGE_MARKS");
                // When the writer can approve, the approver is the writer's own id; otherwise
                // there is no approver.
                return scope.CanApprove
                    ? ("Approved", _session.CurrentUser?.Id, scope)
                    : ("Pending", null, scope);
            }
            catch (Exception)
            {
                // Any failure falls back to Pending with no scope, so a failed lookup cannot
                // produce an Approved write.
                return ("Pending", null, null);
            }
        }

        private async System.Threading.Tasks.Task SaveMarksAsync()
        {
            // Commit any changes to exam Mark Text boxes
            this.CommitEditRequested?.Invoke(this, EventArgs.Empty);

            // Yield the dispatcher cycle
            await System.Threading.Tasks.Task.Yield();

            // Determine status and identifier before starting async save
            var (status, approver, scope) = await ApprovalForWriterAsync();
            // The writer id is nullable and is passed as is into EnteredBy; the writer scope below
            // substitutes 0 for null.
            var writer = _session.CurrentUser?.Id;
            // One UTC instant stamps the whole batch, so EnteredAt and ApprovedAt match on every
            // entry.
            var when = DateTime.UtcNow;

            // Dirty cells with EnrollmentId 0 are left out; for example, three dirty cells, one
            // with id 0, yield two entries.
            var updates = Rows
                .SelectMany(r => r.ExamMarks)
                .Where(c => c.IsDirty && c.EnrollmentId != 0)
                .Select(c => new MarkUpdateEntry
                {
                    EnrollmentId = c.EnrollmentId,
                    StudentMark = c.Mark,
                    MarkStatus = status,
                    EnteredBy = writer,
                    EnteredAt = when,
                    ApprovedBy = approver,
                    ApprovedAt = approver != null ? when : (DateTime?)null
                })
                .ToList();

            // Neither marks nor exemptions to send: only a status message, no repository call.
            if (updates.Count == 0 && !HasOfferingChanges)
            {
                StatusMessage = _localization.Translate("MarkEntry_Form_NoDirty", "No changes to save.");
                return;
            }

            // Exemptions are saved first; if that fails, the marks are not sent at all.
            if (HasOfferingChanges)
            {
                try { await SaveOfferingAsync(); }
                catch (Exception ex) { ErrorMessage = ex.Message; StatusMessage = string.Empty; return; }
                // An exemption-only save ends here with its own status message.
                if (updates.Count == 0)
                {
                    StatusMessage = _localization.Translate("MarkEntry_Form_NotOffering_Saved",
                        "Saved. Pupils who do not take this subject are no longer counted as missing marks.");
                    NotifyDirtyChanged();
                    return;
                }
            }

            // Busy covers only the mark batch, not the exemption save above.
            IsBusy = true;
            StatusMessage = _localization.Translate("MarkEntry_Form_Saving", "Saving...");
            ErrorMessage = null;
            try
            {
                // The writer scope is built the same way as in WriterForDeadlineAsync, with 0
                // standing in for a missing user id.
                var outcome = await _enrollmentRepo.BatchUpdateMarksAsync(
                    _schoolContext.CurrentSchoolId, updates, source: "desktop",
                    writer: scope is null ? new MarkWriter(writer ?? 0, null, false) : MarkWriter.From(scope, writer ?? 0));

                // Keep every edit that did not land: dumping the sheet would discard
                // the marks that saved too, and the teacher must not have to guess
                // which ones did.
                var notSaved = new System.Collections.Generic.HashSet<long>(
                    outcome.Missing.Concat(outcome.Refused.SelectMany(r => r.EnrollmentIds)));

                // Only cells whose enrolment was neither missing nor refused are cleared. Example:
                // five dirty cells, one missing and two refused, leave those three dirty and clear
                // the other two.
                foreach (var row in Rows)
                    foreach (var cell in row.ExamMarks)
                        if (cell.IsDirty && !notSaved.Contains(cell.EnrollmentId))
                            cell.IsDirty = false;
                NotifyDirtyChanged();

                // A closed deadline refuses whole columns: name which exams, and from when.
                if (outcome.AnyRefused)
                {
                    // Each refused group is shown as its exam name with the time its window
                    // closed.
                    var examsRefused = string.Join(", ", outcome.Refused
                        .Select(r => $"{ExamNameFor(r.ExamId)} ({r.ClosedAt:dd/MM/yyyy HH:mm})"));
                    ErrorMessage = string.Format(
                        _localization.Translate("MarkEntry_Form_Deadline_Refused", null),
                        outcome.RefusedMarks, examsRefused);
                    StatusMessage = string.Empty;
                    // The window may have closed since this page opened - refresh
                    // the columns so they stop inviting another Save.
                    await LoadMarkWindowsAsync();
                    // A refusal message takes precedence; a save that was also partly missing
                    // reports only the refusal.
                    return;
                }

                // Past the refusal check, any remaining failure is a missing enrolment, and those
                // cells stay dirty on screen.
                if (!outcome.EverythingLanded)
                {
                    var pattern = _localization.Translate("MarkEntry_Form_SomeNotSaved",
                        "{0} mark(s) could not be saved because their enrolment record was not found. They are still on screen.");
                    ErrorMessage = string.Format(pattern, outcome.Missing.Count);
                    StatusMessage = string.Empty;
                    return;
                }

                var saved = _localization.Translate("MarkEntry_Form_SavedCount", "{0} mark(s) saved.");
                // The saved count is the repository's Written figure, not the number of entries
                // sent.
                StatusMessage = string.Format(saved, outcome.Written);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                StatusMessage = string.Empty;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The exam as the form knows it - so a refused save names the test rather
        /// than a bare id.
        /// </summary>
        private string ExamNameFor(long examId)
        {
            // Falls back to the id's text when the exam is not among this sheet's columns.
            return SelectedExams.FirstOrDefault(e => e.ExamId == examId)?.ExamName ?? examId.ToString();
        }

        /// <summary>
        /// Only dirty mark cells trigger the prompt; pending exemption changes alone do not.
        /// </summary>
        private void RequestClose()
        {
            if (Rows.SelectMany(r => r.ExamMarks).Any(c => c.IsDirty))
            {
                var result = System.Windows.MessageBox.Show(
                    _localization.Translate("MarkEntry_Form_ConfirmClose", "You have unsaved marks. Close without saving?"),
                    SubjectTitle,
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                // Any answer other than Yes keeps the sheet open.
                if (result != System.Windows.MessageBoxResult.Yes) return;
            }
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
