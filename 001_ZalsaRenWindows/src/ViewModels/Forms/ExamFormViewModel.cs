/*
 * Loads the current academic year's sessions and each session's examinations from the repositories
 * into observable wrappers, then lets the dialog add, edit inline and delete items at both levels.
 * The constructor starts LoadAsync without awaiting it, and LoadAsync ends by selecting the first
 * session. Exam actions always work on the selected session, whose Exams collection is exposed
 * through SelectedSessionExams. Edits go through the wrapper objects: the first toggle copies the
 * stored values into the Edited fields, and the second validates them, writes them into the model,
 * persists it and leaves edit mode. Failures are caught and shown through ErrorMessage rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// ViewModel for the combined Session + Exam management dialog with inline
/// editing of sessions and of the exams of the selected session.
/// </summary>
public class ExamFormViewModel : ViewModelBase
{
    /// <summary>
    /// All three are null-checked in the constructor, and every repository call passes the
    /// context's current school id.
    /// </summary>
    private readonly ISessionRepository _sessionRepo;
    private readonly IExaminationRepository _examRepo;
    private readonly ISchoolContext _schoolContext;

    // ── Lists ──────────────────────────────────────────
    public ObservableCollection<EditableSession> Sessions { get; } = new();
    /// <summary>
    /// Backing field for SelectedSession. The exam commands and CanAddExam read it directly to
    /// decide which session new exams belong to.
    /// </summary>
    private EditableSession? _selectedSession;

    // ── Create-form backing fields ─────────────────────
    private string _newSessionName = string.Empty;
    /// <summary>
    /// Create-form defaults are a ratio of 1.0, a start of today and an end three months later.
    /// After a successful add only the name and ratio are reset, so the dates carry over to the
    /// next session.
    /// </summary>
    private decimal _newSessionRatio = 1.0m;
    private DateTime _newSessionStart = DateTime.Today;
    private DateTime _newSessionEnd = DateTime.Today.AddMonths(3);

    public string NewSessionName
    {
        get => _newSessionName;
        // Null is stored as empty, so CanAddSession's whitespace check never sees null. Raising
        // CanAddSession re-evaluates the Add button on every keystroke.
        set { SetField(ref _newSessionName, value ?? string.Empty); RaiseCanAddSession(); }
    }
    /// <summary>
    /// The ratio and date setters do not raise CanAddSession, because it depends only on the name
    /// and the busy flag.
    /// </summary>
    public decimal NewSessionRatio { get => _newSessionRatio; set => SetField(ref _newSessionRatio, value); }
    public DateTime NewSessionStart { get => _newSessionStart; set => SetField(ref _newSessionStart, value); }
    public DateTime NewSessionEnd { get => _newSessionEnd; set => SetField(ref _newSessionEnd, value); }

    // ── Exam create form ───────────────────────────────
    private string _newExamName = string.Empty;
    private string _newExamCode = string.Empty;
    private decimal _newExamRatio = 1.0m;
    /// <summary>
    /// Exam defaults are a ratio of 1.0 and a maximum mark of 100. Both are restored after each
    /// successful add.
    /// </summary>
    private int _newExamTotal = 100;

    public string NewExamName
    {
        get => _newExamName;
        // Name and code both feed CanAddExam, so each of their setters re-raises it.
        set { SetField(ref _newExamName, value ?? string.Empty); RaiseCanAddExam(); }
    }
    public string NewExamCode
    {
        get => _newExamCode;
        set { SetField(ref _newExamCode, value ?? string.Empty); RaiseCanAddExam(); }
    }
    public decimal NewExamRatio { get => _newExamRatio; set => SetField(ref _newExamRatio, value); }
    public int NewExamTotal { get => _newExamTotal; set => SetField(ref _newExamTotal, value); }

    // ── State ──────────────────────────────────────────
    private bool _isBusy;
    /// <summary>
    /// _isBusy is set only around the two add operations, and it gates both CanAdd properties.
    /// </summary>
    private string? _errorMessage;

    // ── Computed ───────────────────────────────────────
    public bool CanAddSession => !string.IsNullOrWhiteSpace(NewSessionName) && !_isBusy;
    /// <summary>
    /// Needs a selected session plus a non-blank name and code. For example, name "Midterm" with
    /// code "  " stays false.
    /// </summary>
    public bool CanAddExam => !_isBusy && _selectedSession != null
                              && !string.IsNullOrWhiteSpace(NewExamName)
                              && !string.IsNullOrWhiteSpace(NewExamCode);

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from ErrorMessage, so it is raised here by hand. A null or empty
        // message hides the error.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // Selecting a session switches the exam area to that session.
    public EditableSession? SelectedSession
    {
        get => _selectedSession;
        set
        {
            // The old wrapper's IsSelected is cleared before the assignment and the new one's is
            // set after it, so the flag follows the selection.
            if (_selectedSession != null) _selectedSession.IsSelected = false;
            SetField(ref _selectedSession, value);
            if (_selectedSession != null) _selectedSession.IsSelected = true;
            // SelectedSessionExams is a computed property, so bindings learn of the switch only
            // through this explicit notification.
            OnPropertyChanged(nameof(SelectedSessionExams));
        }
    }
    /// <summary>
    /// With no selection, each read returns a new empty collection, and nothing added to it is
    /// kept.
    /// </summary>
    public ObservableCollection<EditableExam> SelectedSessionExams
        => _selectedSession?.Exams ?? new ObservableCollection<EditableExam>();

    // ── Commands ───────────────────────────────────────
    public ICommand OpenHelpCommand { get; }
    public ICommand AddSessionCommand { get; }
    public ICommand SelectSessionCommand { get; }
    public ICommand ToggleSessionCommand { get; }
    public ICommand DeleteSessionCommand { get; }
    public ICommand AddExamCommand { get; }
    public ICommand ToggleExamCommand { get; }
    public ICommand DeleteExamCommand { get; }
    public ICommand CloseCommand { get; }

    /// <summary>
    /// The bool argument carries the dialog result, and CloseCommand always passes true.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    // ── Constructor ────────────────────────────────────
    public ExamFormViewModel(
        ISessionRepository sessionRepo,
        IExaminationRepository examRepo,
        ISchoolContext schoolContext)
    {
        _sessionRepo = sessionRepo ?? throw new ArgumentNullException(nameof(sessionRepo));
        _examRepo = examRepo ?? throw new ArgumentNullException(nameof(examRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        // Only the two add commands have can-execute predicates. RaiseCanAddSession and
        // RaiseCanAddExam ask WPF to re-query them.
        AddSessionCommand = new AsyncRelayCommand(_ => AddSessionAsync(), _ => CanAddSession);
        // Parameters that are not an EditableSession are ignored.
        SelectSessionCommand = new RelayCommand(p => { if (p is EditableSession s) SelectedSession = s; });
        // The "as" cast yields null for a missing or wrong-typed parameter, and each handler
        // returns early on null.
        ToggleSessionCommand = new AsyncRelayCommand(p => ToggleSessionAsync(p as EditableSession));
        DeleteSessionCommand = new AsyncRelayCommand(p => DeleteSessionAsync(p as EditableSession));
        AddExamCommand = new AsyncRelayCommand(_ => AddExamAsync(), _ => CanAddExam);
        ToggleExamCommand = new AsyncRelayCommand(p => ToggleExamAsync(p as EditableExam));
        DeleteExamCommand = new AsyncRelayCommand(p => DeleteExamAsync(p as EditableExam));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        // The help service is resolved from App.Services at click time. If it is not registered,
        // GetService returns null and the null-conditional call does nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.exam"));

        // The result is discarded, so the constructor returns before any data arrives. Load
        // failures inside the try surface through ErrorMessage.
        _ = LoadAsync();
    }

    // ── Load ───────────────────────────────────────────
    public async Task LoadAsync()
    {
        // Awaited before any repository call, so querying starts only after it completes.
        await UiPause.LetTheWindowPaintAsync();
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;

            // Sessions are fetched for the current school and year, then exams are fetched one
            // session after another. With n sessions this makes n+1 awaited calls.
            var sessions = await _sessionRepo.GetSessionsByYearAsync(schoolId, yearId);
            // The list is cleared only after the session query succeeds, so a failed query leaves
            // any earlier list in place. A repeat load replaces entries rather than duplicating
            // them.
            Sessions.Clear();
            foreach (var session in sessions)
            {
                var exams = await _examRepo.GetExaminationsBySessionAsync(schoolId, session.Id);
                var es = new EditableSession(session);
                foreach (var e in exams) es.Exams.Add(new EditableExam(e));
                Sessions.Add(es);
            }

            // FirstOrDefault gives null when the year has no sessions, which leaves the exam area
            // empty and CanAddExam false.
            SelectedSession = Sessions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // If an exam query fails partway through, the sessions already added stay in the list.
            ErrorMessage = $"Could not load data: {ex.Message}";
        }
    }

    // ── Session commands ───────────────────────────────
    private async Task AddSessionAsync()
    {
        using var _ = Busy.Begin();
        // The busy flag is set before the await, so both add buttons disable while the insert
        // runs. The finally block always clears it.
        ErrorMessage = null; _isBusy = true; RaiseCanAddSession(); RaiseCanAddExam();
        try
        {
            // The name is trimmed, the decimal ratio becomes the model's double, the year comes
            // from the context, and new sessions always start active.
            var session = new Session
            {
                AcademicYearId = _schoolContext.CurrentAcademicYearId,
                SessionName = NewSessionName.Trim(),
                SessionRatio = (double)NewSessionRatio,
                SessionStart = NewSessionStart,
                SessionEnd = NewSessionEnd,
                IsActive = true
            };
            // The session is shown and selected only after the insert returns. If the insert
            // throws, the list and the form inputs are unchanged.
            await _sessionRepo.InsertSessionAsync(_schoolContext.CurrentSchoolId, session);

            var es = new EditableSession(session);
            Sessions.Add(es);
            SelectedSession = es;

            // These go through the property setters, so CanAddSession is re-raised. The start and
            // end dates are not reset.
            NewSessionName = string.Empty;
            NewSessionRatio = 1.00m;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add session: {ex.Message}";
        }
        finally { _isBusy = false; RaiseCanAddSession(); RaiseCanAddExam(); }
    }

    /// <summary>
    /// The same command both enters and saves an edit. A call on a row not in edit mode only loads
    /// the stored values into the buffer. A blank name on save leaves the row in edit mode with an
    /// error.
    /// </summary>
    private async Task ToggleSessionAsync(EditableSession? item)
    {
        using var _ = Busy.Begin();
        if (item == null) return;

        if (!item.IsEditing) { item.BeginEdit(); return; }

        if (string.IsNullOrWhiteSpace(item.EditedName))
        {
            ErrorMessage = "Session name is required.";
            return;
        }

        ErrorMessage = null;
        try
        {
            // Edited values are copied into the wrapped model, which the repository then persists.
            // CommitEdit runs only after the update returns, so on failure the row stays in edit
            // mode.
            item.Session.SessionName = item.EditedName.Trim();
            item.Session.SessionRatio = (double)item.EditedRatio;
            item.Session.SessionStart = item.EditedStart;
            item.Session.SessionEnd = item.EditedEnd;
            await _sessionRepo.UpdateSessionAsync(_schoolContext.CurrentSchoolId, item.Session);
            item.CommitEdit();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to save session: {ex.Message}";
        }
    }

    /// <summary>
    /// A modal confirmation runs before any repository call, and any answer other than Yes cancels
    /// the delete.
    /// </summary>
    private async Task DeleteSessionAsync(EditableSession? item)
    {
        if (item == null) return;

        var result = MessageBox.Show(
            $"Delete session \"{item.Session.SessionName}\" and all its exams?",
            "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // The row leaves the list only after the repository delete succeeds.
            await _sessionRepo.DeleteSessionAsync(_schoolContext.CurrentSchoolId, item.Session.Id);
            Sessions.Remove(item);
            // If the deleted session was selected, selection moves to the first remaining session,
            // or to null when none are left.
            if (SelectedSession == item) SelectedSession = Sessions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete session: {ex.Message}";
        }
    }

    // ── Exam commands ──────────────────────────────────
    private async Task AddExamAsync()
    {
        using var _ = Busy.Begin();
        // Only the code is rechecked here; the name is guarded only by CanAddExam.
        if (_selectedSession == null) return;
        if (string.IsNullOrWhiteSpace(NewExamCode)) { ErrorMessage = "Exam code is required."; return; }

        ErrorMessage = null; _isBusy = true; RaiseCanAddExam();
        try
        {
            // The code is trimmed and upper-cased with the current culture, so " mt1 " is stored
            // as "MT1".
            var exam = new Examination
            {
                SessionId = _selectedSession.Session.Id,
                ExamCode = NewExamCode.Trim().ToUpper(),
                ExamName = NewExamName.Trim(),
                ExamRatio = (double)NewExamRatio,
                ExamTotal = NewExamTotal,
                IsActive = true
            };
            await _examRepo.InsertExaminationAsync(_schoolContext.CurrentSchoolId, exam);

            _selectedSession.Exams.Add(new EditableExam(exam));
            // The ObservableCollection already reports the added item; this notification makes
            // bindings re-read SelectedSessionExams.
            OnPropertyChanged(nameof(SelectedSessionExams));

            // Clearing the code and name through their setters makes CanAddExam false until both
            // are typed again.
            NewExamCode = string.Empty;
            NewExamName = string.Empty;
            NewExamRatio = 1.00m;
            NewExamTotal = 100;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add exam: {ex.Message}";
        }
        finally { _isBusy = false; RaiseCanAddExam(); }
    }

    /// <summary>
    /// Uses the same two-step toggle as sessions. The name is checked before the code, so if both
    /// are blank only the name message shows. Unlike sessions, an exam's active flag can be changed
    /// here.
    /// </summary>
    private async Task ToggleExamAsync(EditableExam? item)
    {
        using var _ = Busy.Begin();
        if (item == null) return;

        if (!item.IsEditing) { item.BeginEdit(); return; }

        if (string.IsNullOrWhiteSpace(item.EditedName))
        {
            ErrorMessage = "Exam name is required.";
            return;
        }
        if (string.IsNullOrWhiteSpace(item.EditedCode))
        {
            ErrorMessage = "Exam code is required.";
            return;
        }

        ErrorMessage = null;
        try
        {
            // Uses the same trim-and-upper-case rule as AddExamAsync, so edited and new codes
            // follow one format.
            item.Exam.ExamCode = item.EditedCode.Trim().ToUpper();
            item.Exam.ExamName = item.EditedName.Trim();
            item.Exam.ExamRatio = (double)item.EditedRatio;
            item.Exam.ExamTotal = item.EditedTotal;
            item.Exam.IsActive = item.EditedActive;
            await _examRepo.UpdateExaminationAsync(_schoolContext.CurrentSchoolId, item.Exam);
            item.CommitEdit();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to save exam: {ex.Message}";
        }
    }

    private async Task DeleteExamAsync(EditableExam? item)
    {
        // Returns when nothing is selected, because the removal below targets the selected
        // session's Exams collection.
        if (item == null || _selectedSession == null) return;

        var result = MessageBox.Show(
            $"Delete exam \"{item.Exam.ExamName}\"?",
            "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            await _examRepo.DeleteExaminationAsync(_schoolContext.CurrentSchoolId, item.Exam.Id);
            _selectedSession.Exams.Remove(item);
            OnPropertyChanged(nameof(SelectedSessionExams));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete exam: {ex.Message}";
        }
    }

    /// <summary>
    /// Each helper notifies its own property and asks CommandManager to re-query CanExecute for all
    /// commands.
    /// </summary>
    private void RaiseCanAddSession() { OnPropertyChanged(nameof(CanAddSession)); CommandManager.InvalidateRequerySuggested(); }
    private void RaiseCanAddExam() { OnPropertyChanged(nameof(CanAddExam)); CommandManager.InvalidateRequerySuggested(); }

    // ── Inline-editable wrappers ───────────────────────
    public class EditableSession : INotifyPropertyChanged
    {
        public Session Session { get; }
        public ObservableCollection<EditableExam> Exams { get; } = new();

        private bool _isEditing;
        private bool _isSelected;
        private string _editedName = string.Empty;
        private decimal _editedRatio;
        private DateTime _editedStart;
        private DateTime _editedEnd;

        public EditableSession(Session session)
        {
            // The buffer is filled from the model, converting the ratio from double to decimal, so
            // bound fields show current values even before BeginEdit.
            Session = session;
            EditedName = session.SessionName;
            EditedRatio = (decimal)session.SessionRatio;
            EditedStart = session.SessionStart;
            EditedEnd = session.SessionEnd;
        }

        public bool IsEditing { get => _isEditing; private set { _isEditing = value; Notify(nameof(IsEditing)); } }
        /// <summary>
        /// The internal setter is changed only by the SelectedSession setter in the shown code.
        /// </summary>
        public bool IsSelected { get => _isSelected; internal set { _isSelected = value; Notify(nameof(IsSelected)); } }

        public string EditedName { get => _editedName; set { _editedName = value ?? string.Empty; Notify(nameof(EditedName)); } }
        public decimal EditedRatio { get => _editedRatio; set { _editedRatio = value; Notify(nameof(EditedRatio)); } }
        public DateTime EditedStart { get => _editedStart; set { _editedStart = value; Notify(nameof(EditedStart)); } }
        public DateTime EditedEnd { get => _editedEnd; set { _editedEnd = value; Notify(nameof(EditedEnd)); } }

        /// <summary>
        /// The buffer is re-copied from the model, so values left over from an earlier edit are
        /// discarded.
        /// </summary>
        public void BeginEdit()
        {
            EditedName = Session.SessionName;
            EditedRatio = (decimal)Session.SessionRatio;
            EditedStart = Session.SessionStart;
            EditedEnd = Session.SessionEnd;
            IsEditing = true;
        }

        /// <summary>
        /// Only leaves edit mode; the view model has already written the values into the model.
        /// </summary>
        public void CommitEdit() => IsEditing = false;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Uses the same buffered pattern as EditableSession for an Examination, adding the code,
    /// maximum mark and active flag.
    /// </summary>
    public class EditableExam : INotifyPropertyChanged
    {
        public Examination Exam { get; }

        private bool _isEditing;
        private string _editedCode = string.Empty;
        private string _editedName = string.Empty;
        private decimal _editedRatio;
        private int _editedTotal;
        private bool _editedActive;

        public EditableExam(Examination exam)
        {
            // As with sessions, the buffer starts as a copy of the model, with the ratio converted
            // from double to decimal.
            Exam = exam;
            EditedCode = exam.ExamCode;
            EditedName = exam.ExamName;
            EditedRatio = (decimal)exam.ExamRatio;
            EditedTotal = exam.ExamTotal;
            EditedActive = exam.IsActive;
        }

        public bool IsEditing { get => _isEditing; private set { _isEditing = value; Notify(nameof(IsEditing)); } }

        public string EditedCode { get => _editedCode; set { _editedCode = value ?? string.Empty; Notify(nameof(EditedCode)); } }
        public string EditedName { get => _editedName; set { _editedName = value ?? string.Empty; Notify(nameof(EditedName)); } }
        public decimal EditedRatio { get => _editedRatio; set { _editedRatio = value; Notify(nameof(EditedRatio)); } }
        public int EditedTotal { get => _editedTotal; set { _editedTotal = value; Notify(nameof(EditedTotal)); } }
        public bool EditedActive { get => _editedActive; set { _editedActive = value; Notify(nameof(EditedActive)); } }

        /// <summary>
        /// Refreshes every buffered field from the stored exam before entering edit mode,
        /// discarding values left over from an earlier edit.
        /// </summary>
        public void BeginEdit()
        {
            EditedCode = Exam.ExamCode;
            EditedName = Exam.ExamName;
            EditedRatio = (decimal)Exam.ExamRatio;
            EditedTotal = Exam.ExamTotal;
            EditedActive = Exam.IsActive;
            IsEditing = true;
        }

        public void CommitEdit() => IsEditing = false;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
