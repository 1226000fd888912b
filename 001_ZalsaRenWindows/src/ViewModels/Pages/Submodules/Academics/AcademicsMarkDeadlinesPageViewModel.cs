/*
 * Drives the mark-deadline screen: each load checks the user's permission, reads sessions, active
 * examinations, saved deadlines and all their extensions for the current school and year, and
 * builds one row per examination off the UI thread before swapping the rows in on the captured
 * dispatcher. Teacher and class pickers are filled once, and the same pass fills the id-to-name
 * dictionaries that `Who` and `Where` use to label extensions. Every set, clear, grant or withdraw
 * call follows the same pattern: raise `IsBusy`, call the deadline repository, write a status
 * message, lower `IsBusy`, and reload so the rows show stored state.
 */
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics
{
	/// <summary>
	/// Final mark deadlines: sets or clears the closing moment of mark entry for each
	/// active examination of the current academic year, and grants or withdraws
	/// extensions for a teacher and/or a class.
	/// </summary>
	public class AcademicsMarkDeadlinesPageViewModel : PlaceholderSubmoduleViewModel, INavigable
	{
  // The collections belong to the dispatcher of the thread that created this view model.
  private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
  
        /// <summary>
        /// Dependencies are injected once and checked for null in the constructor, so later code
        /// uses them without null checks.
        /// </summary>
        private readonly ILocalizationService _localization;
        private readonly IExaminationRepository _examRepo;
        private readonly ISessionRepository _sessionRepo;
        private readonly IMarkDeadlineRepository _deadlineRepo;
        private readonly IEmployeeRepository _employeeRepo;
        private readonly IClassRepository _classRepo;
        private readonly ISchoolClock _clock;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserSessionService _session;

        /// <summary>
        /// Read by every command's can-execute check, so while a load or save runs no command
        /// reports itself executable.
        /// </summary>
        private bool _isBusy;
        private bool _canManage;

        /// <summary>
        /// The commands take the row or extension from the command parameter; anything of another
        /// type becomes null, which both the can-execute checks and the handlers treat as "do
        /// nothing".
        /// </summary>
        public AcademicsMarkDeadlinesPageViewModel(
            ILocalizationService localization,
            IExaminationRepository examRepo,
            ISessionRepository sessionRepo,
            IMarkDeadlineRepository deadlineRepo,
            IEmployeeRepository employeeRepo,
            IClassRepository classRepo,
            ISchoolClock clock,
            ISchoolContext schoolContext,
            IUserSessionService session)
            : base(localization, "Submodule_Academics_MarkDeadlines_Title", "Submodule_Academics_MarkDeadlines_Subtitle", "CalendarClock", "academics.markdeadlines")
        {
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _examRepo = examRepo ?? throw new ArgumentNullException(nameof(examRepo));
            _sessionRepo = sessionRepo ?? throw new ArgumentNullException(nameof(sessionRepo));
            _deadlineRepo = deadlineRepo ?? throw new ArgumentNullException(nameof(deadlineRepo));
            _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
            _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));

            RefreshCommand = new AsyncRelayCommand(_ =>
            {
                StatusMessage = string.Empty;
                return LoadAsync();
            }, _ => !IsBusy);
            // Setting a deadline needs a chosen moment on the row; a row with no moment picked is
            // refused here and again inside `SetDeadlineAsync`.
            SetDeadlineCommand = new AsyncRelayCommand(
                async p => await SetDeadlineAsync(p as MarkDeadlineRowViewModel),
                p =>
                {
                    if (IsBusy)
                    {
                        return false;
                    }
                    MarkDeadlineRowViewModel row = p as MarkDeadlineRowViewModel;
                    return row != null && row.ChosenMoment.HasValue;
                });
            // Clearing is offered only where the row already has a deadline.
            ClearDeadlineCommand = new AsyncRelayCommand(
                async p => await ClearDeadlineAsync(p as MarkDeadlineRowViewModel),
                p => !IsBusy && ((p as MarkDeadlineRowViewModel)?.HasDeadline ?? false));
            // A grant needs both a target (teacher and/or class, per `ExtensionNamesSomebody`) and
            // a date; `GrantExtensionAsync` repeats both checks.
            GrantExtensionCommand = new AsyncRelayCommand(
                async p => await GrantExtensionAsync(p as MarkDeadlineRowViewModel),
                p =>
                {
                    if (IsBusy)
                    {
                        return false;
                    }
                    MarkDeadlineRowViewModel row = p as MarkDeadlineRowViewModel;
                    return row != null && row.ExtensionNamesSomebody && row.ExtensionDate.HasValue;
                });
            // Withdrawing works on an extension row, not an exam row.
            WithdrawExtensionCommand = new AsyncRelayCommand(
                async p => await WithdrawExtensionAsync(p as MarkDeadlineExtensionRowViewModel),
                p => !IsBusy && p is MarkDeadlineExtensionRowViewModel);
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                // `ShowEmpty` depends on `IsBusy`, so it is re-announced whenever the busy flag
                // actually changes.
                if (SetFieldChanged(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(ShowEmpty));
                }
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetFieldChanged(ref _statusMessage, value); }
        }

        public bool CanManage
        {
            get { return _canManage; }
            private set
            {
                // `ShowNoAccess` is derived from this flag and is raised only when the value
                // changes.
                if (SetFieldChanged(ref _canManage, value))
                {
                    OnPropertyChanged(nameof(ShowNoAccess));
                }
            }
        }

        public bool ShowNoAccess
        {
            get { return !CanManage; }
        }

        /// <summary>
        /// `Rows` changes do not raise this property, so every place that refills `Rows` raises it
        /// explicitly.
        /// </summary>
        public bool ShowEmpty
        {
            get { return CanManage && !IsBusy && Rows.Count == 0; }
        }

        /// <summary>
        /// Each arrival on the page triggers a full reload; leaving needs no cleanup.
        /// </summary>
        public async Task OnNavigatedToAsync(object parameter)
        {
            StatusMessage = string.Empty;
            await LoadAsync();
        }

        public Task OnNavigatedFromAsync()
        {
            return Task.CompletedTask;
        }

        public ObservableCollection<MarkDeadlineRowViewModel> Rows { get; } = new ObservableCollection<MarkDeadlineRowViewModel>();
        public ObservableCollection<NamedOption> Teachers { get; } = new ObservableCollection<NamedOption>();
        public ObservableCollection<NamedOption> Classes { get; } = new ObservableCollection<NamedOption>();

        public ICommand RefreshCommand { get; }
        public ICommand SetDeadlineCommand { get; }
        public ICommand ClearDeadlineCommand { get; }
        public ICommand GrantExtensionCommand { get; }
        public ICommand WithdrawExtensionCommand { get; }

        private string _statusMessage = string.Empty;

        /// <summary>
        /// Filled by `LoadPickerNamesAsync` and read by `Who` and `Where` to turn extension ids
        /// into display names.
        /// </summary>
        private readonly Dictionary<long, string> _teacherNames = new Dictionary<long, string>();
        private readonly Dictionary<long, string> _classNames = new Dictionary<long, string>();

        private async Task LoadAsync()
        {
            // The permission is re-read on every load, so a user without it sees the rows emptied
            // on the next refresh rather than stale data.
            CanManage = _session.HasPermission("MANAGE_MARK_DEADLINES");
            if (!CanManage)
            {
                await _dispatcher.InvokeAsync(() =>
                {
                    Rows.Clear();
                    OnPropertyChanged(nameof(ShowEmpty));
                });
                return;
            }

            IsBusy = true;
            try
            {
                // The clock is read once so that every row is built against the same moment.
                long schoolId = _schoolContext.CurrentSchoolId;
                long yearId = _schoolContext.CurrentAcademicYearId;
                DateTime now = _clock.Now;

                var sessions = await _sessionRepo.GetSessionsByYearAsync(schoolId, yearId);
                // Session names keyed by id; an examination whose session is missing from this
                // year's list gets an empty session name below.
                var sessionName = sessions.ToDictionary(s => s.Id, s => s.SessionName);

                var exams = (await _examRepo.GetExaminationsByYearAsync(schoolId, yearId))
                    .Where(e => e.IsActive).ToList();

                var deadlines = await _deadlineRepo.GetAllDeadlinesAsync(schoolId);
                // At most one deadline per examination is expected; a repeated `ExamId` would make
                // `ToDictionary` throw, and the catch turns that into a status message.
                var byExam = deadlines.ToDictionary(d => d.ExamId);

                // One query for every examination's extensions.
                var extensions = await _deadlineRepo.GetExtensionsAsync(
                    schoolId, exams.Select(e => e.Id).ToList());

                // Teachers and classes are looked up once each, here.
                await LoadPickerNamesAsync(schoolId, yearId);

                var built = new List<MarkDeadlineRowViewModel>();
                foreach (var exam in exams)
                {
                    // When an examination has no saved deadline, `deadline` stays null and the row
                    // gets null for both closing moment and note.
                    byExam.TryGetValue(exam.Id, out var deadline);

                    var row = new MarkDeadlineRowViewModel(
                        _localization,
                        exam.Id,
                        exam.ExamName,
                        sessionName.GetValueOrDefault(exam.SessionId, string.Empty),
                        deadline?.ClosesAt,
                        deadline?.Note,
                        now);
                    // The single extension query returned every examination's extensions, so they
                    // are split per exam here, earliest closing first.
                    foreach (var ext in extensions.Where(x => x.ExamId == exam.Id).OrderBy(x => x.ClosesAt))
                    {
                        row.Extensions.Add(new MarkDeadlineExtensionRowViewModel(ext, Who(ext), Where(ext)));
                    }
                    // Called after the list is filled, so the row's counts match the extensions
                    // just added.
                    row.RefreshExtensionCounts();
                    built.Add(row);
                }

                // Rows are built in a local list first and swapped in on the dispatcher in one
                // step, so the bound collection is only touched on its own thread.
                await _dispatcher.InvokeAsync(() =>
                {
                    Rows.Clear();
                    foreach (var row in built) Rows.Add(row);
                    OnPropertyChanged(nameof(ShowEmpty));
                });
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_localization.Translate("MarkDeadlines_SaveFailed"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task LoadPickerNamesAsync(long schoolId, long yearId)
        {
            // Guarded by `Count == 0`, so each picker and its name dictionary is filled only once
            // per view model; later reloads reuse them.
            if (Teachers.Count == 0)
            {
                var employees = await _employeeRepo.GetEmployeesWithUserAsync(schoolId, yearId);
                // Employees without a positive id are skipped and duplicates collapse to the first
                // entry per id, then sort by name.
                var people = employees.Where(e => e.EmployeeId > 0)
                    .GroupBy(e => e.EmployeeId).Select(g => g.First())
                    .OrderBy(e => e.FullName).ToList();
                foreach (var p in people)
                {
                    // Names go into the dictionary before the dispatcher call, so `Who` can label
                    // extensions even before the picker is shown.
                    _teacherNames[p.EmployeeId] = p.FullName;
                }

                await _dispatcher.InvokeAsync(() =>
                {
                    // The first picker entry has a null id and stands for "anyone", matching an
                    // extension with no teacher.
                    Teachers.Add(new NamedOption(null, _localization.Translate("MarkDeadlines_Extensions_Anyone")));
                    foreach (var p in people)
                    {
                        Teachers.Add(new NamedOption(p.EmployeeId, p.FullName));
                    }
                });
            }

            if (Classes.Count == 0)
            {
                var classes = await _classRepo.GetAllClassesWithOptionsAsync(schoolId);
                // Only active classes are offered, one entry per `ClassId`, sorted by display
                // text.
                var klasses = classes.Where(c => c.IsActive)
                    .GroupBy(c => c.ClassId).Select(g => g.First())
                    .OrderBy(c => c.ClassDisplay).ToList();
                foreach (var c in klasses)
                {
                    _classNames[c.ClassId] = c.ClassDisplay;
                }

                await _dispatcher.InvokeAsync(() =>
                {
                    // A null id here means "any class", matching an extension with no class.
                    Classes.Add(new NamedOption(null, _localization.Translate("MarkDeadlines_Extensions_AnyClass")));
                    foreach (var c in klasses)
                    {
                        Classes.Add(new NamedOption(c.ClassId, c.ClassDisplay));
                    }
                });
            }
        }

        /// <summary>
        /// A null teacher id shows the "anyone" text; an id missing from the lookup shows the
        /// number itself, e.g. id 42 becomes "42".
        /// </summary>
        private string Who(MarkDeadlineExtension ext) => ext.EmployeeId is { } id
            ? _teacherNames.GetValueOrDefault(id, id.ToString())
            : _localization.Translate("MarkDeadlines_Extensions_Anyone");

        /// <summary>
        /// Same rule as `Who` for classes: null means any class, an unknown id shows as its number.
        /// </summary>
        private string Where(MarkDeadlineExtension ext) => ext.ClassId is { } id
            ? _classNames.GetValueOrDefault(id, id.ToString())
            : _localization.Translate("MarkDeadlines_Extensions_AnyClass");

        private async Task SetDeadlineAsync(MarkDeadlineRowViewModel row)
        {
            // The pattern match both rejects a null row and unwraps the chosen moment.
            if (row?.ChosenMoment is not { } closes) return;

            IsBusy = true;
            try
            {
                // The current user's id may be null if no user is signed in; it is passed through
                // as is.
                await _deadlineRepo.SetDeadlineAsync(
                    _schoolContext.CurrentSchoolId, row.ExamId, closes, row.ChosenNote,
                    _session.CurrentUser?.Id);
                StatusMessage = string.Format(
                    _localization.Translate("MarkDeadlines_Saved"), row.ExamName, closes.ToString("dd/MM/yyyy HH:mm"));
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_localization.Translate("MarkDeadlines_SaveFailed"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
            // The reload runs after the busy flag drops, whether the save worked or failed, so the
            // rows always reflect what is stored.
            await LoadAsync();
        }

        private async Task ClearDeadlineAsync(MarkDeadlineRowViewModel row)
        {
            if (row == null) return;

            IsBusy = true;
            try
            {
                // The repository reports whether anything was cleared; on false no new message is
                // written.
                if (await _deadlineRepo.ClearDeadlineAsync(_schoolContext.CurrentSchoolId, row.ExamId))
                {
                    StatusMessage = string.Format(_localization.Translate("MarkDeadlines_Cleared"), row.ExamName);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_localization.Translate("MarkDeadlines_SaveFailed"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
            await LoadAsync();
        }

        private async Task GrantExtensionAsync(MarkDeadlineRowViewModel row)
        {
            // Both guards repeat the can-execute rule in case the command runs without a fresh
            // check.
            if (row?.ExtensionDate is not { } until) return;
            if (!row.ExtensionNamesSomebody) return;

            IsBusy = true;
            try
            {
                // An extension runs until the end of the chosen day.
                DateTime closes = until.Date.AddHours(23).AddMinutes(59);

                // Either target id may be null, meaning that side of the extension applies to
                // anyone or any class.
                await _deadlineRepo.GrantExtensionAsync(
                    _schoolContext.CurrentSchoolId, row.ExamId,
                    row.ExtensionEmployeeId, row.ExtensionClassId,
                    closes, row.ExtensionReason, _session.CurrentUser?.Id);
                // The entry fields are reset only after a successful grant, so a failed attempt
                // keeps what the user typed.
                row.ClearExtensionEntry();
                StatusMessage = string.Format(
                    _localization.Translate("MarkDeadlines_Extensions_Granted"), closes.ToString("dd/MM/yyyy HH:mm"));
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_localization.Translate("MarkDeadlines_SaveFailed"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
            await LoadAsync();
        }

        private async Task WithdrawExtensionAsync(MarkDeadlineExtensionRowViewModel extension)
        {
            if (extension == null) return;

            IsBusy = true;
            try
            {
                // As with clearing, the message is written only when the repository reports that
                // the extension was removed.
                if (await _deadlineRepo.WithdrawExtensionAsync(_schoolContext.CurrentSchoolId, extension.Id))
                {
                    StatusMessage = _localization.Translate("MarkDeadlines_Extensions_Withdrawn");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_localization.Translate("MarkDeadlines_SaveFailed"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
            await LoadAsync();
        }
    }

  /// <summary>
  /// A picker entry for teachers or classes; a null `Id` marks the "anyone" or "any class" choice.
  /// </summary>
  public sealed record NamedOption(long? Id, string Name);
}
