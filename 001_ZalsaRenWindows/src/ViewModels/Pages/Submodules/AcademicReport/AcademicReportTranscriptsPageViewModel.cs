/*
 * Drives the transcript page: LoadAsync fetches the school's academic years and classes in
 * parallel, rebuilds the year ticklist with only the current year ticked, then hands over to
 * ReloadStudentsAsync. Ticking a year or choosing a class reloads the cohort from the latest
 * ticked year and counts, per student, how many of the ticked years they were enrolled in. The
 * preview commands collect the ticked student and year ids, fetch transcript data and pass it to
 * the report host behind an overlay. IsBusy is shared by all three flows and gates the commands,
 * and every change to the bound collections runs through the captured dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Transcript;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// Transcripts for a cohort of students.
///
/// The page works off two ticklists:
/// <list type="bullet">
/// <item>the <b>academic years</b> to cover — several can be selected at once, and the
///       current year comes ticked by default;</item>
/// <item>the <b>students</b> of the selected class, read off the latest selected year.</item>
/// </list>
/// </summary>
public class AcademicReportTranscriptsPageViewModel : ViewModelBase, INavigable
{
    private readonly ITranscriptService _transcripts;
    private readonly IClassRepository _classRepo;
    private readonly IStudentRepository _studentRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IReportOverlayService _reportOverlay;
    /// <summary>
    /// Captured once; when no WPF Application exists it falls back to the dispatcher of the
    /// constructing thread, and all collection changes are sent through it.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Set by each async flow for its duration; IsIdle, HasNoYears, HasNoStudents and command
    /// availability all read it.
    /// </summary>
    private bool _isBusy;
    private string? _statusMessage;
    private Class? _selectedClass;
    private int _reloadVersion;
    private int _activeReloads;

    public AcademicReportTranscriptsPageViewModel(
        ITranscriptService transcripts,
        IClassRepository classRepo,
        IStudentRepository studentRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IReportOverlayService reportOverlay)
    {
        // Every dependency is required, so a missing one fails construction at once rather than on
        // first use.
        _transcripts = transcripts ?? throw new ArgumentNullException(nameof(transcripts));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        Years = new ObservableCollection<TranscriptYearVm>();
        Classes = new ObservableCollection<Class>();
        Students = new ObservableCollection<TranscriptStudentVm>();

        // Refresh reruns the full load, which rebuilds the year list and so resets the ticks to
        // the current year only.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        SelectAllYearsCommand = new RelayCommand(_ => SetAllYears(true));
        ClearYearsCommand = new RelayCommand(_ => SetAllYears(false));
        SelectAllCommand = new RelayCommand(_ => SetAllStudents(true));
        ClearSelectionCommand = new RelayCommand(_ => SetAllStudents(false));

        // Availability comes from CanPreviewSelection, which is checked again whenever busy state
        // or a selection changes and CommandManager is told to requery.
        PreviewSelectedCommand = new AsyncRelayCommand(
            _ => PreviewAsync(SelectedStudentIds()),
            _ => CanPreviewSelection);
        // Takes the row itself as parameter, so one student can be previewed whether or not they
        // are ticked; any other parameter gives an empty id list, which PreviewAsync ignores.
        PreviewOneCommand = new AsyncRelayCommand(
            p => PreviewAsync(p is TranscriptStudentVm s ? [s.StudentId] : Array.Empty<long>()),
            p => !IsBusy && p is TranscriptStudentVm && HasSelectedYears);

        // The help service is looked up on each use; if none is registered the command does
        // nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("academic-report.transcripts"));
    }

    public string Title => _localization.Translate("Submodule_AcademicReport_Transcripts_Title", "Transcripts");

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetFieldChanged returns false for an unchanged value, so repeated assignments raise
            // no notifications.
            if (!this.SetFieldChanged(ref _isBusy, value, nameof(IsBusy)))
            {
                return;
            }

            OnPropertyChanged(nameof(IsIdle));
            // Asks WPF to re-query CanExecute, so buttons bound to the preview commands enable or
            // disable with the busy state.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsIdle => !_isBusy;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => this.SetField(ref _statusMessage, value, nameof(StatusMessage));
    }

    // =========================================================================
    // Academic years — a ticklist; a transcript is built over any number of
    // consecutive (or not) years
    // =========================================================================

    public ObservableCollection<TranscriptYearVm> Years { get; }

    /// <summary>
    /// These counts are computed on every read; ticking an item does not change the collection
    /// itself, so OnYearSelectionChanged raises their notifications by hand.
    /// </summary>
    public bool HasSelectedYears => Years.Any(y => y.IsSelected);

    public int SelectedYearCount => Years.Count(y => y.IsSelected);

    /// <summary>
    /// False while busy, so the empty-state hint stays hidden until a load has finished.
    /// </summary>
    public bool HasNoYears => !IsBusy && Years.Count == 0;

    /// <summary>
    /// Picks the text by count: with three years ticked, the many-years template fills {0} to give
    /// "3 years selected".
    /// </summary>
    public string YearSummary => SelectedYearCount switch
    {
        0 => _localization.Translate("Transcripts_Years_None", "No years selected"),
        1 => _localization.Translate("Transcripts_Years_One", "1 year selected"),
        _ => string.Format(_localization.Translate("Transcripts_Years_Many", "{0} years selected"), SelectedYearCount)
    };

    /// <summary>
    /// Each year whose tick actually flips raises its own SelectionChanged, so
    /// OnYearSelectionChanged and a student reload run once per changed year.
    /// </summary>
    private void SetAllYears(bool selected)
    {
        foreach (var year in Years)
        {
            year.IsSelected = selected;
        }
    }

    /// <summary>
    /// The most recent selected year — the one the student list and the "years on record"
    /// counts are read off, i.e. where the students study now.
    /// </summary>
    private TranscriptYearVm? LatestSelectedYear =>
        Years.Where(y => y.IsSelected).OrderByDescending(y => y.YearStart, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>
    /// LatestSelectedYear orders ticked years by YearStart as an ordinal string, so with YearStart
    /// values 2022 and 2024 ticked this shows the 2024 year's AcademicYear; an em dash when nothing
    /// is ticked.
    /// </summary>
    public string LatestYearLabel => LatestSelectedYear?.AcademicYear ?? "—";

    /// <summary>
    /// Handler for every year row's SelectionChanged: the latest year and the set of ticked year
    /// ids both feed the student list, so the derived labels are refreshed and the cohort reloaded.
    /// </summary>
    private async void OnYearSelectionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(HasSelectedYears));
        OnPropertyChanged(nameof(SelectedYearCount));
        OnPropertyChanged(nameof(YearSummary));
        OnPropertyChanged(nameof(LatestYearLabel));
        CommandManager.InvalidateRequerySuggested();

        await ReloadStudentsAsync();
    }

    // =========================================================================
    // Class and its students — read off the latest selected year
    // =========================================================================

    public ObservableCollection<Class> Classes { get; }

    public Class? SelectedClass
    {
        get => _selectedClass;
        set
        {
            if (!this.SetFieldChanged(ref _selectedClass, value, nameof(SelectedClass)))
            {
                return;
            }

            // The cohort follows the class, so switching it reloads the students.
            _ = ReloadStudentsAsync();
        }
    }

    public ObservableCollection<TranscriptStudentVm> Students { get; }

    public bool HasStudents => Students.Count > 0;

    /// <summary>
    /// Requires a chosen class, so the empty message only appears after a class actually came back
    /// with no students.
    /// </summary>
    public bool HasNoStudents => !IsBusy && Students.Count == 0 && SelectedClass is not null;

    public int SelectedCount => Students.Count(s => s.IsSelected);

    /// <summary>
    /// Previewing needs at least one ticked year, at least one ticked student and nothing running.
    /// </summary>
    public bool CanPreviewSelection => !IsBusy && HasSelectedYears && SelectedCount > 0;

    public string SelectionSummary => SelectedCount switch
    {
        0 => _localization.Translate("Transcripts_Selection_None", "No students selected"),
        1 => _localization.Translate("Transcripts_Selection_One", "1 student selected"),
        _ => string.Format(_localization.Translate("Transcripts_Selection_Many", "{0} students selected"), SelectedCount)
    };

    private void SetAllStudents(bool selected)
    {
        foreach (var student in Students)
        {
            student.IsSelected = selected;
        }
    }

    /// <summary>
    /// Student ticks only change counts and command state; unlike year ticks they trigger no
    /// reload.
    /// </summary>
    private void OnStudentSelectionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanPreviewSelection));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// ToList takes a snapshot, so ids passed to an awaited call stay fixed even if ticks change
    /// meanwhile.
    /// </summary>
    private IReadOnlyCollection<long> SelectedStudentIds() =>
        Students.Where(s => s.IsSelected).Select(s => s.StudentId).ToList();

    private IReadOnlyCollection<long> SelectedYearIds() =>
        Years.Where(y => y.IsSelected).Select(y => y.Id).ToList();

    public ICommand RefreshCommand { get; }
    public ICommand SelectAllYearsCommand { get; }
    public ICommand ClearYearsCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand PreviewSelectedCommand { get; }
    public ICommand PreviewOneCommand { get; }
    public ICommand OpenHelpCommand { get; }

    /// <summary>
    /// Each navigation to the page reloads from scratch.
    /// </summary>
    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    /// <summary>
    /// Fills the two lists — the academic years on offer and the school's classes — then
    /// reads the cohort off the latest selected year.
    /// </summary>
    private async Task LoadAsync()
    {
        // Without an initialised school context nothing is loaded and IsBusy is never raised.
        if (!_schoolContext.IsInitialized)
        {
            return;
        }

        IsBusy = true;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // Years and classes are requested together; awaiting WhenAll rethrows a failure from
            // either, which the catch below turns into the status message.
            var yearsTask = _transcripts.GetAcademicYearsAsync(schoolId);
            var classesTask = _classRepo.GetClassesAsync(schoolId);
            await Task.WhenAll(yearsTask, classesTask);

            var years = yearsTask.Result;
            // Classes are listed by code ignoring case, so "b1" sits between "A1" and "C1".
            var classes = classesTask.Result.OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase).ToList();

            await _dispatcher.InvokeAsync(() =>
            {
                // Old rows are unhooked before being dropped, so they no longer call back into
                // this page.
                foreach (var year in Years)
                {
                    year.SelectionChanged -= OnYearSelectionChanged;
                }

                Years.Clear();
                foreach (var option in years)
                {
                    // The current year comes ticked by default; earlier years are added by hand.
                    var vm = new TranscriptYearVm(option, option.IsCurrent);
                    vm.SelectionChanged += OnYearSelectionChanged;
                    Years.Add(vm);
                }

                Classes.Clear();
                foreach (var roomClass in classes)
                {
                    Classes.Add(roomClass);
                }

                OnPropertyChanged(nameof(HasSelectedYears));
                OnPropertyChanged(nameof(SelectedYearCount));
                OnPropertyChanged(nameof(YearSummary));
                OnPropertyChanged(nameof(LatestYearLabel));
                OnPropertyChanged(nameof(HasNoYears));

                // An empty year list means no registrations exist yet; otherwise the message
                // prompts for the next step.
                StatusMessage = Years.Count == 0
                    ? _localization.Translate("Transcripts_Status_NoYears", "No academic year has any student registrations yet.")
                    : _localization.Translate("Transcripts_Status_PickYears", "Select the academic years to cover, then a class.");
            });

            // Runs after the year list is rebuilt, so the cohort is read off the newly ticked
            // current year and the class still selected.
            await ReloadStudentsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // A reload started by a tick meanwhile keeps the page busy until it ends.
            if (_activeReloads == 0)
            {
                IsBusy = false;
            }

            // HasNoYears and HasNoStudents depend on IsBusy, but the IsBusy setter does not raise
            // them, so they are raised here once idle.
            OnPropertyChanged(nameof(HasNoYears));
            OnPropertyChanged(nameof(HasNoStudents));
        }
    }

    /// <summary>
    /// The class's students of the latest selected year, plus how many years each of them
    /// has on record.
    /// </summary>
    private async Task ReloadStudentsAsync()
    {
        // Read once, so the same year drives the student query even if ticks change during the
        // awaits.
        var version = ++_reloadVersion;
        var yearForClass = LatestSelectedYear;
        if (yearForClass is null || SelectedClass is null)
        {
            // With no ticked year or no class there is no cohort, so the list is emptied on the UI
            // thread and IsBusy is left untouched.
            await _dispatcher.InvokeAsync(ClearStudents);
            return;
        }

        IsBusy = true;
        _activeReloads++;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            var students = (await _studentRepo
                .GetStudentsByClassAsync(schoolId, SelectedClass.Id, yearForClass.Id)).ToList();
            var studentIds = students.Select(s => s.Id).ToList();
            var selectedYearIds = SelectedYearIds();
            // An empty cohort skips the enrolment query and uses an empty array.
            var enrolments = studentIds.Count == 0
                ? []
                : (await _transcripts.GetEnrolmentsAsync(schoolId, studentIds, selectedYearIds)).ToArray();

            // Counts distinct ticked years per student: enrolments in years 10, 10 and 12 for one
            // student give 2; students with no enrolment are absent from the map and get 0 through
            // GetValueOrDefault.
            var yearsByStudent = enrolments
                .GroupBy(e => e.StudentId)
                .ToDictionary(g => g.Key, g => g.Select(e => e.AcademicYearId).Distinct().Count());

            await _dispatcher.InvokeAsync(() =>
            {
                if (version != _reloadVersion)
                {
                    return;
                }

                ClearStudents();

                // Rows are ordered by FullName ignoring case under the current culture; the shown
                // name is the first name alone when the last name is blank.
                foreach (var student in students.OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase))
                {
                    var vm = new TranscriptStudentVm(
                        student.Id,
                        student.StudentCode,
                        string.IsNullOrWhiteSpace(student.LastName)
                            ? student.FirstName
                            : student.FirstName + " " + student.LastName,
                        student.Gender ?? string.Empty)
                    {
                        YearsOnRecord = yearsByStudent.GetValueOrDefault(student.Id),
                    };
                    vm.SelectionChanged += OnStudentSelectionChanged;
                    Students.Add(vm);
                }

                OnPropertyChanged(nameof(HasStudents));
                OnPropertyChanged(nameof(HasNoStudents));
                // New rows raise no SelectionChanged when added, so the handler is called once
                // directly to refresh the counts, the summary and command state.
                OnStudentSelectionChanged(this, EventArgs.Empty);

                // Rows flagged HasNoRecord are counted: with 3 of 25 flagged, the status reads "3
                // of 25 students have no marks in the selected years."
                var missing = Students.Count(s => s.HasNoRecord);
                StatusMessage = missing > 0
                    ? string.Format(
                        _localization.Translate(
                            "Transcripts_Status_SomeEmpty",
                            "{0} of {1} students have no marks in the selected years."),
                        missing,
                        Students.Count)
                    : string.Format(
                        _localization.Translate("Transcripts_Status_Ready", "{0} students in {1}."),
                        Students.Count,
                        SelectedClass?.ClassName ?? string.Empty);
            });
        }
        catch (Exception ex)
        {
            if (version == _reloadVersion)
            {
                StatusMessage = ex.Message;
            }
        }
        finally
        {
            if (--_activeReloads == 0)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Must run on the UI thread; unhooks each row before clearing and raises every count that
    /// depends on the list.
    /// </summary>
    private void ClearStudents()
    {
        foreach (var student in Students)
        {
            student.SelectionChanged -= OnStudentSelectionChanged;
        }

        Students.Clear();
        OnPropertyChanged(nameof(HasStudents));
        OnPropertyChanged(nameof(HasNoStudents));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanPreviewSelection));
    }

    /// <summary>
    /// Builds the transcripts — each student's marks for every selected year — and hands
    /// the lot to the report host.
    /// </summary>
    private async Task PreviewAsync(IReadOnlyCollection<long> studentIds)
    {
        // Guards against an empty id list from PreviewOneCommand and against the years having been
        // unticked after the command was enabled.
        if (studentIds.Count == 0 || !HasSelectedYears)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The transcript follows the UI language: French, otherwise English.
            var language = _localization.CurrentLanguage == Library.Models.Language.French ? "fr" : "en";

            var data = await _transcripts.GetTranscriptsAsync(
                _schoolContext.CurrentSchoolId,
                studentIds,
                SelectedYearIds(),
                language);

            // With no data the status explains why and the overlay is never shown.
            if (data.Count == 0)
            {
                StatusMessage = _localization.Translate(
                    "Transcripts_Status_NothingToPrint",
                    "Those students have no approved marks in the selected years.");
                return;
            }

            // The overlay covers the page while the report host builds the document.
            _reportOverlay.Show(_localization.Translate("Transcripts_Building", "Building transcript…"));

            try
            {
                // The photo path resolver is passed as a method group for the report host to use.
                await TranscriptReports.PreviewAsync(App.Services, data, StudentRowViewModel.ResolvePhotoPath);
            }
            finally
            {
                // Hidden in finally so a failed build never leaves the overlay up; the exception
                // then reaches the outer catch.
                _reportOverlay.Hide();
            }

            StatusMessage = string.Format(
                _localization.Translate("Transcripts_Status_Printed", "{0} transcripts built."),
                data.Count);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
