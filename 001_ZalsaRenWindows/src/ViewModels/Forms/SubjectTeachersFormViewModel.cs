/*
 * Manages the teachers of one subject registration in one class. The constructor starts LoadAsync,
 * which fetches the current assignments and all school employees, flags those already assigned and
 * fills the searchable pick list. Add and remove write through the subject-teacher repository and
 * then reload everything, so both lists reflect the store rather than local edits. IsBusy disables
 * those commands while work runs, and failures are shown through ErrorMessage instead of being
 * thrown. Quick add opens a modal employee form and pre-selects the new employee.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public class SubjectTeachersFormViewModel : ViewModelBase
    {
        private readonly ISubjectTeacherRepository _teacherRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserRepository _userRepo;
        private readonly IEmployeeRepository _employeeRepo;
        private readonly IIdGenerator _idGenerator;

        public long SubjectRegistrationId { get; }
        public string SubjectTitle    { get; }
        public string SubjectCode     { get; }
        public long ClassId           { get; }
        public long AcademicYearId    { get; }

        public ObservableCollection<AssignedTeacherRow> AssignedTeachers { get; } = new();
        public ObservableCollection<SelectableEmployee> FilteredEmployees { get; } = new();

        /// <summary>
        /// Unfiltered source for FilteredEmployees. Both collections hold the same
        /// SelectableEmployee instances, so a selection made in the filtered view is also set here.
        /// </summary>
        private List<SelectableEmployee> _allEmployees = new();

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null is treated as empty, and an unchanged value returns early so the list is
                // not rebuilt.
                if (_searchText == (value ?? string.Empty)) return;
                _searchText = value ?? string.Empty;
                OnPropertyChanged(nameof(SearchText));
                ApplyFilter();
            }
        }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }

        private string? _errorMessage;
        /// <summary>
        /// HasError is derived from ErrorMessage, so it is notified together with it.
        /// </summary>
        public string? ErrorMessage { get => _errorMessage; set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        public ICommand AddSelectedCommand   { get; }
        public ICommand RemoveTeacherCommand { get; }
        public ICommand AddEmployeeCommand   { get; }
        public ICommand CloseCommand         { get; }
        public ICommand OpenHelpCommand      { get; }

        public event EventHandler? CloseRequested;

        public SubjectTeachersFormViewModel(
            ISubjectTeacherRepository teacherRepo,
            ISchoolContext schoolContext,
            IUserRepository userRepo,
            IEmployeeRepository employeeRepo,
            IIdGenerator idGenerator,
            long subjectRegistrationId,
            string subjectTitle,
            string subjectCode,
            long classId,
            long academicYearId)
        {
            _teacherRepo    = teacherRepo    ?? throw new ArgumentNullException(nameof(teacherRepo));
            _schoolContext  = schoolContext  ?? throw new ArgumentNullException(nameof(schoolContext));
            _userRepo       = userRepo       ?? throw new ArgumentNullException(nameof(userRepo));
            _employeeRepo   = employeeRepo   ?? throw new ArgumentNullException(nameof(employeeRepo));
            _idGenerator    = idGenerator    ?? throw new ArgumentNullException(nameof(idGenerator));
            SubjectRegistrationId = subjectRegistrationId;
            SubjectTitle          = subjectTitle;
            SubjectCode           = subjectCode;
            ClassId               = classId;
            AcademicYearId        = academicYearId;

            // Add and remove are refused while a load or write is in progress.
            AddSelectedCommand   = new AsyncRelayCommand(_ => AddSelectedAsync(), _ => !_isBusy);
            RemoveTeacherCommand = new AsyncRelayCommand(p => RemoveAsync(p as AssignedTeacherRow), _ => !_isBusy);
            AddEmployeeCommand   = new RelayCommand(_ => OpenQuickAddEmployee());
            CloseCommand         = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
            OpenHelpCommand      = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)
                    ?.OpenTo("forms.subject-teachers"));

            // Loading starts from the constructor without being awaited; its failures surface
            // through ErrorMessage.
            _ = LoadAsync();
        }

        public async Task LoadAsync()
        {
            IsBusy = true;
            ErrorMessage = null;
            // Yields before querying so the window can paint first.
            await ZalsaRen.Windows.Infrastructure.UiPause.LetTheWindowPaintAsync();
            try
            {
                long schoolId = _schoolContext.CurrentSchoolId;
                var assigned = await _teacherRepo.GetByRegistrationIdAsync(schoolId, SubjectRegistrationId);
                var allEmps  = await _teacherRepo.GetEmployeesAsync(schoolId);

                // A set of assigned employee ids, used to flag matching employees in the pick
                // list.
                var assignedIds = assigned.Select(a => a.EmployeeId).ToHashSet();

                AssignedTeachers.Clear();
                foreach (var a in assigned)
                    AssignedTeachers.Add(new AssignedTeacherRow(a.Id, a.EmployeeId, a.FullName, a.Email));

                // The source list is replaced as a whole, so every load resets all selections.
                _allEmployees = allEmps.Select(e => new SelectableEmployee(e)
                {
                    IsAlreadyAssigned = assignedIds.Contains(e.EmployeeId)
                }).ToList();

                ApplyFilter();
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

        private void ApplyFilter()
        {
            // The query is trimmed, so " ann " matches like "ann". An employee with a null email
            // matches on name only.
            var q = _searchText.Trim();
            var filtered = string.IsNullOrEmpty(q)
                ? _allEmployees
                : _allEmployees.Where(e =>
                    e.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (e.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));

            // The observable list is refilled item by item from the current source list.
            FilteredEmployees.Clear();
            foreach (var e in filtered) FilteredEmployees.Add(e);
        }

        private async Task AddSelectedAsync()
        {
            // Only visible selections count, so employees ticked but hidden by the search are
            // ignored, as are those already assigned.
            var selected = FilteredEmployees.Where(e => e.IsSelected && !e.IsAlreadyAssigned).ToList();
            if (selected.Count == 0) return;

            IsBusy = true;
            ErrorMessage = null;
            try
            {
                long schoolId = _schoolContext.CurrentSchoolId;
                foreach (var emp in selected)
                {
                    // Each employee is checked against the store before inserting, so one assigned
                    // since the last load is skipped rather than duplicated.
                    bool exists = await _teacherRepo.ExistsAsync(schoolId, SubjectRegistrationId, emp.EmployeeId);
                    if (!exists)
                    {
                        var st = new SubjectTeacher
                        {
                            SchoolId             = schoolId,
                            AcademicYearId       = AcademicYearId,
                            ClassId              = ClassId,
                            SubjectRegistrationId= SubjectRegistrationId,
                            EmployeeId           = emp.EmployeeId
                        };
                        // Inserts run one at a time. If one fails, the earlier ones stay, the
                        // reload is skipped and the error is shown.
                        await _teacherRepo.InsertAsync(schoolId, st);
                    }
                }

                // Ticks are cleared before the reload, which then rebuilds the list anyway.
                foreach (var e in _allEmployees) e.IsSelected = false;
                await LoadAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Could not assign teachers: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RemoveAsync(AssignedTeacherRow? row)
        {
            // A command parameter that is not an AssignedTeacherRow arrives as null and does
            // nothing.
            if (row is null) return;
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                // Deletes by the assignment record's id, not the employee id.
                await _teacherRepo.DeleteAsync(_schoolContext.CurrentSchoolId, row.Id);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Could not remove teacher: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OpenQuickAddEmployee()
        {
            var formVm = new QuickAddEmployeeFormViewModel(_userRepo, _employeeRepo, _schoolContext, _idGenerator);
            var win = new QuickAddEmployeeFormWindow(formVm)
            {
                Owner = Application.Current?.MainWindow
            };
            // Subscribed before ShowDialog, so the handler runs while the form is open. The new
            // employee is appended without a reload, the filter is reapplied, and the employee is
            // ticked only if the current search shows it.
            formVm.EmployeeCreated += (_, dto) =>
            {
                var sel = new SelectableEmployee(dto);
                _allEmployees.Add(sel);
                ApplyFilter();
                var inFiltered = FilteredEmployees.FirstOrDefault(e => e.EmployeeId == dto.EmployeeId);
                if (inFiltered != null) inFiltered.IsSelected = true;
            };
            win.ShowDialog();
        }
    }
}
