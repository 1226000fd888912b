/*
 * Holds the editable rows of the standard-exams wizard: a session row owning its exam rows, and a
 * selectable class row. Every setter validates at once and raises Changed only on an actual
 * change. Exam changes bubble up through their session, so the window hears about every edit from
 * one event. ToPlan turns the edited values back into plan objects, carrying the existing ids and
 * the session weight through unchanged.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ZalsaRen.Library.Models;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.StandardExams;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One editable wizard session. Every change raises <see cref="Changed"/> so the window can
/// revalidate and keep Apply disabled until the structure is consistent.
/// </summary>
public sealed class WizardSessionRow : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private string _sessionName;
    private string _sessionCode;
    private DateTime _sessionStart;
    private DateTime _sessionEnd;
    private string _errorMessage = string.Empty;

    public WizardSessionRow(StandardExamPlanSession plan, ILocalizationService localization)
    {
        _localization = localization;
        _sessionName = plan.SessionName;
        _sessionCode = plan.SessionCode;
        _sessionStart = plan.SessionStart;
        _sessionEnd = plan.SessionEnd;
        // The session weight is not editable here; it is copied straight into ToPlan.
        SessionRatio = plan.SessionRatio;
        ExistingSessionId = plan.ExistingSessionId;

        foreach (var exam in plan.Exams)
        {
            var row = new WizardExamRow(exam, localization);
            // An exam edit revalidates this session and re-raises Changed, so the window needs to
            // subscribe only to sessions.
            row.Changed += (_, _) =>
            {
                Validate();
                Changed?.Invoke(this, EventArgs.Empty);
            };
            Exams.Add(row);
        }

        // Validating at construction lets a plan that arrives invalid block Next and Apply right
        // away.
        Validate();
    }

    public event EventHandler? Changed;

    public ObservableCollection<WizardExamRow> Exams { get; } = [];

    public long? ExistingSessionId { get; }
    public bool IsExistingSession => ExistingSessionId.HasValue;

    public double SessionRatio { get; }

    public string SessionName
    {
        get => _sessionName;
        set
        {
            if (SetFieldChanged(ref _sessionName, value))
            {
                Validate();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string SessionCode
    {
        get => _sessionCode;
        set
        {
            if (SetFieldChanged(ref _sessionCode, value))
            {
                Validate();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public DateTime SessionStart
    {
        get => _sessionStart;
        set
        {
            if (SetFieldChanged(ref _sessionStart, value))
            {
                Validate();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public DateTime SessionEnd
    {
        get => _sessionEnd;
        set
        {
            if (SetFieldChanged(ref _sessionEnd, value))
            {
                Validate();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (!SetFieldChanged(ref _errorMessage, value)) return;
            OnPropertyChanged(nameof(HasErrors));
        }
    }

    /// <summary>
    /// A session counts as invalid when its own message is set or when any of its exams is invalid.
    /// </summary>
    public bool HasErrors => !string.IsNullOrEmpty(_errorMessage)
        || Exams.Any(e => e.HasErrors);

    private void Validate()
    {
        string? error = null;
        // Checks run in order and only the first failure is kept: the name first, then the dates.
        // Equal start and end dates pass.
        if (string.IsNullOrWhiteSpace(_sessionName))
            error = _localization.Translate("StandardExams_Error_SessionName", "Session name is required.");
        else if (_sessionEnd < _sessionStart)
            error = _localization.Translate("StandardExams_Error_Dates", "End date cannot be before the start date.");

        // A null error clears the message, since HasErrors tests for null or empty.
        ErrorMessage = error!;
        // Raised on every run because an exam's validity can change HasErrors while this row's own
        // message stays the same, and then the setter above raises nothing.
        OnPropertyChanged(nameof(HasErrors));
    }

    public StandardExamPlanSession ToPlan() => new()
    {
        SessionCode = _sessionCode,
        SessionName = _sessionName,
        SessionRatio = SessionRatio,
        SessionStart = _sessionStart,
        SessionEnd = _sessionEnd,
        ExistingSessionId = ExistingSessionId,
        Exams = Exams.Select(e => e.ToPlan()).ToList()
    };
}

/// <summary>One editable wizard exam; carries its own validation message.</summary>
public sealed class WizardExamRow : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private string _examName;
    private string _examCode;
    private int _examTotal;
    private double _examRatio;
    private string _errorMessage = string.Empty;

    public WizardExamRow(StandardExamPlanExam plan, ILocalizationService localization)
    {
        _localization = localization;
        _examName = plan.ExamName;
        _examCode = plan.ExamCode;
        _examTotal = plan.ExamTotal;
        _examRatio = plan.ExamRatio;
        ExistingExamId = plan.ExistingExamId;
        Validate();
    }

    public event EventHandler? Changed;

    public long? ExistingExamId { get; }
    public bool IsExistingExam => ExistingExamId.HasValue;

    public string ExamName
    {
        get => _examName;
        set { if (SetFieldChanged(ref _examName, value)) { Validate(); Changed?.Invoke(this, EventArgs.Empty); } }
    }

    public string ExamCode
    {
        get => _examCode;
        set { if (SetFieldChanged(ref _examCode, value)) { Validate(); Changed?.Invoke(this, EventArgs.Empty); } }
    }

    public int ExamTotal
    {
        get => _examTotal;
        set { if (SetFieldChanged(ref _examTotal, value)) { Validate(); Changed?.Invoke(this, EventArgs.Empty); } }
    }

    public double ExamRatio
    {
        get => _examRatio;
        set { if (SetFieldChanged(ref _examRatio, value)) { Validate(); Changed?.Invoke(this, EventArgs.Empty); } }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (!SetFieldChanged(ref _errorMessage, value)) return;
            OnPropertyChanged(nameof(HasErrors));
        }
    }

    public bool HasErrors => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// Checks the name, code, total and weight in that order, keeping only the first failure. The
    /// weight must lie in (0, 1]: 0.5 and 1 pass, while 0 and 1.2 fail. The total must be at least
    /// 1.
    /// </summary>
    private void Validate()
    {
        string? error = null;
        if (string.IsNullOrWhiteSpace(_examName))
            error = _localization.Translate("StandardExams_Error_ExamName", "Exam name is required.");
        else if (string.IsNullOrWhiteSpace(_examCode))
            error = _localization.Translate("StandardExams_Error_ExamCode", "Exam code is required.");
        else if (_examTotal <= 0)
            error = _localization.Translate("StandardExams_Error_ExamTotal", "Total mark must be greater than zero.");
        else if (_examRatio <= 0 || _examRatio > 1)
            error = _localization.Translate("StandardExams_Error_ExamRatio", "Weight must be between 0 and 1.");
        ErrorMessage = error!;
    }

    public StandardExamPlanExam ToPlan() => new()
    {
        ExamCode = _examCode,
        ExamName = _examName,
        ExamTotal = _examTotal,
        ExamRatio = _examRatio,
        ExistingExamId = ExistingExamId
    };
}

/// <summary>A class the user may register the new exams to.</summary>
public sealed class SelectableExamClass(Class cls) : ViewModelBase
{
    private bool _isSelected;

    public event EventHandler? SelectionChanged;

    public Class Class { get; } = cls;
    public string ClassCode => Class.ClassCode;
    public string ClassName => Class.ClassName;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetFieldChanged(ref _isSelected, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
