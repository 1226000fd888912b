/*
 * Backs the staff-management screen. It loads a school's employees and departments for the current
 * academic year and keeps the full list in memory. From that list it derives a filtered list and a
 * 20-row page that the view binds to. Changing the department or the search text reruns the
 * filter, which resets to page one and rebuilds the visible page, while gender counts are always
 * taken over the whole unfiltered list. Commands open modal windows for registration, details and
 * payroll, and report previews fetch fresh data and run one at a time behind a busy flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Payroll;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

public class ManagementEmployeesPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly IEmployeeRepository _employeeRepo;
    private readonly IDepartmentRepository _departmentRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IUserSessionService _session;
    private readonly ISubjectTeacherRepository _subjectTeacherRepo;
    private readonly IEmployeePayProfileRepository _payProfileRepo;
    /// <summary>
    /// Optional dependency that stays null when the container supplies none; it is passed through
    /// unchanged to the details view model.
    /// </summary>
    private readonly IPayrollHistoryRepository? _payHistoryRepo;
    private readonly IPayrollGradeRepository _payrollGradeRepo;
    private readonly IPayrollEntryRepository _payrollEntryRepo;
    /// <summary>
    /// Captured from the constructing thread so that LoadAsync can marshal collection updates back
    /// onto it after awaiting repository calls.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Page size used both for slicing in RefreshPage and for the TotalPages ceiling.
    /// </summary>
    private const int PageSize = 20;
    private bool _isBusy;
    private Department? _selectedDepartment;
    private bool _isSearchExpanded;
    private EmployeeReportMenuItem? _selectedReport;
    private bool _isReportBusy;
    private int _totalEmployees;
    private int _maleEmployees;
    private int _femaleEmployees;
    private EmployeeRowViewModel? _selectedEmployee;

    public ObservableCollection<EmployeeReportMenuItem> AvailableReports { get; } = new();
    /// <summary>
    /// Holds every loaded row; it is replaced only by LoadAsync and is the source for statistics,
    /// detail lookups and the filter.
    /// </summary>
    private readonly List<EmployeeRowViewModel> _allEmployees = new();
    /// <summary>
    /// Subset of _allEmployees that passes the current department and search filter; paging,
    /// EmployeeCount and the empty-state flags all read from this list.
    /// </summary>
    private readonly List<EmployeeRowViewModel> _filteredEmployees = new();
    private string _searchText = string.Empty;
    /// <summary>
    /// One-based page number; RefreshPage skips (CurrentPage - 1) * PageSize rows.
    /// </summary>
    private int _currentPage = 1;

    public ManagementEmployeesPageViewModel(
        ILocalizationService localization,
        IEmployeeRepository employeeRepo,
        IDepartmentRepository departmentRepo,
        ISchoolContext schoolContext,
        IUserSessionService session,
        ISubjectTeacherRepository subjectTeacherRepo,
        IPayrollPeriodRepository payrollPeriodRepo,
        IPayrollEntryRepository payrollEntryRepo,
        IPayrollGradeRepository payrollGradeRepo,
        IPayComponentRepository payComponentRepo,
        ISalaryAdvanceRepository salaryAdvanceRepo,
        IEmployeePayProfileRepository payProfileRepo,
        IPayrollRunService payrollRunService,
        IIdGenerator idGenerator,
        IReportOverlayService reportOverlay,
        IPayrollHistoryRepository? payHistoryRepo = null)
        : base(localization, "Submodule_Management_Employees_Title", "Submodule_Management_Employees_Subtitle", "AccountTie", "management.employees")
    {
        _localization       = localization ?? throw new ArgumentNullException(nameof(localization));
        _employeeRepo      = employeeRepo     ?? throw new ArgumentNullException(nameof(employeeRepo));
        _departmentRepo    = departmentRepo   ?? throw new ArgumentNullException(nameof(departmentRepo));
        _schoolContext     = schoolContext     ?? throw new ArgumentNullException(nameof(schoolContext));
        _session           = session           ?? throw new ArgumentNullException(nameof(session));
        _subjectTeacherRepo = subjectTeacherRepo ?? throw new ArgumentNullException(nameof(subjectTeacherRepo));
        _payProfileRepo    = payProfileRepo    ?? throw new ArgumentNullException(nameof(payProfileRepo));
        _payHistoryRepo    = payHistoryRepo;
        _payrollGradeRepo  = payrollGradeRepo ?? throw new ArgumentNullException(nameof(payrollGradeRepo));
        _payrollEntryRepo  = payrollEntryRepo ?? throw new ArgumentNullException(nameof(payrollEntryRepo));
        _dispatcher        = Dispatcher.CurrentDispatcher;

        Departments        = new ObservableCollection<Department>();
        PagedEmployees     = new ObservableCollection<EmployeeRowViewModel>();
        // Built once and kept for the lifetime of this page, so every opening of the payroll
        // window shares the same view model and its state.
        Payroll            = new PayrollManagementViewModel(
            payrollPeriodRepo, payrollEntryRepo, payrollGradeRepo, payComponentRepo, payProfileRepo,
            salaryAdvanceRepo, payrollRunService, idGenerator, schoolContext, localization,
            reportOverlay, session);

        RefreshCommand       = new AsyncRelayCommand(_ => LoadAsync());
        ClearFiltersCommand  = new RelayCommand(_ => ClearFilters());
        // Registration and detail viewing are disabled without the MANAGE_EMPLOYEES permission,
        // while payroll and reports are not gated here.
        RegisterEmployeeCommand = new RelayCommand(_ => OpenRegisterEmployeeWindow(), _ => HasPermission);
        ViewEmployeeDetailsCommand = new RelayCommand(
            param => ViewEmployeeDetails((param as EmployeeRowViewModel)?.EmployeeId),
            _ => HasPermission);
        ManagePayrollCommand = new RelayCommand(_ => OpenPayrollWindow());
        // Cannot run while the list is loading, while another preview is in progress, or when no
        // report is chosen; IsBusy and IsReportBusy both invalidate requery so this re-evaluates.
        PreviewReportCommand    = new AsyncRelayCommand(_ => PreviewReportAsync(), _ => !IsBusy && !IsReportBusy && SelectedReport != null);
        ToggleSearchCommand = new RelayCommand(_ => ToggleSearch());
        // The paging lambdas change CurrentPage and then redraw the page themselves, because the
        // CurrentPage setter only raises notifications and does not touch PagedEmployees.
        GoToPreviousPageCommand = new RelayCommand(_ => { CurrentPage--; RefreshPage(); }, _ => CanGoPrevious);
        GoToNextPageCommand = new RelayCommand(_ => { CurrentPage++; RefreshPage(); }, _ => CanGoNext);

        BuildReportMenu();
        // On a language switch the report menu is rebuilt so its labels are retranslated, and the
        // placeholder binding is refreshed; other translated labels are not re-raised here.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Lbl_SearchPlaceholder));
            BuildReportMenu();
        };
    }

    public PayrollManagementViewModel Payroll { get; }

    /// <summary>
    /// Starts the load without awaiting it, so navigation completes at once; LoadAsync reports its
    /// own errors in a message box.
    /// </summary>
    public Task OnNavigatedToAsync(object? parameter)
    {
        _ = LoadAsync();
        return Task.CompletedTask;
    }
    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Skipping unchanged values avoids redundant notifications and requery passes.
            if (_isBusy == value) return;

            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            // The empty-state flags and HasData all include !IsBusy, so they must be re-raised
            // whenever the busy flag flips.
            RaiseEmptyState();
            OnPropertyChanged(nameof(HasData));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// While loading, no empty state is shown; afterwards an empty filtered list means either no
    /// staff at all or no match.
    /// </summary>
    public bool ShowEmptyState => !IsBusy && _filteredEmployees.Count == 0;
    /// <summary>
    /// ShowEmptyAction and ShowClearFilters are mutually exclusive: with no loaded staff the view
    /// offers registration, and with staff that the filter hides it offers to clear the filters.
    /// </summary>
    public bool ShowEmptyAction => ShowEmptyState && _allEmployees.Count == 0;
    public bool ShowClearFilters => ShowEmptyState && _allEmployees.Count > 0;

    public string EmptyTitle => _allEmployees.Count == 0
        ? _localization.Translate("Employees_Empty_Title", "No employees to manage yet")
        : _localization.Translate("Employees_Empty_NoMatch_Title", "No matching employees");

    public string EmptyHint => _allEmployees.Count == 0
        ? _localization.Translate("Employees_Empty_Subtitle", "Employees appear here once they have been registered.")
        : _localization.Translate("Employees_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");

    private void RaiseEmptyState()
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEmptyAction));
        OnPropertyChanged(nameof(ShowClearFilters));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
    }
    public bool HasData => !IsBusy && _allEmployees.Count > 0;
    public bool HasPermission => _session.HasPermission("MANAGE_EMPLOYEES");
    public ObservableCollection<Department> Departments { get; }

    public Department? SelectedDepartment
    {
        get => _selectedDepartment;
        // Only an actual change reruns the filter, which also sends the view back to page one.
        set { if (SetFieldChanged(ref _selectedDepartment, value)) ApplyFilters(); }
    }

    public string SearchText
    {
        get => _searchText;
        set { if (SetFieldChanged(ref _searchText, value)) ApplyFilters(); }
    }

    public string Lbl_SearchPlaceholder => _localization.Translate("ManagementEmployees_SearchPlaceholder", "Search by name or email...");

    public bool IsSearchExpanded
    {
        get => _isSearchExpanded;
        private set
        {
            // IsDepartmentFilterVisible is raised on every assignment because it is computed from
            // this field.
            SetField(ref _isSearchExpanded, value);
            OnPropertyChanged(nameof(IsDepartmentFilterVisible));
        }
    }

    public bool IsDepartmentFilterVisible => !_isSearchExpanded;
    /// <summary>
    /// Search and the department filter are never shown together. Expanding the search resets the
    /// department to the first entry (the "All" placeholder after a load), so the search spans
    /// every department. Collapsing it clears the search text, and each of these assignments reruns
    /// the filter.
    /// </summary>
    public void ToggleSearch()
    {
        if (_isSearchExpanded)
        {
            SearchText = string.Empty;
            IsSearchExpanded = false;
        }
        else
        {
            SelectedDepartment = Departments.FirstOrDefault();
            IsSearchExpanded = true;
        }
    }

    public EmployeeReportMenuItem? SelectedReport { get => _selectedReport; set => SetField(ref _selectedReport, value); }
    public bool IsReportBusy { get => _isReportBusy; private set { if (SetFieldChanged(ref _isReportBusy, value)) CommandManager.InvalidateRequerySuggested(); } }

    private void BuildReportMenu()
    {
        // The code, not the translated label, identifies the previous choice, so the selection
        // survives a language change that replaces every menu item.
        var previous = SelectedReport?.Code;
        AvailableReports.Clear();
        AvailableReports.Add(new EmployeeReportMenuItem("StaffList",
            _localization.Translate("Employees_Action_StaffList", "Staff List")));
        AvailableReports.Add(new EmployeeReportMenuItem("StaffDetails",
            _localization.Translate("Employees_Action_StaffDetails", "Staff Details")));

        // Falls back to the first entry when nothing was selected before or the old code is gone.
        SelectedReport = AvailableReports.FirstOrDefault(r => r.Code == previous)
                       ?? AvailableReports.FirstOrDefault();
    }

    private async Task PreviewReportAsync()
    {
        // Re-checked here because the command can be executed directly, bypassing CanExecute.
        if (IsReportBusy || SelectedReport is null) return;
        IsReportBusy = true;
        try
        {
            // Any code other than StaffDetails, including StaffList, produces the staff list
            // report.
            if (SelectedReport.Code == "StaffDetails")
                await RunStaffDetailsReportAsync();
            else
                await RunStaffListReportAsync();
        }
        finally { IsReportBusy = false; }
    }

    public int TotalEmployees { get => _totalEmployees; private set => SetField(ref _totalEmployees, value); }
    /// <summary>
    /// Each count setter also raises its ratio, since the ratio is computed from it.
    /// </summary>
    public int MaleEmployees { get => _maleEmployees; private set { SetField(ref _maleEmployees, value); OnPropertyChanged(nameof(MaleRatio)); } }
    public int FemaleEmployees { get => _femaleEmployees; private set { SetField(ref _femaleEmployees, value); OnPropertyChanged(nameof(FemaleRatio)); } }
    /// <summary>
    /// The ratio is a fraction of all loaded staff, 0 when there are none; for example, 12 male out
    /// of 30 gives 0.4. Genders other than Male or Female count toward the total only, so the two
    /// ratios can sum to less than 1.
    /// </summary>
    public double MaleRatio => TotalEmployees > 0 ? (double)MaleEmployees / TotalEmployees : 0;
    public double FemaleRatio => TotalEmployees > 0 ? (double)FemaleEmployees / TotalEmployees : 0;

    public ObservableCollection<EmployeeRowViewModel> PagedEmployees { get; }

    public EmployeeRowViewModel? SelectedEmployee
    {
        get => _selectedEmployee;
        set => SetField(ref _selectedEmployee, value);
    }

    // ---------- Pagination ----------

    public int CurrentPage
    {
        get => _currentPage;
        // Notifies only when the value actually changes, so setting the same page again does not
        // refresh the pager labels or the command states.
        private set { if (_currentPage != value) { _currentPage = value; OnPropertyChanged(nameof(CurrentPage)); NotifyPager(); } }
    }

    /// <summary>
    /// Never below 1, so an empty list still shows "Page 1 of 1"; for example, 45 filtered rows
    /// give ceiling(2.25) = 3 pages, and page 3 shows rows 41 to 45.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(_filteredEmployees.Count / (double)PageSize));
    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext => CurrentPage < TotalPages;
    public string PagerLabel => $"{_localization.Translate("Common_Page", "Page")} {CurrentPage} {_localization.Translate("Common_Of", "of")} {TotalPages}";
    public int EmployeeCount => _filteredEmployees.Count;

    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand RegisterEmployeeCommand { get; }
    public ICommand ViewEmployeeDetailsCommand { get; }
    public ICommand ManagePayrollCommand { get; }
    public ICommand PreviewReportCommand { get; }
    public ICommand ToggleSearchCommand { get; }
    public ICommand GoToPreviousPageCommand { get; }
    public ICommand GoToNextPageCommand { get; }

    // ---------- Data loading ----------

    private async Task LoadAsync()
    {
        // Without an initialized school context there is no school or year to query, so the screen
        // keeps whatever it showed before.
        if (!_schoolContext.IsInitialized) return;
        IsBusy = true;
        try
        {
            // Both queries start before either is awaited so they run concurrently; the .Result
            // reads below are complete once WhenAll returns.
            var employeesTask   = _employeeRepo.GetEmployeesWithUserAsync(_schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId);
            var departmentsTask = _departmentRepo.GetDepartmentsAsync(_schoolContext.CurrentSchoolId);
            await Task.WhenAll(employeesTask, departmentsTask);

            var dtos        = employeesTask.Result.ToList();
            var departments = departmentsTask.Result.OrderBy(d => d.DepartmentName).ToList();

            EmployeeRowViewModel.EnsurePhotoFolderExists();
            // Rows are sorted by full name using current-culture, case-insensitive comparison;
            // this order carries through filtering and paging.
            var rows = dtos.OrderBy(e => e.FullName, StringComparer.CurrentCultureIgnoreCase)
                           .Select(e => new EmployeeRowViewModel(e)).ToList();

            // Collections bound to the view are rebuilt on the dispatcher thread captured in the
            // constructor.
            await _dispatcher.InvokeAsync(() =>
            {
                Departments.Clear();
                // Add "All" option
                Departments.Add(new Department { DepartmentName = _localization.Translate("Common_All", "All") });
                foreach (var d in departments) Departments.Add(d);
                // The backing field is set directly so the SelectedDepartment setter does not run
                // ApplyFilters against the old employee list; filtering happens once the rows are
                // in place.
                _selectedDepartment = Departments.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedDepartment));

                _allEmployees.Clear();
                _allEmployees.AddRange(rows);
                // Statistics come before filtering and cover every loaded employee, regardless of
                // the department or search filter.
                UpdateStatistics();
                ApplyFilters();
            });
        }
        catch (Exception ex)
        {
            // Any failure, whether in a query or in the rebuild, is shown to the user; the finally
            // block still clears IsBusy so the screen is not left loading.
            MessageBox.Show($"{_localization.Translate("Common_ErrorOccurred", "An error occurred")}: {ex.Message}",
                _localization.Translate("Common_Error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    private void ClearFilters()
    {
        // The field is set directly and the property raised by hand so the filter runs exactly
        // once; the department choice is left as it is.
        _searchText = string.Empty;
        OnPropertyChanged(nameof(SearchText));
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var query = _allEmployees.AsEnumerable();

        // The "All" placeholder is created without an Id, so it fails the Id > 0 test and no
        // department filter is applied.
        if (_selectedDepartment is { Id: > 0 })
            query = query.Where(e => e.DepartmentId == _selectedDepartment.Id);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Matching is a case-insensitive substring test on the trimmed term against the full
            // name or the email; for example, "  ann " becomes "ann" and matches "Joanne". A null
            // email never matches.
            var term = SearchText.Trim().ToLowerInvariant();
            query = query.Where(e => e.FullName.ToLowerInvariant().Contains(term)
                                   || (e.Email != null && e.Email.ToLowerInvariant().Contains(term)));
        }

        _filteredEmployees.Clear();
        _filteredEmployees.AddRange(query);

        // Every filter change returns to the first page, because the old page number may exceed
        // the new page count.
        CurrentPage = 1;
        NotifyPager();
        RefreshPage();
        RaiseEmptyState();
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(EmployeeCount));
    }

    private void RefreshPage()
    {
        // Page 2 with 20 per page skips 20 rows and takes up to 20; a short last page simply
        // yields fewer rows.
        var page = _filteredEmployees.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
        PagedEmployees.Clear();
        foreach (var item in page) PagedEmployees.Add(item);
    }

    private void NotifyPager()
    {
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PagerLabel));
    }

    private void UpdateStatistics()
    {
        TotalEmployees  = _allEmployees.Count;
        // Gender is compared ordinally and case-insensitively, so "male" and "MALE" both count,
        // while any other value counts toward neither gender.
        MaleEmployees   = _allEmployees.Count(e => string.Equals(e.Gender, "Male",   StringComparison.OrdinalIgnoreCase));
        FemaleEmployees = _allEmployees.Count(e => string.Equals(e.Gender, "Female", StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(MaleRatio));
        OnPropertyChanged(nameof(FemaleRatio));
    }


    // ---------- Navigation ----------

    private void OpenPayrollWindow()
    {
        var window = new ZalsaRen.Windows.Views.Forms.PayrollManagementWindow(Payroll)
        {
            Owner = Application.Current?.MainWindow
        };
        window.ShowDialog();
    }
    private void OpenRegisterEmployeeWindow()
    {
        // The permission is re-checked here even though the command's CanExecute already tests it.
        if (!HasPermission) return;

        // Dependencies this page does not hold are resolved from the application's service
        // provider; GetRequiredService throws if one is not registered.
        var svc  = App.Services;
        var vm   = new EmployeeFormViewModel(
            _employeeRepo, svc.GetRequiredService<IUserRepository>(),
            _departmentRepo, _schoolContext,
            svc.GetRequiredService<IIdGenerator>(),
            svc.GetRequiredService<IImageProcessor>(),
            _localization, svc.GetRequiredService<ISynchronizationService>());

        // A save or a delete in the form triggers a full reload without awaiting it, so the list
        // reflects the change after the dialog's action.
        vm.EmployeeSaved   += (_, _) => _ = LoadAsync();
        vm.EmployeeDeleted += (_, _) => _ = LoadAsync();

        var window = new EmployeeFormWindow(vm) { Owner = Application.Current?.MainWindow };
        window.ShowDialog();
    }

    private void ViewEmployeeDetails(long? employeeId)
    {
        if (employeeId is null) return;
        // The lookup uses the full list rather than the current page, so any loaded employee can
        // be opened; an unknown id returns silently without opening a window.
        var row = _allEmployees.FirstOrDefault(e => e.EmployeeId == employeeId.Value);
        if (row is null) return;

        var dto = new EmployeeWithUserDto
        {
            EmployeeId       = row.EmployeeId,
            UserId           = row.UserId,
            UserSchoolId     = row.UserSchoolId,
            FirstName        = row.FirstName,
            LastName         = row.LastName,
            Gender           = row.Gender,
            Email            = row.Email,
            Telephone        = null,
            Username         = row.Username,
            ImageUrl         = row.ImageUrl,
            DepartmentId     = row.DepartmentId,
            DepartmentName   = row.DepartmentName,
            EmploymentTypeId = row.EmploymentTypeId,
            DateOfRecruitment = row.DateOfRecruitment
        };

        // The optional history repository is passed on as it is and may be null.
        var vm     = new EmployeeDetailsViewModel(dto, _subjectTeacherRepo, _schoolContext, _localization, _payProfileRepo, _payrollGradeRepo, _payrollEntryRepo, _session, _payHistoryRepo);
        var window = new EmployeeDetailsWindow(vm) { Owner = Application.Current?.MainWindow };
        window.ShowDialog();
    }

    // ---------- Reports ----------

    private async Task RunStaffListReportAsync()
    {
        // Reports also need a school and year, so nothing happens before the context is
        // initialized.
        if (!_schoolContext.IsInitialized) return;

        var svc     = App.Services;
        // GetService returns null when no overlay is registered, so every overlay call is
        // null-conditional and the report still runs without one.
        var overlay = svc.GetService<IReportOverlayService>();
        overlay?.Show(_localization.Translate("StaffReport_Building_List", "Building Staff List…"));
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var year     = _schoolContext.CurrentAcademicYearId;

            // Staff are fetched afresh from the repository, not taken from the loaded list, so the
            // report ignores the screen's filters. A missing department name sorts as "ZZZ",
            // placing those staff near the end of the alphabetical order, and ties are ordered by
            // full name.
            var staff = (await _employeeRepo.GetEmployeesWithUserAsync(schoolId, year))
                .OrderBy(e => e.DepartmentName ?? "ZZZ")
                .ThenBy(e => e.FullName)
                .ToList();

            var unassigned = _localization.Translate("Staff_NoDepartment", "Unassigned");
            // GroupBy keeps the order in which each key first appears, so the groups follow the
            // sorted department order. Staff without a department are labelled with the translated
            // "Unassigned" text, which is separate from the sort key used above.
            var groups = staff
                .GroupBy(e => e.DepartmentName ?? unassigned)
                .Select(g => new StaffDepartmentGroup
                {
                    DepartmentName = g.Key,
                    Staff = g.Select(e => new StaffLine
                    {
                        FullName       = e.FullName,
                        Gender         = e.Gender ?? string.Empty,
                        Grade          = DescribeGrade(e),
                        EmploymentType = MapEmploymentType(e.EmploymentTypeId),
                        DateRecruited  = ClassListReports.ParseDate(e.DateOfRecruitment)
                    }).ToList()
                })
                .ToList();

            // Receives the service provider along with the grouped lines; any exception here is
            // caught below, and the overlay is hidden in every case.
            await StaffListReports.PreviewAsync(svc, groups);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"{_localization.Translate("Common_ErrorOccurred", "An error occurred")}: {ex.Message}",
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            overlay?.Hide();
        }
    }

    private async Task RunStaffDetailsReportAsync()
    {
        if (!_schoolContext.IsInitialized) return;

        var svc     = App.Services;
        var overlay = svc.GetService<IReportOverlayService>();
        overlay?.Show(_localization.Translate("StaffReport_Building_Details", "Building Staff Details…"));
        try
        {
            // No data is gathered on this page; the report receives the service provider and the
            // row type's photo-path resolver to use for each employee.
            await StaffDetailsReports.PreviewAllAsync(svc, EmployeeRowViewModel.ResolvePhotoPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"{_localization.Translate("Common_ErrorOccurred", "An error occurred")}: {ex.Message}",
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            overlay?.Hide();
        }
    }

    private static string DescribeGrade(EmployeeWithUserDto e) =>
        GradeLabel.Describe(e.GradeId, e.GradeCode, e.GradeName);

    /// <summary>
    /// Maps employment type ids 1 to 4 to fixed English labels that are not translated; any other
    /// id, including null, yields an empty string.
    /// </summary>
    private static string MapEmploymentType(long? typeId) => typeId switch
    {
        1 => "Full-Time",
        2 => "Part-Time",
        3 => "Contract",
        4 => "Intern",
        _ => string.Empty
    };
}
