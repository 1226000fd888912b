/*
 * Loads every mark of one class, subject and exam into editable rows, lets the reviewer correct
 * the pending ones, then approves the group. LoadAsync fills Rows from the enrollment repository
 * and hooks each row's change notification to Refresh, so counts, labels and the Approve command
 * follow every edit. ApproveAsync writes corrected pending rows first, after a scope check, and
 * stops if any correction was refused. Only then does it approve the rest of the group through the
 * repository. Approved reports the total cleared, and CloseRequested asks the host to close the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    /// <summary>
    /// The whole-class approval view. It loads every Mark the class & exam
    /// has, with the awaiting ones called out, and only writes what changed:
    /// corrected marks are written back, and the rest are approved with the
    /// teacher's value left exactly as it was.
    /// </summary>
    public sealed class MarkReviewViewModel : ViewModelBase
    {
        private readonly ICourseEnrollmentRepository _enrollments;
        private readonly ITeachingScopeService _scopes;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserSessionService _session;
        private readonly ILocalizationService _localization;
        private readonly PendingMarkGroupDto _group;
        private readonly TeachingScope _scope;
        private bool _isBusy;

        public ObservableCollection<MarkReviewRowViewModel> Rows { get; } =
            new ObservableCollection<MarkReviewRowViewModel>();

        public MarkReviewViewModel(PendingMarkGroupDto group, TeachingScope scope,
            ICourseEnrollmentRepository enrollments, ITeachingScopeService scopes,
            ISchoolContext schoolContext, IUserSessionService session,
            ILocalizationService localization)
        {
            _group = group ?? throw new ArgumentNullException(nameof(group));
            _scope = scope;
            _enrollments = enrollments ?? throw new ArgumentNullException(nameof(enrollments));
            _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));

            // Approve is enabled only while no approval is running and at least one row is
            // pending; Refresh makes WPF re-query this whenever a count may have changed.
            ApproveCommand = new AsyncRelayCommand(_ => ApproveAsync(),
                _ => !IsBusy && PendingCount > 0);
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Raised by CloseCommand and after a successful approval; it is not raised when
        /// corrections are refused or approval fails, so the view stays open with its status
        /// message.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Raised with the number of Marks saved, so the caller can count down
        /// the per-mark review queue by exactly what was cleared.
        /// </summary>
        public event EventHandler<int>? Approved;

        public ICommand ApproveCommand { get; }
        public ICommand CloseCommand { get; }

        public string SubjectTitle => _group.SubjectTitle;
        public string ClassName => _group.ClassName;
        public string ExamName => _group.ExamName;
        /// <summary>
        /// Joins class and exam with a middle dot, so class 7B and exam Midterm give "7B ·
        /// Midterm".
        /// </summary>
        public string Heading => $"{_group.ClassName} · {_group.ExamName}";

        /// <summary>
        /// Starts true so ShowEmpty stays false and the empty state is hidden until the first load
        /// finishes.
        /// </summary>
        private bool _isLoading = true;
        private string _statusMessage = string.Empty;

        public bool IsLoading
        {
            get => _isLoading;
            // SetFieldChanged reports whether the value actually changed, so the derived
            // properties are refreshed only on a real transition.
            private set { if (SetFieldChanged(ref _isLoading, value)) Refresh(); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set { if (SetFieldChanged(ref _isBusy, value)) Refresh(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetFieldChanged(ref _statusMessage, value);
        }

        /// <summary>
        /// Also true after a failed first load, because Rows is then still empty; it appears
        /// alongside the load-failed status message.
        /// </summary>
        public bool ShowEmpty => !IsLoading && Rows.Count == 0;

        /// <summary>Rows still waiting for a sign-off (what Approve operates on).</summary>
        public int PendingCount => Rows.Count(r => r.IsPending);

        /// <summary>Awaiting a sign-off AND corrected, so a write is needed for them.</summary>
        public int ChangedCount => Rows.Count(r => r.IsChanged);

        public bool HasChanges => ChangedCount > 0;

        /// <summary>
        /// With 12 of 30 rows pending, the default texts read "Approve 12" and "12 of 30 waiting to
        /// be approved".
        /// </summary>
        public string ApproveLabel =>
            string.Format(_localization.Translate("MarkReview_ApproveCount", "Approve {0}"), PendingCount);

        public string WaitingLabel =>
            string.Format(_localization.Translate("MarkReview_Waiting", "{0} of {1} waiting to be approved"),
                PendingCount, Rows.Count);

        public string ChangedLabel =>
            string.Format(_localization.Translate("MarkReview_WillCorrect", "{0} mark(s) will be corrected when you approve."),
                ChangedCount);

        /// <summary>
        /// Rows is filled only here, so until this completes the grid is empty and IsLoading is
        /// true.
        /// </summary>
        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                // Yields first so the window can paint its loading state before the read starts.
                await UiPause.LetTheWindowPaintAsync();

                // Task.Run starts the repository call off the UI thread, and the await returns to
                // the calling context, where Rows is then changed.
                var rows = await Task.Run(() => _enrollments.GetMarkGroupForReviewAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    _group.ClassId, _group.SubjectId, _group.ExamId));

                // Clearing before adding lets a repeat load replace the rows rather than append to
                // them.
                Rows.Clear();
                foreach (MarkReviewRowDto dto in rows)
                {
                    var row = new MarkReviewRowViewModel(dto);
                    // Any row property change, such as a corrected Mark, refreshes the counts,
                    // labels and the enabled state of Approve.
                    row.PropertyChanged += (_, _) => Refresh();
                    Rows.Add(row);
                }
            }
            catch (Exception)
            {
                // On failure the rows are left as they were, and this message is the only sign of
                // the error.
                StatusMessage = _localization.Translate("MarkReview_LoadFailed", "The marks could not be read.");
            }
            finally
            {
                // Runs on success and failure alike, so the loading state always ends.
                IsLoading = false;
                // Called again because the IsLoading setter refreshes only when the value changes,
                // while the row count may have changed either way.
                Refresh();
            }
        }

        /// <summary>
        /// Every derived property is computed from Rows and stores nothing, so all of them are
        /// announced together; InvalidateRequerySuggested makes WPF re-evaluate the CanExecute of
        /// ApproveCommand.
        /// </summary>
        private void Refresh()
        {
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(ChangedCount));
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(ApproveLabel));
            OnPropertyChanged(nameof(WaitingLabel));
            OnPropertyChanged(nameof(ChangedLabel));
            CommandManager.InvalidateRequerySuggested();
        }

        private async Task ApproveAsync()
        {
            // IsBusy disables Approve for the whole run, so a second click cannot start a parallel
            // approval.
            IsBusy = true;
            StatusMessage = _localization.Translate("MarkApproval_Approving", "Approving...");

            try
            {
                long schoolId = _schoolContext.CurrentSchoolId;
                long userId = _session.CurrentUser?.Id ?? 0L;

                // A pending row the teacher changed is a correction: it goes through
                // the batch update and comes back already approved, so the
                // per-group approval below picks up only the rows the teacher
                // left alone.
                List<MarkReviewRowViewModel> corrected = Rows
                    .Where(r => r.IsPending && r.IsChanged).ToList();

                // When nothing was corrected, the scope check and batch update are skipped and the
                // group approval runs directly.
                if (corrected.Count > 0)
                {
                    // One entry per corrected row, written straight as Approved with the
                    // reviewer's id as both changer and approver, stamped with the current UTC
                    // time.
                    List<MarkUpdateEntry> updates = corrected.Select(r => new MarkUpdateEntry
                    {
                        EnrollmentId = r.EnrollmentId,
                        StudentMark = r.Mark,
                        MarkStatus = "Approved",
                        // Keep the original entry; the correction is a fix, not
                        // the start of a new draft.
                        EnteredBy = r.EnteredBy,
                        EnteredAt = r.EnteredAt,
                        ChangedBy = userId,
                        ApprovedBy = userId,
                        ApprovedAt = DateTime.UtcNow,
                    }).ToList();

                    // Runs before any write, so a failure here reaches the catch below with
                    // nothing saved.
                    await _scopes.EnsureCanActOnEnrollmentsAsync(_scope, schoolId,
                        updates.Select(u => u.EnrollmentId).ToList());

                    // Record who is correcting, and whether that is the teacher or the office.
                    MarkSaveOutcome corrections = await _enrollments.BatchUpdateMarksAsync(
                        schoolId, updates, "desktop", MarkWriter.From(_scope, userId));

                    // A correction made after mark entry closed is not saved,
                    // and then nothing is approved.
                    if (corrections.AnyRefused)
                    {
                        // Lists the closing time of each refusal as day/month/year hour:minute,
                        // separated by commas.
                        string closing = string.Join(", ", corrections.Refused.Select(
                            r => r.ClosedAt.ToString("dd/MM/yyyy HH:mm")));
                        StatusMessage = string.Format(_localization.Translate(
                            "MarkApproval_EditsRefused",
                            "{0} correction(s) were not saved: mark entry closed on {1}. Nothing was approved."),
                            corrections.RefusedMarks, closing);
                        // Clearing IsBusy re-enables Approve and keeps the view open, so the
                        // reviewer can read the message.
                        IsBusy = false;
                        return;
                    }
                }

                // The group approval returns its own count and the corrected rows are added to it,
                // so 8 approved here plus 3 corrections reports 11.
                var approved = await _enrollments.ApproveMarkGroupAsync(schoolId,
                    _schoolContext.CurrentAcademicYearId,
                    _group.ClassId, _group.SubjectId, _group.ExamId, userId);

                Approved?.Invoke(this, approved + corrected.Count);
                // On success IsBusy is left set; the view is asked to close rather than becoming
                // editable again.
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Any exception from the scope check, either write or the group approval ends
                // here; busy is cleared so the reviewer can try again.
                StatusMessage = _localization.Translate("MarkApproval_ApproveFailed", "Approval failed.");
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// One Mark in the review grid. The mark is edited in place; correcting it
    /// turns the row into a change that the approval writes back, so the
    /// teacher's value is the one that is approved rather than being discarded
    /// and retyped.
    /// </summary>
    public sealed class MarkReviewRowViewModel : ViewModelBase
    {
        /// <summary>
        /// The Mark as loaded, kept so IsChanged can tell whether the reviewer altered it.
        /// </summary>
        private readonly double? _original;
        private double? _mark;

        public MarkReviewRowViewModel(MarkReviewRowDto dto)
        {
            EnrollmentId = dto.EnrollmentId;
            StudentCode = dto.StudentCode;
            StudentName = dto.StudentName;
            TotalMark = dto.TotalMark;
            EnteredBy = dto.EnteredBy;
            EnteredAt = dto.EnteredAt;
            // Any status other than exactly "Pending" makes the row read-only.
            IsPending = dto.MarkStatus == "Pending";

            _original = dto.StudentMark;
            _mark = dto.StudentMark;
        }

        public long EnrollmentId { get; }
        public string StudentCode { get; }
        public string StudentName { get; }
        public double TotalMark { get; }
        public long? EnteredBy { get; }
        public DateTime? EnteredAt { get; }

        /// <summary>Only rows still waiting can have their Mark changed; an approved one is settled.</summary>
        public bool IsPending { get; }

        public bool IsEditable => IsPending;

        public double? Mark
        {
            get => _mark;
            set
            {
                // Edits to a settled row are ignored silently rather than rejected with an error.
                if (!IsPending) return;
                // Negative values and values above TotalMark are dropped and the old Mark is kept;
                // null passes both checks, so a mark can be cleared. With TotalMark 50, 50 is
                // accepted and 50.5 is ignored.
                if (value is < 0) return;
                if (value is not null && value > TotalMark) return;

                // IsChanged and Display depend on the Mark, so they are announced only on a real
                // change; the parent's handler then refreshes its counts.
                if (SetFieldChanged(ref _mark, value))
                {
                    OnPropertyChanged(nameof(IsChanged));
                    OnPropertyChanged(nameof(Display));
                }
            }
        }

        /// <summary>True once the approval would write a different Mark to this one.</summary>
        public bool IsChanged => IsPending && _mark != _original;

        /// <summary>
        /// Shows up to two decimals, and a dash for a missing Mark: 37.5 out of 50 reads "37.5 /
        /// 50", and no mark reads "— / 50".
        /// </summary>
        public string Display => $"{_mark?.ToString("0.##") ?? "—"} / {TotalMark:0.##}";
    }
}
