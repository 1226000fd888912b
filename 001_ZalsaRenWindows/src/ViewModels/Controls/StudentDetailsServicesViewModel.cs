/*
 * Backs the optional-services panel for one student in one class and academic year. LoadAsync
 * reads the class's service registrations and inserts any compulsory one the student lacks. It
 * then splits the registrations: those not yet enrolled go to the selectable left list, and the
 * student's enrolments go to the right list. Enrolling inserts the selected registrations that are
 * not already enrolled. Dropping deletes the selected enrolments that allow it. Both then call
 * LoadAsync to rebuild both panels. Handlers on each enrolled row keep the drop button's
 * visibility in step with the selection.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Controls
{
    public class StudentDetailsServicesViewModel : ViewModelBase
    {
        private readonly IServiceRegistrationRepository _serviceRegRepo;
        private readonly IServiceEnrollmentRepository _enrollmentRepo;
        private readonly IServiceRepository _serviceRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly Dispatcher _dispatcher;

        // ─── Per-student identity ─────────────────────────────────────────────
        public long StudentId { get; }
        public long ClassId { get; }
        public long AcademicYearId { get; }
        public string StudentName { get; }

        // ─── Constructor ───────────────────────────────────────────────────────
        public StudentDetailsServicesViewModel(
            long studentId,
            long classId,
            long academicYearId,
            string studentName,
            IServiceRegistrationRepository serviceRegRepo,
            IServiceEnrollmentRepository enrollmentRepo,
            IServiceRepository serviceRepo,
            ISchoolContext schoolContext,
            ILocalizationService localization)
        {
            StudentId = studentId;
            ClassId = classId;
            AcademicYearId = academicYearId;
            StudentName = studentName;
            _serviceRegRepo = serviceRegRepo ?? throw new ArgumentNullException(nameof(serviceRegRepo));
            _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
            _serviceRepo = serviceRepo ?? throw new ArgumentNullException(nameof(serviceRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            // Captured from the constructing thread, so the panels are rebuilt on it after awaits;
            // the view-model must be created on the UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // Enrolling is allowed whenever the panel is idle; an empty selection is reported by
            // EnrollSelectedAsync rather than blocked here.
            EnrollSelectedCommand = new AsyncRelayCommand(
                _ => EnrollSelectedAsync(),
                _ => !IsBusy);

            // Dropping also needs ShowDropButton, which is true only while some enrolled row is
            // both selected and droppable.
            DropSelectedCommand = new AsyncRelayCommand(
                _ => DropSelectedAsync(),
                _ => !IsBusy && ShowDropButton);

            // Select-all is a plain command with no busy check; it only changes selection flags in
            // memory.
            SelectAllServicesCommand = new RelayCommand(_ => ToggleSelectAll());

            StatusMessage = _localization.Translate("SDS_Status_Ready", "Ready.");
        }

        // ─── State ────────────────────────────────────────────────────────────
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        private bool _hasError;
        public bool HasError
        {
            get => _hasError;
            private set => SetField(ref _hasError, value);
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetField(ref _errorMessage, value);
        }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        // ─── Observable Lists ─────────────────────────────────────────────────
        public ObservableCollection<EnrollableServiceRowViewModel> AvailableServices { get; }
            = new ObservableCollection<EnrollableServiceRowViewModel>();

        public ObservableCollection<EnrolledServiceRowViewModel> EnrolledServices { get; }
            = new ObservableCollection<EnrolledServiceRowViewModel>();

        private string _enrolledCountLabel = string.Empty;
        public string EnrolledCountLabel
        {
            get => _enrolledCountLabel;
            private set => SetField(ref _enrolledCountLabel, value);
        }

        // ─── Panel show/hide ─────────────────────────────────────────────────
        private bool _showDropButton;
        public bool ShowDropButton
        {
            get => _showDropButton;
            private set => SetField(ref _showDropButton, value);
        }

        private bool _allSelected;
        public bool AllSelected
        {
            get => _allSelected;
            private set => SetField(ref _allSelected, value);
        }

        // ─── Helpers ─────────────────────────────────────────────────────────
        public bool LeftIsEmpty => AvailableServices.Count == 0;
        public bool RightIsEmpty => EnrolledServices.Count == 0;

        // ─── Commands ─────────────────────────────────────────────────────────
        public ICommand EnrollSelectedCommand { get; }
        public ICommand DropSelectedCommand { get; }
        public ICommand SelectAllServicesCommand { get; }

        // ─── Load ─────────────────────────────────────────────────────────────
        public async Task LoadAsync()
        {
            IsBusy = true;
            ClearError();
            StatusMessage = _localization.Translate("SDS_Status_Loading", "Loading...");

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;

                // 1. All registrations for the class
                var classServices = await _serviceRegRepo.GetByClassAsync(schoolId, ClassId, AcademicYearId);

                // 2. Already-enrolled registration IDs for this student
                var enrolledIds = await _enrollmentRepo.GetEnrolledRegistrationIdsAsync(
                    schoolId, AcademicYearId, ClassId, StudentId);

                // 3. Auto-enroll compulsory services not yet enrolled
                var toEnroll = classServices
                    .Where(s => s.IsCompulsory && !enrolledIds.Contains(s.Id))
                    .ToList();

                // Opening the panel can write to the database, because missing compulsory
                // registrations are inserted here. The enrolled ids are then re-read so the split
                // below treats them as enrolled. For example, if the class has compulsory A and B
                // and only A is enrolled, B is inserted and both are shown on the right.
                if (toEnroll.Count > 0)
                {
                    var newRows = toEnroll.Select(s => new ServiceEnrollment
                    {
                        SchoolId = schoolId,
                        AcademicYearId = AcademicYearId,
                        ClassId = ClassId,
                        StudentId = StudentId,
                        ServiceRegistrationId = s.Id
                    }).ToList();

                    await _enrollmentRepo.BatchInsertAsync(schoolId, newRows);
                    enrolledIds = await _enrollmentRepo.GetEnrolledRegistrationIdsAsync(
                        schoolId, AcademicYearId, ClassId, StudentId);
                }

                // 4. Build service name/description map
                var allServices = await _serviceRepo.GetServicesBySchoolAsync(schoolId);
                // Keyed by service Id. ToDictionary throws on a duplicate Id, and that exception
                // ends up in the catch.
                var serviceMap = allServices.ToDictionary(s => s.Id);

                // 5. Populate left panel (ONLY not-yet-enrolled)
                _dispatcher.Invoke(() =>
                {
                    // Runs synchronously on the dispatcher and skips every enrolled registration.
                    // A registration whose ServiceId is not in the map gets the placeholder name
                    // and a null description.
                    AvailableServices.Clear();
                    foreach (var reg in classServices)
                    {
                        if (enrolledIds.Contains(reg.Id)) continue;

                        serviceMap.TryGetValue(reg.ServiceId, out var svc);
                        var row = new EnrollableServiceRowViewModel(
                            reg,
                            svc?.ServiceName ?? "(unknown service)",
                            svc?.Description);

                        AvailableServices.Add(row);
                    }
                    // The rows were replaced, so the select-all flag restarts at false and the
                    // next toggle selects.
                    AllSelected = false;
                    OnPropertyChanged(nameof(LeftIsEmpty));
                });

                // 6. Populate right panel (already-enrolled)
                await RefreshEnrolledPanelAsync(schoolId);
            }
            catch (Exception ex)
            {
                // Any failure during the load, including the compulsory insert, is shown as the
                // error; finally still clears busy.
                SetError(ex.Message);
            }
            finally
            {
                IsBusy = false;
                StatusMessage = _localization.Translate("SDS_Status_Ready", "Ready.");
            }
        }

        // ─── Enroll ───────────────────────────────────────────────────────────
        private async Task EnrollSelectedAsync()
        {
            ClearError();
            var schoolId = _schoolContext.CurrentSchoolId;

            // The selection comes from each available row's IsSelected flag, not from a single
            // selected item.
            var selected = AvailableServices.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
            {
                SetError(_localization.Translate("SDS_No_Selection", "Please select at least one service."));
                return;
            }

            IsBusy = true;
            StatusMessage = _localization.Translate("SDS_Status_Saving", "Enrolling...");

            try
            {
                var rows = new List<ServiceEnrollment>();
                foreach (var row in selected)
                {
                    // Each selected registration is checked one at a time, so one already enrolled
                    // is skipped instead of being inserted twice. If every one is skipped, nothing
                    // is written, but the panels still reload.
                    var exists = await _enrollmentRepo.IsEnrolledAsync(
                        schoolId, StudentId, row.ServiceRegistrationId);
                    if (!exists)
                    {
                        rows.Add(new ServiceEnrollment
                        {
                            SchoolId = schoolId,
                            AcademicYearId = AcademicYearId,
                            ClassId = ClassId,
                            StudentId = StudentId,
                            ServiceRegistrationId = row.ServiceRegistrationId
                        });
                    }
                }

                if (rows.Count > 0)
                    await _enrollmentRepo.BatchInsertAsync(schoolId, rows);

                // Rebuilding through LoadAsync moves the newly enrolled rows to the right panel.
                // LoadAsync catches its own errors, so a failed reload is reported there and not
                // by this catch.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SetError(ex.Message);
            }
            finally
            {
                IsBusy = false;
                StatusMessage = _localization.Translate("SDS_Status_Ready", "Ready.");
            }
        }

        // ─── Drop ─────────────────────────────────────────────────────────────
        private async Task DropSelectedAsync()
        {
            ClearError();
            var schoolId = _schoolContext.CurrentSchoolId;

            // Only rows that are both selected and droppable are taken, by their enrolment Id.
            // With none, the method returns without a message.
            var toDrop = EnrolledServices
                .Where(s => s.IsSelected && s.CanDrop)
                .Select(s => s.Id)
                .ToList();

            if (toDrop.Count == 0)
                return;

            IsBusy = true;
            StatusMessage = _localization.Translate("SDS_Status_Dropping", "Dropping services...");

            try
            {
                // All chosen enrolments are deleted in one batch, and the full reload then returns
                // their registrations to the left panel.
                await _enrollmentRepo.BatchDeleteAsync(schoolId, toDrop);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SetError(ex.Message);
            }
            finally
            {
                IsBusy = false;
                StatusMessage = _localization.Translate("SDS_Status_Ready", "Ready.");
            }
        }

        // ─── Select All ───────────────────────────────────────────────────────
        private void ToggleSelectAll()
        {
            // The next state comes from AllSelected, not from the rows themselves, and rows whose
            // CanToggle is false keep their current flag. For example, after a load AllSelected is
            // false, so the first call selects every toggleable row and sets the flag to true.
            bool desired = !AllSelected;
            foreach (var row in AvailableServices.Where(r => r.CanToggle))
                row.IsSelected = desired;
            AllSelected = desired;
        }

        // ─── Internal helpers ─────────────────────────────────────────────────
        private async Task RefreshEnrolledPanelAsync(long schoolId)
        {
            var details = await _enrollmentRepo.GetEnrolledDetailAsync(
                schoolId, AcademicYearId, ClassId, StudentId);

            // Subscribe first so the handler is wired before rows are added
            var rows = details.Select(d =>
            {
                var row = new EnrolledServiceRowViewModel(d);
                // Any property change on any row recomputes ShowDropButton across the whole
                // enrolled list.
                row.PropertyChanged += (_, _) =>
                    ShowDropButton = EnrolledServices.Any(s => s.IsSelected && s.CanDrop);
                return row;
            }).ToList();

            _dispatcher.Invoke(() =>
            {
                EnrolledServices.Clear();
                foreach (var r in rows) EnrolledServices.Add(r);
                // Reset because the replacement rows have raised no change yet, so the drop button
                // stays hidden until a droppable row is selected.
                ShowDropButton = false;
                // The label counts all enrolled rows, droppable or not.
                EnrolledCountLabel = string.Format(
                    _localization.Translate("SDS_EnrolledCount", "{0} service(s) enrolled"),
                    EnrolledServices.Count);
                OnPropertyChanged(nameof(RightIsEmpty));
            });
        }

        private void ClearError()
        {
            HasError = false;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// A null or empty message leaves HasError false, so only real text shows the error.
        /// </summary>
        private void SetError(string message)
        {
            ErrorMessage = message;
            HasError = !string.IsNullOrEmpty(message);
        }
    }
}
