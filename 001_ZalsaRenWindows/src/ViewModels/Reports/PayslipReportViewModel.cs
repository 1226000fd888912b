/*
 * Prints payslips for one or many payroll entry rows of a period. Both public methods feed
 * PrintCoreAsync, which shows the overlay and prepares the report context. For each row it then
 * reads the entry's lines and the employee's pay profile together, and maps them with the row's
 * own figures into a PayslipDocument. All payslips go into one preview, and the overlay is hidden
 * whether or not a step throws.
 */
using System.Windows.Input;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

namespace ZalsaRen.Windows.ViewModels.Reports;

/// <summary>
/// Runs the payslip report. Builds one payslip per line being printed — gross/deductions/net from
/// the entry row, the breakdown from the entry's lines, the pay profile of the employee — shows the
/// wait overlay while it assembles, then previews. Print-all opens the same document with a payslip
/// per employee.
/// </summary>
public sealed class PayslipReportViewModel
{
    private readonly IPayrollEntryRepository _entries;
    private readonly IEmployeePayProfileRepository _profiles;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IReportOverlayService _overlay;
    private readonly IReportRunner _runner;

    public PayslipReportViewModel(
        IPayrollEntryRepository entries,
        IEmployeePayProfileRepository profiles,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IReportOverlayService overlay,
        IReportRunner runner)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <summary>
    /// Wraps the row in a one-element collection so single and bulk printing share one path.
    /// </summary>
    public Task PrintSingleAsync(PayrollEntryRowVm row, PayrollPeriodRowVm period)
        => PrintCoreAsync([row], period);

    /// <summary>
    /// Rows are enumerated once, in order; an empty sequence still reaches Preview with no
    /// payslips.
    /// </summary>
    public Task PrintAllAsync(IEnumerable<PayrollEntryRowVm> rows, PayrollPeriodRowVm period)
        => PrintCoreAsync(rows, period);

    private async Task PrintCoreAsync(IEnumerable<PayrollEntryRowVm> rows, PayrollPeriodRowVm period)
    {
        _overlay.Show(_localization.Translate("Payslip_Building", "Building payslip…"));
        // Asks WPF to re-query command CanExecute so command-bound controls refresh while the
        // overlay is up; this is repeated after the overlay is hidden.
        CommandManager.InvalidateRequerySuggested();

        try
        {
            // Preparing inside the try means a missing report still hides the overlay on the way
            // out.
            var context = await _runner.PrepareAsync("Payslip") ?? throw PayslipReports.NotAvailable();
            var schoolId = _schoolContext.CurrentSchoolId;
            var payslips = new List<PayslipDocument>();
            // Rows are handled one after another, so N rows mean N rounds of two concurrent reads.
            // A failing read stops the whole batch, and nothing is previewed.
            foreach (var row in rows)
            {
                var linesTask = _entries.GetLinesAsync(schoolId, row.EntryId);
                var profileTask = _profiles.GetByEmployeeAsync(schoolId, row.EmployeeId);
                await Task.WhenAll(linesTask, profileTask);

                // Totals, payment date and amounts come straight from the grid row, not from the
                // lines just read.
                var source = new PayslipSource(
                    row.EmployeeName, row.DepartmentName, row.GradeName,
                    row.GrossEarnings, row.TotalDeductions, row.NetSalary,
                    row.PaymentDate, row.AmountPaid, row.Outstanding);
                // Every payslip shares the same school, period name and dates.
                payslips.Add(PayslipMapper.Payslip(source, linesTask.Result, profileTask.Result, context.School,
                    period.PeriodName, period.StartDate, period.EndDate));
            }

            var title = _localization.Translate("Payslip_ReportTitle", "Payslip");

            PayslipReports.Preview(_runner, context, payslips, title, period.PeriodName);
        }
        finally
        {
            _overlay.Hide();
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
