/*
 * Drives a three-step wizard where the user ticks classes, then subjects drawn from those classes,
 * then exam papers, and either exports a blank workbook or imports a filled one. LoadAsync must
 * run first: it fetches the allowed (class, subject) pairs and the papers, fills Classes and
 * Exams, and wires each pick's SelectionChanged so that ticking a class rebuilds Subjects and
 * every tick refreshes the commands. SelectedSheets crosses the ticked classes and subjects
 * against those pairs to name the sheets to build. Upload reads the file, hands the parsed result
 * to the service to apply, and turns any refusal into a single message through Explain. IsBusy is
 * set during every operation and disables the commands while one runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.MarkSheets;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// The marksheet dialog: choose classes, choose subjects, choose the
/// papers to pre-fill, then either save the file or open one that was
/// filled in.
/// </summary>
public sealed class MarkSheetViewModel : ViewModelBase
{
    private readonly IMarkSheetService _sheets;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Passed unchanged to the service when listing sheets, building the workbook and applying
    /// marks; this class never inspects it.
    /// </summary>
    private readonly TeachingScope _scope;
    /// <summary>
    /// Passed to the listing and building calls; ApplyAsync does not receive it. The session name
    /// below is used only as the label printed in the workbook.
    /// </summary>
    private readonly long _sessionId;
    private readonly string _sessionName;

    /// <summary>Which of the three steps the dialog is showing.</summary>
    private const int StepClasses = 1;
    private const int StepSubjects = 2;
    private const int StepExams = 3;

    private bool _isBusy;
    private bool _isLoadingList;
    /// <summary>
    /// Starts on the class step, and only GoNext and GoBack change it, one step at a time, keeping
    /// it within 1 to 3.
    /// </summary>
    private int _step = StepClasses;
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;

    public ObservableCollection<MarkSheetPick> Classes { get; } = new();
    public ObservableCollection<MarkSheetPick> Subjects { get; } = new();
    public ObservableCollection<MarkSheetPick> Exams { get; } = new();

    /// <summary>
    /// Every (class, subject) pair the caller can pick. Empty until
    /// LoadAsync has run.
    /// </summary>
    private IReadOnlyList<MarkSheetChoice> _choices = Array.Empty<MarkSheetChoice>();

    public MarkSheetViewModel(
        IMarkSheetService sheets,
        ISchoolContext schoolContext,
        IUserSessionService session,
        ILocalizationService localization,
        TeachingScope scope,
        long sessionId,
        string sessionName)
    {
        _sheets = sheets ?? throw new ArgumentNullException(nameof(sheets));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _sessionId = sessionId;
        _sessionName = sessionName ?? string.Empty;

        // Close needs no guard, so it takes a null predicate; the other commands take their
        // enablement from the properties and checks below.
        NextCommand = new RelayCommand(_ => GoNext(), _ => CanGoNext);
        BackCommand = new RelayCommand(_ => GoBack(), _ => Step > StepClasses);
        DownloadExcelCommand = new AsyncRelayCommand(_ => DownloadExcelAsync(), _ => CanDownload);
        UploadCommand = new AsyncRelayCommand(_ => UploadAsync(), _ => !IsBusy);
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty), null);
    }

    // ── Navigation ───────────────────────────────────────────────────

    public int Step
    {
        get => _step;
        private set
        {
            // Stops when the setter reports no change, so the dependent flags and title are
            // announced only on a real step change; all of them are computed from Step and would
            // otherwise stay stale in the view.
            if (!SetFieldChanged(ref _step, value)) return;
            OnPropertyChanged(nameof(IsClassStep));
            OnPropertyChanged(nameof(IsSubjectStep));
            OnPropertyChanged(nameof(IsExamStep));
            OnPropertyChanged(nameof(StepTitle));
            RaiseCanExecuteChanged();
        }
    }

    public bool IsClassStep => Step == StepClasses;
    public bool IsSubjectStep => Step == StepSubjects;
    public bool IsExamStep => Step == StepExams;

    /// <summary>
    /// Any value other than 1 or 2 maps to the papers title; GoNext and GoBack keep Step within 1
    /// to 3.
    /// </summary>
    public string StepTitle => Step switch
    {
        StepClasses => _localization.Translate("MarkSheet_Step_Classes", "1. Choose classes"),
        StepSubjects => _localization.Translate("MarkSheet_Step_Subjects", "2. Choose subjects"),
        _ => _localization.Translate("MarkSheet_Step_Exams", "3. Choose papers"),
    };

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // A change of IsBusy refreshes the commands, since Next, Download and Upload all check
            // it.
            if (SetFieldChanged(ref _isBusy, value)) RaiseCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetFieldChanged(ref _statusMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetFieldChanged(ref _errorMessage, value);
    }

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand DownloadExcelCommand { get; }
    public ICommand UploadCommand { get; }
    public ICommand CloseCommand { get; }

    public event EventHandler? CloseRequested;

    /// <summary>Raised after marks were saved, so the caller can refresh.</summary>
    public event EventHandler? MarksImported;

    /// <summary>
    /// Next is always disabled on the papers step, which is the last one; on the first two steps it
    /// needs at least one tick in that step's list and no operation in progress.
    /// </summary>
    private bool CanGoNext => Step switch
    {
        StepClasses => Classes.Any(c => c.IsSelected) && !IsBusy,
        StepSubjects => Subjects.Any(s => s.IsSelected) && !IsBusy,
        _ => false,
    };

    /// <summary>
    /// Needs at least one real (class, subject) pair and one ticked paper; ticking a class and a
    /// subject that are never paired together gives zero sheets and keeps Download disabled.
    /// </summary>
    private bool CanDownload => !IsBusy && SelectedSheets.Count > 0 && Exams.Any(e => e.IsSelected);

    /// <summary>
    /// Recomputed on every read, and only pairs present in _choices survive. With classes A and B
    /// ticked, Maths ticked, and choices (A, Maths), (B, Maths), (B, English), the result is (A,
    /// Maths) and (B, Maths).
    /// </summary>
    private List<MarkSheetKey> SelectedSheets
    {
        get
        {
            var classes = Classes.Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();
            var subjects = Subjects.Where(s => s.IsSelected).Select(s => s.Id).ToHashSet();

            return _choices
                .Where(c => classes.Contains(c.ClassId) && subjects.Contains(c.SubjectId))
                .Select(c => new MarkSheetKey(c.ClassId, c.SubjectId))
                .ToList();
        }
    }

    public bool IsLoadingList
    {
        get => _isLoadingList;
        private set => SetField(ref _isLoadingList, value);
    }
    public async Task LoadAsync()
    {
        // Setting IsBusy first disables every guarded command until both lists are in place.
        IsBusy = true;
        IsLoadingList = true;
        try
        {
            var school = _schoolContext.CurrentSchoolId;
            var year = _schoolContext.CurrentAcademicYearId;

            // Both lists are read off the UI thread.
            var (choices, exams) = await Task.Run(async () =>
            {
                // The two service calls run one after the other inside the same background task.
                // If either throws, the await rethrows in the method and neither collection is
                // touched, so the lists keep their previous contents.
                var c = await _sheets.GetAvailableSheetsAsync(school, year, _sessionId, _scope);
                var e = await _sheets.GetAvailableExamsAsync(school, year, _sessionId);
                return (c, e);
            });

            // Kept so that RebuildSubjects and SelectedSheets can later work from the full list of
            // allowed pairs without another service call.
            _choices = choices;

            Classes.Clear();
            // One pick per class, sorted by name. The detail counts that class's pairs, so a class
            // paired with four subjects reads "4 subject(s)".
            foreach (var group in _choices.GroupBy(c => (c.ClassId, c.ClassName)).OrderBy(g => g.Key.ClassName))
            {
                var pick = new MarkSheetPick(
                    group.Key.ClassId,
                    group.Key.ClassName,
                    string.Format(_localization.Translate("MarkSheet_SubjectCount", "{0} subject(s)"), group.Count()));
                // Every class tick rebuilds the subject list before the commands are refreshed, so
                // step two always matches the current classes.
                pick.SelectionChanged += (_, _) =>
                {
                    RebuildSubjects();
                    RaiseCanExecuteChanged();
                };
                Classes.Add(pick);
            }

            Exams.Clear();
            // Each paper's detail shows its total with up to two decimals and no trailing zeros: a
            // total of 20 reads "/ 20" and 12.5 reads "/ 12.5".
            foreach (var exam in exams)
            {
                // Every paper is ticked by default.
                var pick = new MarkSheetPick(exam.ExamId, exam.ExamName, $"/ {exam.Total:0.##}")
                {
                    IsSelected = true,
                };
                // Paper ticks only affect whether Download is enabled, so they just refresh the
                // commands.
                pick.SelectionChanged += (_, _) => RaiseCanExecuteChanged();
                Exams.Add(pick);
            }

            // An empty class list is reported as a status, not an error, because this branch is
            // reached only when loading succeeded.
            if (Classes.Count == 0)
            {
                StatusMessage = _localization.Translate(
                    "MarkSheet_Empty",
                    "You are not assigned to any class and subject with pupils enrolled.");
            }
        }
        catch (Exception)
        {
            // Any failure is reduced to one generic localized message, and the exception itself is
            // not shown.
            ErrorMessage = _localization.Translate(
                "MarkSheet_Error_Load",
                "The list of marksheets could not be loaded.");
        }
        finally
        {
            // Runs on both paths, so the dialog does not stay busy after a failed load.
            IsBusy = false;
            IsLoadingList = false;
        }
    }

    /// <summary>
    /// Subjects offered in step two are those of the classes chosen in
    /// step one, so the same subject taught in several classes appears
    /// once.
    /// </summary>
    private void RebuildSubjects()
    {
        var classes = Classes.Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();
        // Ticks are remembered by subject id before the list is cleared, so a subject that is
        // still offered keeps its tick. A subject that drops out when its classes are unticked
        // comes back unticked if those classes are ticked again.
        var previouslyTicked = Subjects.Where(s => s.IsSelected).Select(s => s.Id).ToHashSet();

        Subjects.Clear();
        // The detail counts matching pairs among the ticked classes, so Maths offered in three of
        // them reads "in 3 class(es)". With no class ticked, the list ends up empty.
        foreach (var group in _choices
                     .Where(c => classes.Contains(c.ClassId))
                     .GroupBy(c => (c.SubjectId, c.SubjectTitle))
                     .OrderBy(g => g.Key.SubjectTitle))
        {
            var pick = new MarkSheetPick(
                group.Key.SubjectId,
                group.Key.SubjectTitle,
                string.Format(_localization.Translate("MarkSheet_InClasses", "in {0} class(es)"), group.Count()))
            {
                IsSelected = previouslyTicked.Contains(group.Key.SubjectId),
            };
            pick.SelectionChanged += (_, _) => RaiseCanExecuteChanged();
            Subjects.Add(pick);
        }
    }

    private void GoNext()
    {
        // The guard is checked again here, so running the command while it is disabled leaves the
        // step unchanged.
        if (CanGoNext && Step < StepExams) Step++;
    }

    private void GoBack()
    {
        if (Step > StepClasses) Step--;
    }

    private async Task DownloadExcelAsync()
    {
        // The suggested file name carries the current local date in year-month-day order.
        var dialog = new SaveFileDialog
        {
            Title = _localization.Translate("MarkSheet_Save_Title", "Save marksheets"),
            Filter = "Excel Workbook|*.xlsx",
            DefaultExt = "xlsx",
            FileName = $"Marksheets_{DateTime.Now:yyyy-MM-dd}.xlsx",
        };

        // Cancelling returns before IsBusy or either message is touched.
        if (dialog.ShowDialog() != true) return;

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // Paper ids are taken in list order; the sheet pairs come from SelectedSheets.
            var examIds = Exams.Where(e => e.IsSelected).Select(e => e.Id).ToList();

            // The whole workbook is built in memory first, so nothing reaches the chosen path
            // unless building succeeds.
            using var buffer = new MemoryStream();
            // Language is "fr" only for French and "en" for every other setting. The school code,
            // not its name, fills SchoolName, and a missing code or year name becomes an empty
            // string.
            await _sheets.BuildWorkbookAsync(
                buffer,
                _schoolContext.CurrentSchoolId,
                _schoolContext.CurrentAcademicYearId,
                _sessionId,
                _scope,
                SelectedSheets,
                examIds,
                new MarkSheetWorkbookOptions(
                    LanguageCode: _localization.CurrentLanguage == Library.Models.Language.French ? "fr" : "en",
                    SchoolCode: _schoolContext.CurrentSchoolCode ?? string.Empty,
                    AcademicYear: _schoolContext.CurrentAcademicYearName ?? string.Empty,
                    SessionName: _sessionName));

            await File.WriteAllBytesAsync(dialog.FileName, buffer.ToArray());

            // The count reads SelectedSheets again, so it reports the number of (class, subject)
            // pairs, not the number of papers.
            StatusMessage = string.Format(
                _localization.Translate("MarkSheet_Saved", "{0} marksheet(s) saved."),
                SelectedSheets.Count);
        }
        catch (Exception)
        {
            ErrorMessage = _localization.Translate(
                "MarkSheet_Error_Save",
                "The file could not be written. Nothing was changed.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task UploadAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = _localization.Translate("MarkSheet_Open_Title", "Open a filled marksheet"),
            Filter = "Excel Workbook|*.xlsx",
        };

        // Cancelling leaves the previous messages visible; only a chosen file clears them.
        if (dialog.ShowDialog() != true) return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            MarkSheetImportResult result;
            MarkSheetReadResult parsed;
            // The file is parsed synchronously and closed before the marks are applied, so the
            // workbook is not held open during the service call.
            await using (var file = File.OpenRead(dialog.FileName))
            {
                parsed = _sheets.Read(file);
            }

            // When no user is signed in, a null user id is passed through.
            result = await _sheets.ApplyAsync(
                _schoolContext.CurrentSchoolId,
                _scope,
                parsed,
                _session.CurrentUser?.Id,
                "desktop");

            // MarksImported fires only when the service reports the marks as applied; any refusal
            // produces one explanatory error and no event.
            if (result.Applied)
            {
                StatusMessage = string.Format(
                    _localization.Translate("MarkSheet_Imported", "{0} mark(s) saved from the file."),
                    result.Written);
                MarksImported?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ErrorMessage = Explain(result);
            }
        }
        catch (Exception)
        {
            // Exceptions from opening, parsing or applying all end here with the same message,
            // which is also the fallback in Explain.
            ErrorMessage = _localization.Translate(
                "MarkSheet_Error_Read",
                "The file could not be read. Nothing was changed.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Turns a refusal code into one localized sentence. Lists are capped at five entries while the
    /// count shows the full total, so seven bad rows read "7 row(s)" followed by only five "sheet /
    /// row (pupil)" items. A missing closing time prints as empty text, and any refusal not listed
    /// falls back to the generic read error.
    /// </summary>
    private string Explain(MarkSheetImportResult result) => result.Refusal switch
    {
        MarkSheetRefusal.Unreadable => _localization.Translate(
            "MarkSheet_Refuse_Unreadable",
            "This file could not be read as a marksheet. Open the workbook you downloaded here, filled in."),

        MarkSheetRefusal.NothingToApply => _localization.Translate(
            "MarkSheet_Refuse_Empty",
            "There are no marks in this file to save."),

        MarkSheetRefusal.OutOfReach => _localization.Translate(
            "MarkSheet_Refuse_OutOfReach",
            "This file contains marks for a class or subject you are not assigned to, so none of it was saved."),

        MarkSheetRefusal.WouldUnapprove => string.Format(
            _localization.Translate(
                "MarkSheet_Refuse_Approved",
                "{0} mark(s) in this file have already been approved, and changing them would remove them from report cards. Nothing was saved: {1}"),
            result.BlockedStudents.Count,
            string.Join(", ", result.BlockedStudents.Take(5))),

        MarkSheetRefusal.DeadlinePassed => string.Format(
            _localization.Translate(
                "MarkSheet_Refuse_Deadline",
                "{0} mark(s) were not saved: mark entry for that paper closed on {1}. {2} mark(s) from this file were saved. Ask an administrator if a mark still needs changing."),
            result.RefusedMarks,
            result.ClosedAt?.ToString("dd/MM/yyyy HH:mm") ?? string.Empty,
            result.Written),

        MarkSheetRefusal.BadRows => string.Format(
            _localization.Translate(
                "MarkSheet_Refuse_BadRows",
                "{0} row(s) could not be used, so nothing was saved. Fix them and try again: {1}"),
            result.RowErrors.Count,
            string.Join("; ", result.RowErrors.Take(5).Select(e =>
                $"{e.SheetName} / {e.RowNumber} ({e.StudentName})"))),

        _ => _localization.Translate("MarkSheet_Error_Read", "The file could not be read. Nothing was changed."),
    };

    /// <summary>
    /// Only the two async commands are refreshed here; if a command is of another type, the as cast
    /// yields null and that command is skipped.
    /// </summary>
    private void RaiseCanExecuteChanged()
    {
        (DownloadExcelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UploadCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}
