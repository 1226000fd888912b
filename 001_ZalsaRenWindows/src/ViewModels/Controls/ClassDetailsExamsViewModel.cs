/*
 * Shows and edits which exams one class is registered for. LoadAsync reads the current year's
 * sessions and examinations and the class's registrations. It then fills RegisteredExams and
 * rebuilds AvailableExams from the year's exams, limited to the selected session and excluding
 * exams already registered. Registering, saving an edit and deleting each check the MANAGE_EXAMS
 * permission, call the registration repository and then update the lists in memory. AvailableExams
 * is rebuilt after every change to RegisteredExams, so the two lists never share an exam. The exam
 * form and the standard exams wizard open as modal dialogs, and the data is reloaded after they
 * close.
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
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Controls
{
    public class ClassDetailsExamsViewModel : ViewModelBase
    {
        private readonly IExaminationRepository _examRepo;
        private readonly IExamRegistrationRepository _examRegRepo;
        private readonly ISessionRepository _sessionRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        private readonly IUserSessionService _session;

        /// <summary>
        /// Fixed at construction; every registration query and every new registration uses this
        /// class id.
        /// </summary>
        public long ClassId { get; }

        /// <summary>
        /// One row of the available list. Only IsSelected and GradingSystem raise change events,
        /// which is what lets the parent re-evaluate CanRegisterSelected. Exam and SessionName are
        /// set once, when the row is built.
        /// </summary>
        public class SelectableExam : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            public Examination Exam { get; set; } = new Examination();
            public string SessionName { get; set; } = string.Empty;

            private bool _isSelected;
            public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(nameof(IsSelected)); } }

            /// <summary>
            /// Copied into the new registration when the row is registered, so an untouched row
            /// registers with "Default".
            /// </summary>
            private string _gradingSystem = "Default";
            public string GradingSystem { get => _gradingSystem; set { _gradingSystem = value; Notify(nameof(GradingSystem)); } }
        }

        /// <summary>
        /// Wraps a stored registration for inline editing. Changes go into EditedGrading and
        /// EditedActive, and the Model is only changed when the edit is saved.
        /// </summary>
        public class EditableExamRegistration : INotifyPropertyChanged
        {
            /// <summary>
            /// Used to reach the parent's permission service, repository, current school id and
            /// delete path.
            /// </summary>
            private readonly ClassDetailsExamsViewModel _parent;
            public ExamRegistration Model { get; }
            /// <summary>
            /// These display values are filled by the caller after construction. They stay at zero
            /// or empty when the exam is not among the loaded examinations.
            /// </summary>
            public decimal ExamRatio { get; set; }
            public string ExamName { get; set; } = string.Empty;
            public string SessionName { get; set; } = string.Empty;

            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            public EditableExamRegistration(ExamRegistration model, ClassDetailsExamsViewModel parent)
            {
                Model = model;
                _parent = parent;
                // Seeded from the model so that opening the editor shows the stored values.
                EditedGrading = model.GradingSystem;
                EditedActive = model.IsActive;
            }

            private bool _isEditing;
            public bool IsEditing { get => _isEditing; private set { _isEditing = value; Notify(nameof(IsEditing)); } }

            private string _editedGrading = "Default";
            public string EditedGrading { get => _editedGrading; set { _editedGrading = value; Notify(nameof(EditedGrading)); } }

            private bool _editedActive;
            public bool EditedActive { get => _editedActive; set { _editedActive = value; Notify(nameof(EditedActive)); } }

            /// <summary>
            /// The first call switches on edit mode and the second call saves. Without permission
            /// the call returns quietly and the row stays in edit mode.
            /// </summary>
            public async Task ToggleEditAsync()
            {
                if (!IsEditing)
                {
                    IsEditing = true;
                }
                else
                {
                    if (!_parent._session.HasPermission("MANAGE_EXAMS")) return;
                    // The model fields are assigned before the repository call, so the update
                    // sends the edited values.
                    Model.GradingSystem = EditedGrading;
                    Model.IsActive = EditedActive;
                    try
                    {
                        await _parent._examRegRepo.UpdateExamRegistrationAsync(_parent._schoolContext.CurrentSchoolId, Model);
                        // Edit mode is left only after the update succeeds; if the update throws,
                        // the row stays editable and the error is shown.
                        IsEditing = false;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to update: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            /// <summary>
            /// Handed to the parent, because the parent owns RegisteredExams, the confirmation
            /// prompt and the rebuild of the available list.
            /// </summary>
            public async Task DeleteAsync() => await _parent.DeleteRegisteredAsync(Model);
        }

        /// <summary>
        /// Always rebuilt as a whole by FilterAvailableExams and never edited item by item.
        /// </summary>
        public ObservableCollection<SelectableExam> AvailableExams { get; } = new ObservableCollection<SelectableExam>();
        public ObservableCollection<EditableExamRegistration> RegisteredExams { get; } = new ObservableCollection<EditableExamRegistration>();
        public ObservableCollection<Session> Sessions { get; } = new ObservableCollection<Session>();

        private Session? _selectedSession;
        public Session? SelectedSession
        {
            get => _selectedSession;
            // Changing the session rebuilds AvailableExams, so ticks and grading choices in the
            // old list are discarded.
            set { SetField(ref _selectedSession, value); FilterAvailableExams(); }
        }

        public ICommand RegisterSelectedCommand { get; }
        public ICommand ToggleEditCommand { get; }
        public ICommand DeleteEditableCommand { get; }
        public ICommand OpenExamFormCommand { get; }
        public ICommand OpenStandardExamsCommand { get; }

        /// <summary>
        /// Worked out on every read with no backing field, so its change notice is raised by hand:
        /// on session change, from each SelectableExam, and after registering.
        /// </summary>
        public bool CanRegisterSelected =>
            _session.HasPermission("MANAGE_EXAMS") &&
            AvailableExams.Any(e => e.IsSelected);

        public ClassDetailsExamsViewModel(
            IExaminationRepository examRepo,
            IExamRegistrationRepository examRegRepo,
            ISessionRepository sessionRepo,
            ISchoolContext schoolContext,
            IIdGenerator idGenerator,
            ISyncTracker syncTracker,
            long classId,
            IUserSessionService session)
        {
            _examRepo = examRepo ?? throw new ArgumentNullException(nameof(examRepo));
            _examRegRepo = examRegRepo ?? throw new ArgumentNullException(nameof(examRegRepo));
            _sessionRepo = sessionRepo ?? throw new ArgumentNullException(nameof(sessionRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
            _session = session ?? throw new ArgumentNullException(nameof(session));

            ClassId = classId;

            RegisterSelectedCommand = new AsyncRelayCommand(
                _ => RegisterSelectedAsync(),
                _ => CanRegisterSelected);

            // Both row commands take the row as their parameter and ignore any other value.
            ToggleEditCommand = new AsyncRelayCommand(async p =>
            {
                if (p is EditableExamRegistration er)
                    await er.ToggleEditAsync();
            });

            DeleteEditableCommand = new AsyncRelayCommand(async p =>
            {
                if (p is EditableExamRegistration er)
                    await er.DeleteAsync();
            });

            // The form opens modally, and once it closes the view reloads whatever the result was;
            // the reload is not awaited.
            OpenExamFormCommand = new RelayCommand(_ =>
            {
                var vm = new ExamFormViewModel(_sessionRepo, _examRepo, _schoolContext);
                var win = new ExamFormWindow(vm) { Owner = Application.Current?.MainWindow };
                win.ShowDialog();
                _ = LoadAsync();
            });

            OpenStandardExamsCommand = new RelayCommand(_ => OpenStandardExamsWizard());

            // Permissions can change while the view is open, so the register button's state is
            // recomputed.
            _session.SessionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(CanRegisterSelected));
                CommandManager.InvalidateRequerySuggested();
            };

            // Loading starts without being awaited, so the constructor returns before any data is
            // present.
            _ = LoadAsync();
        }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }

        public async Task LoadAsync()
        {
            IsBusy = true;
            await UiPause.LetTheWindowPaintAsync();

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId = _schoolContext.CurrentAcademicYearId;

                var sessions = await _sessionRepo.GetSessionsByYearAsync(schoolId, yearId);
                // Collections bound to the view are changed on the dispatcher. A session is chosen
                // only when none is selected, so a reload keeps the user's choice; with sessions A
                // and B on the first load, A is selected.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Sessions.Clear();
                    foreach (var s in sessions) Sessions.Add(s);
                    if (_selectedSession == null && Sessions.Any())
                        SelectedSession = Sessions[0];
                });

                // This is stored before the registration pass, which looks up names, ratios and
                // sessions in it.
                _allExaminations = await _examRepo.GetExaminationsByYearAsync(schoolId, yearId);

                var regs = await _examRegRepo.GetByClassAsync(schoolId, ClassId);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    RegisteredExams.Clear();
                    foreach (var r in regs)
                    {
                        var er = new EditableExamRegistration(r, this);
                        // Registrations are matched to their exam by ExamId.
                        var meta = _allExaminations.FirstOrDefault(e => e.Id == r.ExamId);
                        if (meta != null)
                        {
                            er.ExamName = meta.ExamName;
                            er.ExamRatio = (decimal)meta.ExamRatio;
                            er.SessionName = sessions.FirstOrDefault(s => s.Id == meta.SessionId)?.SessionName ?? string.Empty;
                        }
                        RegisteredExams.Add(er);
                    }
                    // Rebuilt after RegisteredExams is filled so that exams already registered are
                    // left out.
                    FilterAvailableExams();
                });
            }
            finally
            {
                // Cleared even when a repository call throws; the exception still reaches the
                // caller.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Starts empty, so filtering before the first load gives no rows.
        /// </summary>
        private List<Examination> _allExaminations = new List<Examination>();

        private void FilterAvailableExams()
        {
            AvailableExams.Clear();
            // With no session selected, every exam of the year is a candidate.
            var candidates = _selectedSession == null
                ? _allExaminations
                : _allExaminations.Where(e => e.SessionId == _selectedSession.Id);

            foreach (var e in candidates)
            {
                // For example, if a session has exams 1, 2 and 3 and exam 2 is registered, only
                // rows 1 and 3 appear.
                if (RegisteredExams.Any(r => r.Model.ExamId == e.Id)) continue;
                var sel = new SelectableExam
                {
                    Exam = e,
                    SessionName = Sessions.FirstOrDefault(s => s.Id == e.SessionId)?.SessionName ?? string.Empty
                };
                // Every tick or grading change re-evaluates whether the register command can run.
                sel.PropertyChanged += (_, _) =>
                {
                    OnPropertyChanged(nameof(CanRegisterSelected));
                    CommandManager.InvalidateRequerySuggested();
                };
                AvailableExams.Add(sel);
            }
        }

        private async Task RegisterSelectedAsync()
        {
            using var busy = Busy.Begin();
            // Also checked here, not only in the command's can-execute, because the command can
            // still be invoked after permission is lost.
            if (!_session.HasPermission("MANAGE_EXAMS")) return;

            var schoolId = _schoolContext.CurrentSchoolId;
            var selected = AvailableExams.Where(e => e.IsSelected).ToList();
            if (selected.Count == 0) return;

            foreach (var sel in selected)
            {
                // An exam that is already registered is unticked and skipped, so it is never
                // inserted twice.
                if (RegisteredExams.Any(r => r.Model.ExamId == sel.Exam.Id))
                {
                    sel.IsSelected = false;
                    continue;
                }

                var reg = new ExamRegistration
                {
                    SchoolId = schoolId,
                    ClassId = ClassId,
                    ExamId = sel.Exam.Id,
                    GradingSystem = sel.GradingSystem,
                    IsActive = true
                };

                // Inserts run one at a time in selection order. The same reg instance is wrapped
                // afterwards, so any key the repository sets on it is the one later edits and
                // deletes use.
                await _examRegRepo.InsertExamRegistrationAsync(schoolId, reg);

                var sessions = Sessions.ToList();
                RegisteredExams.Add(new EditableExamRegistration(reg, this)
                {
                    ExamName = sel.Exam.ExamName,
                    ExamRatio = (decimal)sel.Exam.ExamRatio,
                    SessionName = sessions.FirstOrDefault(s => s.Id == sel.Exam.SessionId)?.SessionName ?? string.Empty
                });

                sel.IsSelected = false;
            }

            // The rebuild removes the newly registered exams from the available list; the notices
            // then refresh the button now that nothing is ticked.
            FilterAvailableExams();
            OnPropertyChanged(nameof(CanRegisterSelected));
            CommandManager.InvalidateRequerySuggested();
        }

        private void OpenStandardExamsWizard()
        {
            try
            {
                // Services are resolved only when the wizard opens. A missing registration throws,
                // and the catch below turns it into a message box.
                var svc = App.Services.GetService(typeof(ZalsaRen.Windows.Services.StandardExams.IStandardExamsService))
                          as ZalsaRen.Windows.Services.StandardExams.IStandardExamsService;
                if (svc == null)
                    throw new InvalidOperationException("IStandardExamsService is not registered.");

                var loc = App.Services.GetService(typeof(ILocalizationService)) as ILocalizationService
                          ?? throw new InvalidOperationException("ILocalizationService is not registered.");

                var enrolment = App.Services.GetService(typeof(ZalsaRen.Library.Services.Academics.IQuickEnrolmentService))
                                as ZalsaRen.Library.Services.Academics.IQuickEnrolmentService
                                ?? throw new InvalidOperationException("IQuickEnrolmentService is not registered.");
                var scope = App.Services.GetService(typeof(ZalsaRen.Library.Services.Academics.ITeachingScopeService))
                            as ZalsaRen.Library.Services.Academics.ITeachingScopeService
                            ?? throw new InvalidOperationException("ITeachingScopeService is not registered.");

                var vm = new StandardExamsWizardViewModel(svc, _schoolContext, loc, ClassId, enrolment, scope, _session);
                bool createdAnything = false;
                // The reload happens only when the wizard raised ExamsCreated, which saves a round
                // trip when it is cancelled.
                vm.ExamsCreated += (_, _) => createdAnything = true;

                var dlg = new StandardExamsWizardWindow(vm)
                {
                    Owner = Application.Current?.MainWindow,
                };

                dlg.ShowDialog();

                if (createdAnything)
                    _ = LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not open the standard exams wizard: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A null registration or missing permission returns quietly, and nothing happens unless
        /// the user confirms.
        /// </summary>
        internal async Task DeleteRegisteredAsync(ExamRegistration? reg)
        {
            if (reg == null) return;
            if (!_session.HasPermission("MANAGE_EXAMS")) return;

            var dr = MessageBox.Show(
                "Remove this exam registration from the class?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (dr != MessageBoxResult.Yes) return;

            try
            {
                await _examRegRepo.DeleteExamRegistrationAsync(_schoolContext.CurrentSchoolId, reg.Id);
                // The local row is removed only after the repository delete succeeds, and is
                // matched by Id. The rebuild then lists the exam as available again if it belongs
                // to the selected session.
                var match = RegisteredExams.FirstOrDefault(r => r.Model.Id == reg.Id);
                if (match != null) RegisteredExams.Remove(match);
                FilterAvailableExams();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to delete: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
