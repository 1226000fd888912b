/*
 * A four-step wizard view model that takes a child's details and class and registers the child.
 * Choosing a class loads that class's active subjects, its assessments and its fees. On apply it
 * inserts the student together with their class registration, then batch-inserts mark rows for the
 * chosen assessments. `Step` decides which page is shown, and `InitializeAsync` must run first to
 * fill the class list. After a successful apply it raises `StudentEnrolled`, then
 * `CollectFeesRequested` if asked for, then `CloseRequested(true)`; every setter raises change
 * notifications for the derived properties the pages bind to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public sealed class StudentEnrolmentWizardViewModel : ViewModelBase
    {
        private readonly IStudentRepository _students;
        private readonly IStudentCodeGenerator _codes;
        private readonly IIdGenerator _ids;
        private readonly IClassRepository _classes;
        private readonly ISubjectRegistrationRepository _subjectRegistrations;
        private readonly IExamRegistrationRepository _examRegistrations;
        private readonly ICourseEnrollmentRepository _enrolments;
        private readonly ISchoolFeeRepository _schoolFees;
        private readonly IFeeRepository _fees;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;

        /// <summary>
        /// Current wizard page, kept within 0 to 3 by the clamp in the `Step` setter.
        /// </summary>
        private int _step;
        private string? _selectedGender;
        private DateTime? _dateOfBirth;
        private ClassesWithOptions? _selectedClass;
        private bool _collectFeesAfter;
        private bool _isBusy;
        private string? _errorMessage;
        private string? _statusMessage;
        private Student? _savedStudent;
        private long _savedClassId;

        /// <summary>
        /// Raised only after the student and any mark rows have been saved.
        /// </summary>
        public event EventHandler? StudentEnrolled;
        /// <summary>
        /// Raised only when `CollectFeesAfter` is set, carrying the new student's id, class id and
        /// code.
        /// </summary>
        public event EventHandler<CollectFrom>? CollectFeesRequested;
        /// <summary>
        /// The bool is true after a successful apply and false when the user closes the wizard.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        public StudentEnrolmentWizardViewModel(
            IStudentRepository students,
            IStudentCodeGenerator codes,
            IIdGenerator ids,
            IClassRepository classes,
            ISubjectRegistrationRepository subjectRegistrations,
            IExamRegistrationRepository examRegistrations,
            ICourseEnrollmentRepository enrolments,
            ISchoolFeeRepository schoolFees,
            IFeeRepository fees,
            ISchoolContext schoolContext,
            ILocalizationService localization)
        {
            _students = students ?? throw new ArgumentNullException(nameof(students));
            _codes = codes ?? throw new ArgumentNullException(nameof(codes));
            _ids = ids ?? throw new ArgumentNullException(nameof(ids));
            _classes = classes ?? throw new ArgumentNullException(nameof(classes));
            _subjectRegistrations = subjectRegistrations ?? throw new ArgumentNullException(nameof(subjectRegistrations));
            _examRegistrations = examRegistrations ?? throw new ArgumentNullException(nameof(examRegistrations));
            _enrolments = enrolments ?? throw new ArgumentNullException(nameof(enrolments));
            _schoolFees = schoolFees ?? throw new ArgumentNullException(nameof(schoolFees));
            _fees = fees ?? throw new ArgumentNullException(nameof(fees));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));

            // Next and Back only change `Step`; their CanExecute reads `CanGoNext` and
            // `CanGoBack`, which `RaiseStepChanged` re-announces.
            NextCommand = new RelayCommand(_ => Step++, _ => CanGoNext);
            BackCommand = new RelayCommand(_ => Step--, _ => CanGoBack);
            ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => CanApply);
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
            SelectAllExamsCommand = new RelayCommand(_ => SetAllExams(true));
            DeselectAllExamsCommand = new RelayCommand(_ => SetAllExams(false));
            // The help service is looked up at click time; if none is registered, the
            // null-conditional makes the click do nothing.
            OpenHelpCommand = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.student-enrolment-wizard"));
        }

        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand SelectAllExamsCommand { get; }
        public ICommand DeselectAllExamsCommand { get; }
        public ICommand OpenHelpCommand { get; }

        // ---- steps ----------------------------------------------------------

        /// <summary>0 child, 1 classwork, 2 fees, 3 confirm.</summary>
        public int Step
        {
            get => _step;
            private set
            {
                // `SetFieldChanged` returns false when the clamped value equals the current one.
                // For example, `Step++` at 3 clamps back to 3, so no notifications fire.
                if (!SetFieldChanged(ref _step, Math.Clamp(value, 0, 3))) return;
                OnPropertyChanged(nameof(IsChildStep));
                OnPropertyChanged(nameof(IsAssessmentStep));
                OnPropertyChanged(nameof(IsFeeStep));
                OnPropertyChanged(nameof(IsConfirmStep));
                // `PlanSummary` is re-raised so the confirm page shows current text whenever the
                // page changes.
                OnPropertyChanged(nameof(PlanSummary));
                RaiseStepChanged();
            }
        }

        public bool IsChildStep => _step == 0;
        public bool IsAssessmentStep => _step == 1;
        public bool IsFeeStep => _step == 2;
        public bool IsConfirmStep => _step == 3;

        /// <summary>
        /// On step 0, Next needs `HasChild`: with first name "Ada" but no gender, Next stays
        /// disabled. From step 1 onwards, only `IsBusy` and the upper bound matter.
        /// </summary>
        public bool CanGoNext => !IsBusy && _step < 3 && (_step != 0 || HasChild);
        public bool CanGoBack => !IsBusy && _step > 0;
        /// <summary>
        /// Apply is only offered on the confirm page, and only while no load or save is running.
        /// </summary>
        public bool CanApply => !IsBusy && IsConfirmStep && HasChild;

        private void RaiseStepChanged()
        {
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanApply));
            // Asks WPF to re-query command availability, so the buttons enable or disable without
            // waiting for user input.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        // ---- step 0: the child ----------------------------------------------

        private string _firstName = string.Empty;
        /// <summary>
        /// Raises the step properties because `HasChild` depends on the first name. `LastName` does
        /// not, because `HasChild` ignores it.
        /// </summary>
        public string FirstName { get => _firstName; set { SetField(ref _firstName, value ?? string.Empty); OnPropertyChanged(nameof(ChildSummary)); RaiseStepChanged(); } }

        private string _lastName = string.Empty;
        public string LastName { get => _lastName; set { SetField(ref _lastName, value ?? string.Empty); OnPropertyChanged(nameof(ChildSummary)); } }

        public IReadOnlyList<string> GenderChoices { get; } = new[] { "Male", "Female" };
        /// <summary>
        /// Gender is part of `HasChild`, so changing it can enable or disable Next.
        /// </summary>
        public string? SelectedGender { get => _selectedGender; set { SetField(ref _selectedGender, value); RaiseStepChanged(); } }

        public DateTime? DateOfBirth { get => _dateOfBirth; set => SetField(ref _dateOfBirth, value); }

        private string _placeOfBirth = string.Empty;
        public string PlaceOfBirth { get => _placeOfBirth; set => SetField(ref _placeOfBirth, value ?? string.Empty); }

        private string _govUniqueIdentifier = string.Empty;
        public string GovUniqueIdentifier { get => _govUniqueIdentifier; set => SetField(ref _govUniqueIdentifier, value ?? string.Empty); }

        private string _address = string.Empty;
        public string Address { get => _address; set => SetField(ref _address, value ?? string.Empty); }

        public ObservableRangeCollection<ClassesWithOptions> Classes { get; } = new();

        public ClassesWithOptions? SelectedClass
        {
            get => _selectedClass;
            set
            {
                // Returns early on an unchanged selection, so re-selecting the same class does not
                // reload it.
                if (!SetFieldChanged(ref _selectedClass, value)) return;
                OnPropertyChanged(nameof(ChildSummary));
                RaiseStepChanged();
                // The load is started without awaiting. Its own catch turns failures into
                // `ErrorMessage`.
                _ = LoadForClassAsync();
            }
        }

        /// <summary>
        /// A child counts as entered once there is a non-blank first name, a gender and a class.
        /// </summary>
        public bool HasChild => !string.IsNullOrWhiteSpace(_firstName) && !string.IsNullOrWhiteSpace(_selectedGender) && _selectedClass != null;

        /// <summary>
        /// Example: first name "Ada ", empty last name and class "P1" give "Ada (P1)"; the inner
        /// `Trim` removes the trailing space left by the empty last name.
        /// </summary>
        public string ChildSummary => HasChild ? $"{_firstName.Trim()} {_lastName.Trim()}".Trim() + $" ({_selectedClass!.ClassName})" : string.Empty;

        // ---- step 1: the class's assessments --------------------------------

        /// <summary>The class's registered subjects — each one a row to enter a mark against.</summary>
        private List<SubjectRegistrationDetailDto> _classSubjects = new();
        public int ClassSubjectCount => _classSubjects.Count;

        public ObservableRangeCollection<EnrolmentExamRow> Exams { get; } = new();
        /// <summary>
        /// Recounted on every read from the rows' current `IsSelected` flags.
        /// </summary>
        public int SelectedExamCount => Exams.Count(e => e.IsSelected);
        /// <summary>
        /// Example: 3 selected assessments across 5 active subjects give 15 mark rows.
        /// </summary>
        public int EnrolmentRowCount => SelectedExamCount * ClassSubjectCount;
        public bool HasExams => Exams.Count > 0;
        /// <summary>
        /// Stays false while no class is chosen, so the empty-subjects notice only appears for a
        /// chosen class.
        /// </summary>
        public bool ClassHasNoSubjects => _selectedClass != null && _classSubjects.Count == 0;

        private void SetAllExams(bool selected)
        {
            // `RaiseExamsChanged` runs once after the loop so the counts and plan reflect the new
            // selection.
            foreach (var e in Exams) e.IsSelected = selected;
            RaiseExamsChanged();
        }

        private void RaiseExamsChanged()
        {
            OnPropertyChanged(nameof(SelectedExamCount));
            OnPropertyChanged(nameof(EnrolmentRowCount));
            OnPropertyChanged(nameof(PlanSummary));
        }

        // ---- step 2: the class's fees ---------------------------------------

        public ObservableRangeCollection<EnrolmentChargeRow> Charges { get; } = new();
        /// <summary>
        /// Sums the `long` amounts of the currently loaded charges. With no charges, both totals
        /// are 0.
        /// </summary>
        public long CompulsoryTotal => Charges.Where(c => c.IsCompulsory).Sum(c => c.Amount);
        public long OptionalTotal => Charges.Where(c => !c.IsCompulsory).Sum(c => c.Amount);
        public bool ClassHasNoFees => _selectedClass != null && Charges.Count == 0;

        /// <summary>
        /// Only affects the plan text and whether `CollectFeesRequested` is raised after apply.
        /// </summary>
        public bool CollectFeesAfter { get => _collectFeesAfter; set { SetField(ref _collectFeesAfter, value); OnPropertyChanged(nameof(PlanSummary)); } }

        // ---- step 3: confirm ------------------------------------------------

        public string PlanSummary
        {
            get
            {
                // The summary stays empty until the child is complete.
                if (!HasChild) return string.Empty;
                var lines = new List<string>
                {
                    string.Format(_localization.Translate(
                        "StudentWizard_Plan_Register",
                        "Register {0} and put them on {1}'s roll."),
                        $"{_firstName.Trim()} {_lastName.Trim()}".Trim(), _selectedClass!.ClassName),
                };

                // One of three lines is chosen. It is the enrolment count when there are mark
                // rows, the no-subjects note when the class has no active subjects, or otherwise
                // the no-assessment note because every assessment was deselected or none exists.
                if (EnrolmentRowCount > 0)
                    lines.Add(string.Format(_localization.Translate(
                        "StudentWizard_Plan_Enrol",
                        "Enrol them on {0} assessment(s) across {1} subject(s), which is {2} mark row(s)."),
                        SelectedExamCount, ClassSubjectCount, EnrolmentRowCount));
                else if (ClassSubjectCount == 0)
                    lines.Add(_localization.Translate("StudentWizard_Plan_NoSubjects",
                        "This class has no subjects registered, so there is nothing to enrol them on and no mark can be entered for them."));
                else
                    lines.Add(_localization.Translate("StudentWizard_Plan_NoExams",
                        "No assessment chosen: no mark can be entered for them until they are enrolled on one."));

                // The no-fees line is chosen whenever the compulsory total is 0, including for a
                // class that has only optional charges.
                lines.Add(CompulsoryTotal > 0
                    ? string.Format(_localization.Translate("StudentWizard_Plan_Owes", "They will owe {0} compulsory for this class."), CompulsoryTotal)
                    : _localization.Translate("StudentWizard_Plan_NoFees", "This class has no fees set, so nothing can be collected for them."));

                // A line is added only when collection was requested. The plan therefore has three
                // or four lines.
                if (_collectFeesAfter)
                    lines.Add(_localization.Translate("StudentWizard_Plan_Collect", "Open the fee window afterwards to take their first payment."));

                return string.Join(Environment.NewLine, lines);
            }
        }

        // ---- busy / errors --------------------------------------------------

        public bool IsBusy { get => _isBusy; private set { SetField(ref _isBusy, value); RaiseStepChanged(); } }
        /// <summary>
        /// `HasError` is derived from the message, so it is re-raised alongside it.
        /// </summary>
        public string? ErrorMessage { get => _errorMessage; private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(_errorMessage);
        public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

        // ---- load -----------------------------------------------------------

        public async Task InitializeAsync()
        {
            IsBusy = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                // The repository call runs off the UI thread. Only active classes are kept,
                // ordered by class code regardless of case.
                var classes = await Task.Run(() => _classes.GetAllClassesWithOptionsAsync(schoolId));
                Classes.ReplaceAll(classes.Where(c => c.IsActive).OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase).ToList());
            }
            catch (Exception ex)
            {
                // The failure is shown in place of the list. `Classes` keeps whatever it held
                // before.
                ErrorMessage = string.Format(_localization.Translate("StudentWizard_Error_Load", "Could not load the school's classes: {0}"), ex.Message);
            }
            finally { IsBusy = false; }
        }

        private async Task LoadForClassAsync()
        {
            // The selection is captured up front so results can be matched to the class they were
            // read for after the awaits.
            var chosen = _selectedClass;
            if (chosen is null) return;

            IsBusy = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId = _schoolContext.CurrentAcademicYearId;

                // The four reads run one after another inside a single background task, all for
                // the captured class, the current school and, for fees, the current academic year.
                var (subjects, exams, charged, fees) = await Task.Run(async () =>
                {
                    var s = await _subjectRegistrations.GetByClassDetailAsync(schoolId, chosen.ClassId);
                    var e = await _examRegistrations.GetExamPickerItemsAsync(schoolId, chosen.ClassId);
                    var c = await _schoolFees.GetByClassAsync(schoolId, chosen.ClassId, yearId);
                    var f = await _fees.GetFeesBySchoolAsync(schoolId);
                    return (s, e, c, f);
                });

                // If the user picked another class while this load was running, these results are
                // dropped and that class's own load fills the lists. The `finally` still clears
                // `IsBusy`.
                if (!ReferenceEquals(_selectedClass, chosen)) return;

                // Only active subjects are kept. They set `ClassSubjectCount` and are the subjects
                // that mark rows are built for.
                _classSubjects = subjects.Where(s => s.IsActive).ToList();

                // Picker items with no `ExamId` are skipped. Every row starts selected, and each
                // row's `SelectionChanged` refreshes the counts and the plan.
                Exams.ReplaceAll(exams.Where(e => e.ExamId.HasValue).Select(e =>
                {
                    var row = new EnrolmentExamRow(e.ExamId!.Value, e.DisplayName) { IsSelected = true };
                    row.SelectionChanged += (_, _) => RaiseExamsChanged();
                    return row;
                }).ToList());

                // `ToDictionary` throws on a duplicate fee id, which the catch reports as a load
                // error. A charge whose fee id has no match gets an empty name.
                var feeNames = fees.ToDictionary(f => f.Id, f => f.FeeName);
                Charges.ReplaceAll(charged.Select(f =>
                    new EnrolmentChargeRow(feeNames.TryGetValue(f.FeeId, out var n) ? n : string.Empty, f.FeeAmount, f.IsCompulsory)).ToList());

                // These derived properties have no setter of their own, so the new lists are
                // announced here.
                OnPropertyChanged(nameof(ClassSubjectCount));
                OnPropertyChanged(nameof(HasExams));
                OnPropertyChanged(nameof(ClassHasNoSubjects));
                OnPropertyChanged(nameof(ClassHasNoFees));
                OnPropertyChanged(nameof(CompulsoryTotal));
                OnPropertyChanged(nameof(OptionalTotal));
                RaiseExamsChanged();
            }
            catch (Exception ex)
            {
                ErrorMessage = string.Format(_localization.Translate("StudentWizard_Error_LoadClass", "Could not read that class: {0}"), ex.Message);
                if (ReferenceEquals(_selectedClass, chosen))
                {
                    _classSubjects = new();
                    Exams.Clear();
                    Charges.Clear();
                    OnPropertyChanged(nameof(ClassSubjectCount));
                    OnPropertyChanged(nameof(HasExams));
                    OnPropertyChanged(nameof(ClassHasNoSubjects));
                    OnPropertyChanged(nameof(ClassHasNoFees));
                    OnPropertyChanged(nameof(CompulsoryTotal));
                    OnPropertyChanged(nameof(OptionalTotal));
                    RaiseExamsChanged();
                }
            }
            finally { IsBusy = false; }
        }

        // ---- apply ----------------------------------------------------------

        internal static List<CourseEnrollment> EnrolmentsFor(long schoolId, long academicYearId, long classId,
            Student student, IReadOnlyList<SubjectRegistrationDetailDto> classSubjects,
            IEnumerable<EnrolmentExamRow> exams) =>
            EnrollmentDetailsViewModel.Rows(schoolId, academicYearId, classId,
                new[] { new EnrollmentDetailsViewModel.SelectableStudentVm(student) },
                classSubjects.Select(s => new EnrollmentDetailsViewModel.SubjectWithTeacherVm(s)).ToList(),
                exams.Where(e => e.IsSelected).Select(e => new EnrollmentDetailsViewModel.SelectableExamVm(e.ExamId, e.DisplayName)).ToList());

        private async Task ApplyAsync()
        {
            // Re-checks `CanApply` because the command can be executed even when its CanExecute is
            // stale.
            if (!CanApply) return;
            IsBusy = true;
            ErrorMessage = null;
            StatusMessage = null;

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId = _schoolContext.CurrentAcademicYearId;
                // The class id is read once so the registration, the mark rows and the fee request
                // all use the same class.
                var classId = _savedStudent != null ? _savedClassId : _selectedClass!.ClassId;

                // The id and code are awaited before the insert. A blank last name and blank
                // optional fields become null, a null result from `Genders.Store` falls back to
                // "Male", and the time is stripped from the birth date.
                var student = _savedStudent ?? new Student
                {
                    Id = await _ids.NextIdAsync("students", schoolId),
                    SchoolId = schoolId,
                    StudentCode = await _codes.GenerateAsync(),
                    FirstName = _firstName.Trim(),
                    LastName = string.IsNullOrWhiteSpace(_lastName) ? null : _lastName.Trim(),
                    Gender = Genders.Store(_selectedGender) ?? "Male",
                    DateOfBirth = _dateOfBirth?.Date,
                    PlaceOfBirth = NullIfBlank(_placeOfBirth),
                    GovUniqueIdentifier = NullIfBlank(_govUniqueIdentifier),
                    Address = NullIfBlank(_address),
                    IsActive = true,
                };

                // Student and registration together, so nobody is left on the roll without
                // a registration against it (or registered without a student record).
                if (_savedStudent is null)
                {
                    await _students.InsertStudentWithRegistrationAsync(schoolId, yearId, classId, student);
                    _savedStudent = student;
                    _savedClassId = classId;
                }

                // Rows are built only from the active subjects and the assessments still selected.
                var enrolments = EnrolmentsFor(schoolId, yearId, classId, student, _classSubjects, Exams);
                // With no rows, the batch call is skipped and 0 is reported. Otherwise `added` is
                // whatever `BatchInsertAsync` returns.
                var added = enrolments.Count == 0 ? 0 : await _enrolments.BatchInsertAsync(schoolId, enrolments, null);

                // Example: "Ada registered as <code>, with 15 mark row(s)."
                StatusMessage = string.Format(_localization.Translate("StudentWizard_Result", "{0} registered as {1}, with {2} mark row(s)."), student.FirstName, student.StudentCode, added);
                StudentEnrolled?.Invoke(this, EventArgs.Empty);
                if (_collectFeesAfter) CollectFeesRequested?.Invoke(this, new CollectFrom(student.Id, classId, student.StudentCode));
                // The success close is raised last, after the enrolled and fee-collection events.
                CloseRequested?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                // Any failure, whether in generating the id or code, inserting the student or
                // inserting the mark rows, is shown here and the wizard stays open.
                ErrorMessage = string.Format(_localization.Translate("StudentWizard_Error_Apply", "Could not finish registering the child: {0}"), ex.Message);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Example: "  Lagos " becomes "Lagos", while "   " or null become null.
        /// </summary>
        private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>
        /// Carries what the fee window needs to start collecting for the new student.
        /// </summary>
        public sealed record CollectFrom(long StudentId, long ClassId, string StudentCode);
    }
}
