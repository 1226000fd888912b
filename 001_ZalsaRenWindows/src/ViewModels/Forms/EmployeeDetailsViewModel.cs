/*
 * Backs the employee details window, as StudentDetailsViewModel does for a student: a header card
 * copied once from the employee row, and two sections built here and started loading at once, the
 * subjects the employee teaches and the employee's pay. The pay section is shown only to users who
 * may read payroll.
 */
using System.Windows.Input;
using System.Windows.Media;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Controls;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class EmployeeDetailsViewModel : ViewModelBase
{
    public EmployeeDetailsViewModel(
        EmployeeWithUserDto dto,
        ISubjectTeacherRepository subjectTeacherRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IEmployeePayProfileRepository payProfileRepo,
        IPayrollGradeRepository payrollGradeRepo,
        IPayrollEntryRepository payrollEntryRepo,
        IUserSessionService session,
        IPayrollHistoryRepository? payHistoryRepo = null)
    {
        // Only the dto and the session are checked here; every field below is read from the dto,
        // and the session is needed to decide on the pay section.
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(session);

        EmployeeId = dto.EmployeeId;
        FullName = dto.FullName;
        Initials = dto.Initials;
        // Missing optional fields become empty strings, so the header card shows blank text rather
        // than nothing bound.
        Gender = dto.Gender ?? string.Empty;
        Email = dto.Email ?? string.Empty;
        Telephone = dto.Telephone ?? string.Empty;
        Username = dto.Username ?? string.Empty;
        DepartmentName = dto.DepartmentName ?? string.Empty;
        DateOfRecruitment = dto.DateOfRecruitment ?? string.Empty;
        // The employment type id is cast to int? and looked up in the choice list; a missing or
        // unknown id leaves the name empty.
        EmploymentType = EmploymentTypeChoices.ById((int?)dto.EmploymentTypeId)?.Name ?? string.Empty;
        // The accent colour is picked from the employee id, not from the name.
        AccentBrush = AccentBrushPalette.Resolve(dto.EmployeeId);

        SubjectsViewModel = new EmployeeDetailsSubjectsViewModel(
            dto.EmployeeId, subjectTeacherRepo, schoolContext, localization, dto.FullName);
        // Holding any one of these four permissions is enough to see the pay section.
        CanSeePayroll = session.HasPermission("VIEW_PAYROLL") || session.HasPermission("MANAGE_PAYROLL")
                        || session.HasPermission("APPROVE_PAYROLL") || session.HasPermission("VIEW_PERSONNEL_REPORT");
        // The pay section is built even for users who may not see it, so the binding always has an
        // object; only its loading depends on the permission.
        PayrollViewModel = new EmployeeDetailsPayrollViewModel(
            dto.EmployeeId, payProfileRepo, payrollGradeRepo, payrollEntryRepo, schoolContext, session, payHistoryRepo);

        // The help service is looked up each time the command runs; if none is registered, the
        // command does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.employee-details"));

        // Both loads start without being awaited, so the window can open before either section has
        // data.
        _ = SubjectsViewModel.LoadAsync();
        // Without the permission no pay data is requested at all.
        if (CanSeePayroll) _ = PayrollViewModel.LoadAsync();
    }

    public long EmployeeId { get; }
    public string FullName { get; }
    public string Initials { get; }
    public string Gender { get; }
    public string Email { get; }
    public string Telephone { get; }
    public string Username { get; }
    public string DepartmentName { get; }
    public string DateOfRecruitment { get; }
    public string EmploymentType { get; }
    public Brush AccentBrush { get; }

    public EmployeeDetailsSubjectsViewModel SubjectsViewModel { get; }
    public EmployeeDetailsPayrollViewModel PayrollViewModel { get; }
    public bool CanSeePayroll { get; }

    public ICommand OpenHelpCommand { get; }
}
