/*
 * One competence row of the subject competences form: the stored competence, the name of its
 * session, and whether the form is editing it. Refresh re-announces the values read from the
 * model after the form has written into it.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class EditableCompetence : ViewModelBase
{
    private string _sessionName = string.Empty;
    private bool _isBeingEdited;

    public EditableCompetence(SubjectCompetence model) => Model = model;

    public SubjectCompetence Model { get; }
    public long Id => Model.Id;
    public string Competence => Model.Competence;
    public long? SessionId => Model.SessionId;

    public string SessionName { get => _sessionName; set => SetField(ref _sessionName, value); }
    public bool IsBeingEdited { get => _isBeingEdited; set => SetField(ref _isBeingEdited, value); }

    public void Refresh()
    {
        OnPropertyChanged(nameof(Competence));
        OnPropertyChanged(nameof(SessionId));
    }
}
