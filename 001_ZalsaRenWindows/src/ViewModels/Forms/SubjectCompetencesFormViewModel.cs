/*
 * Edits the competences attached to one subject registration, each optionally tied to a session of
 * the current academic year. Loading fills the session choices, with a placeholder of Id 0 always
 * first, then the competences, naming each row's session from that list. One form serves add and
 * edit, decided by EditingRow: adding inserts and reloads everything, editing updates the row's
 * model in place without a reload, and deleting removes the row locally. The placeholder Id 0
 * becomes a null session on save and maps back to the placeholder on edit, and IsBusy gates saving
 * and deleting while a call is in flight.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Backs the "Subject Competences" window.
///
/// Lets the user add, edit, or delete free-text competences attached to a
/// subject registration, each optionally tagged with a term/session.
/// </summary>
public class SubjectCompetencesFormViewModel : ViewModelBase
{
    private readonly ISubjectCompetenceRepository _competenceRepo;
    private readonly ISessionRepository           _sessionRepo;
    private readonly ISchoolContext               _schoolContext;

    /// <summary>ID of the <c>subject_registrations</c> row these competences are attached to.</summary>
    public long SubjectRegistrationId { get; }
    /// <summary>Subject title shown as context.</summary>
    public string SubjectTitle { get; }
    /// <summary>Subject code shown as context.</summary>
    public string SubjectCode { get; }
    /// <summary>Class id of the subject registration.</summary>
    public long ClassId { get; }

    /// <summary>This subject's competences, loaded from the repository.</summary>
    public ObservableCollection<EditableCompetence> Competences { get; } = new();

    /// <summary>Term/session chip choices — first entry is "no session" (Id 0) then the current year's sessions.</summary>
    public ObservableCollection<Session> Sessions { get; } = new();

    private string _competenceText = string.Empty;

    /// <summary>The competence text the form is currently editing or about to add.</summary>
    public string CompetenceText
    {
        get => _competenceText;
        // Null is stored as empty, and CanSave is re-announced because it depends on this text.
        set { SetField(ref _competenceText, value ?? string.Empty); OnPropertyChanged(nameof(CanSave)); }
    }

    private Session? _selectedSession;

    /// <summary>The term/session chip currently selected for the in-progress edit/add.</summary>
    public Session? SelectedSession
    {
        get => _selectedSession;
        set => SetField(ref _selectedSession, value);
    }

    private EditableCompetence? _editingRow;

    /// <summary>The row currently being edited, or <c>null</c> when adding a new competence.</summary>
    public EditableCompetence? EditingRow
    {
        get => _editingRow;
        // IsEditMode and CanSave both derive from this value, so both are re-announced whenever it
        // changes.
        private set { SetField(ref _editingRow, value); OnPropertyChanged(nameof(IsEditMode)); OnPropertyChanged(nameof(CanSave)); }
    }

    /// <summary>True when <see cref="EditingRow"/> targets an existing competence rather than a new one.</summary>
    public bool IsEditMode => _editingRow != null;

    /// <summary>Opens the help topic for this screen.</summary>
    public ICommand OpenHelpCommand { get; }

    private bool _isBusy;

    /// <summary>True while a save/load/delete is in flight — disables inputs via <see cref="CanSave"/>.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // CanSave reads the backing field, so it is re-announced here; the delete command's check
        // also reads the field directly.
        private set { SetField(ref _isBusy, value); OnPropertyChanged(nameof(CanSave)); }
    }

    private string? _errorMessage;

    /// <summary>Last user-facing error message, or <c>null</c> when the most recent operation succeeded.</summary>
    public string? ErrorMessage { get => _errorMessage; set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }

    /// <summary>True when <see cref="ErrorMessage"/> holds a value.</summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Saves the in-progress competence (add or edit, per <see cref="IsEditMode"/>).</summary>
    public ICommand SaveCommand { get; }

    /// <summary>Loads the given row's values into the form for editing.</summary>
    public ICommand BeginEditCommand { get; }

    /// <summary>Discards the in-progress edit/add without saving.</summary>
    public ICommand CancelEditCommand { get; }

    /// <summary>Removes the given competence row.</summary>
    public ICommand DeleteCommand { get; }

    /// <summary>Requests the host to close.</summary>
    public ICommand CloseCommand { get; }

    /// <summary>Fires when the window should close.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Wires repositories and commands, then fires LoadAsync in the background.</summary>
    public SubjectCompetencesFormViewModel(
        ISubjectCompetenceRepository competenceRepo,
        ISessionRepository           sessionRepo,
        ISchoolContext               schoolContext,
        long                         subjectRegistrationId,
        string                       subjectTitle,
        string                       subjectCode,
        long                         classId)
    {
        _competenceRepo       = competenceRepo  ?? throw new ArgumentNullException(nameof(competenceRepo));
        _sessionRepo          = sessionRepo     ?? throw new ArgumentNullException(nameof(sessionRepo));
        _schoolContext        = schoolContext   ?? throw new ArgumentNullException(nameof(schoolContext));
        // The subject values are stored as given, without null checks.
        SubjectRegistrationId = subjectRegistrationId;
        SubjectTitle          = subjectTitle;
        SubjectCode           = subjectCode;
        ClassId               = classId;

        SaveCommand        = new AsyncRelayCommand(_ => SaveAsync(), _ => CanSave);
        BeginEditCommand   = new RelayCommand(p => BeginEdit(p as EditableCompetence));
        CancelEditCommand  = new RelayCommand(_ => CancelEdit());
        // Deleting is refused while any save, load or delete has the busy flag set.
        DeleteCommand      = new AsyncRelayCommand(p => DeleteAsync(p as EditableCompetence), _ => !_isBusy);
        CloseCommand       = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        OpenHelpCommand    = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)
                                 ?.OpenTo("forms.subject-competences"));

        // The load task is discarded, so the constructor returns before sessions or competences
        // arrive.
        _ = LoadAsync();
    }

    // ── Data loading ───────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        // Busy is raised before the first await, so saving and deleting stay disabled for the
        // whole load.
        IsBusy = true;
        await UiPause.LetTheWindowPaintAsync();
        ErrorMessage = null;
        try
        {
            var schoolId       = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;

            // The selected session's id is kept before the list is rebuilt, so the same choice can
            // be restored afterwards.
            var prevSessionId = _selectedSession?.Id;

            // Sessions — no data-entry session filter, show all sessions of the current year.
            Sessions.Clear();
            // This placeholder keeps the list non-empty, which lets later code fall back to
            // Sessions[0] without a count check.
            Sessions.Add(new Session { Id = 0, SessionName = "— No session (general) —" });
            var sessions = await _sessionRepo.GetSessionsByYearAsync(schoolId, academicYearId);
            foreach (var s in sessions) Sessions.Add(s);

            // If session 12 was selected and is still among the year's sessions, it is selected
            // again; if it is gone, or nothing was selected, the placeholder is chosen. The name
            // map built next leaves out the placeholder.
            SelectedSession = Sessions.FirstOrDefault(s => s.Id == (prevSessionId ?? 0)) ?? Sessions[0];

            // Session lookup map for display names
            var sessionMap = Sessions.Where(s => s.Id != 0).ToDictionary(s => s.Id, s => s.SessionName);

            // Competences
            var competences = await _competenceRepo.GetByRegistrationIdAsync(schoolId, SubjectRegistrationId);
            Competences.Clear();
            foreach (var c in competences)
            {
                var row = new EditableCompetence(c);
                // A competence with no session, or one whose session is not among this year's
                // sessions, gets no name assigned here.
                if (c.SessionId is { } sid && sessionMap.TryGetValue(sid, out var sName))
                    row.SessionName = sName;
                Competences.Add(row);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load data: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Add / Edit / Delete ────────────────────────────────────────────────

    private Task SaveAsync()
    {
        return IsEditMode ? UpdateAsync() : AddAsync();
    }

    private async Task AddAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // The placeholder and an empty selection both save as a null session, while choosing
            // session 5 saves 5. The text is trimmed before insert.
            var model = new SubjectCompetence
            {
                SchoolId            = schoolId,
                SubjectRegistrationId = SubjectRegistrationId,
                SessionId           = _selectedSession?.Id == 0 ? null : _selectedSession?.Id,
                Competence          = CompetenceText.Trim()
            };
            await _competenceRepo.InsertAsync(schoolId, model);
            // The form is cleared before reloading, so the selection is already the placeholder
            // and the reload restores that rather than the session just used.
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not add competence: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task UpdateAsync()
    {
        // The row is captured first because CancelEdit later nulls the field.
        var editing = _editingRow;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            editing!.Model.Competence = CompetenceText.Trim();
            editing.Model.SessionId   = _selectedSession?.Id == 0 ? null : _selectedSession?.Id;

            // Only the changed row is sent; the list is not reloaded, so its session name is set
            // from the current selection, empty for the placeholder or no selection.
            await _competenceRepo.UpdateAsync(schoolId, editing.Model);

            // Update display name in-place without a full reload
            editing.SessionName = _selectedSession != null && _selectedSession.Id != 0 ? _selectedSession.SessionName : string.Empty;
            editing.Refresh();
            // Reached only after a successful update; on failure the form stays in edit mode with
            // the user's text.
            CancelEdit();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not save competence: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BeginEdit(EditableCompetence? row)
    {
        if (row is null) return;
        // Only one row carries the being-edited flag: the previous row's flag is cleared before
        // the new row is marked.
        if (_editingRow != null) _editingRow.IsBeingEdited = false;
        EditingRow                = row;
        row.IsBeingEdited         = true;
        CompetenceText            = row.Competence;
        // A null session id maps to the placeholder, and an id missing from the list also falls
        // back to it.
        SelectedSession           = Sessions.FirstOrDefault(s => s.Id == (row.SessionId ?? 0)) ?? Sessions[0];
    }

    private void CancelEdit() => ClearForm();

    private void ClearForm()
    {
        if (_editingRow != null) _editingRow.IsBeingEdited = false;
        EditingRow      = null;
        CompetenceText  = string.Empty;
        // The count check matters only before the first load has added the placeholder.
        if (Sessions.Count > 0) SelectedSession = Sessions[0];
    }

    private async Task DeleteAsync(EditableCompetence? row)
    {
        if (row is null) return;
        // Deleting the row being edited resets the form first, so the form never keeps editing a
        // removed competence.
        if (ReferenceEquals(_editingRow, row)) CancelEdit();

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _competenceRepo.DeleteAsync(_schoolContext.CurrentSchoolId, row.Id);
            // Removed locally on success rather than reloading the whole list.
            Competences.Remove(row);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not delete competence: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// False while busy or when the text is empty or only whitespace.
    /// </summary>
    public bool CanSave => !_isBusy && !string.IsNullOrWhiteSpace(CompetenceText);
}
