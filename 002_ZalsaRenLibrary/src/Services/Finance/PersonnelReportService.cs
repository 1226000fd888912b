/*
 * Assembles the personnel report and single payslips from the period and entry repositories.
 * GetAsync turns the school's periods into a year-month key range, fetches rows and exceptions for
 * it together, and orders the rows. GetPayslipAsync merges an entry, its period's detail
 * projection and its lines into one row.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// Read-only assembly of the payroll module's personnel report and payslips.
/// The repositories only expose single-period and single-entry reads,
/// so the report gathers across the discovered period set concurrently over
/// the materialised per-call connections.
/// </summary>
public sealed class PersonnelReportService : IPersonnelReportService
{
    private readonly IPayrollPeriodRepository _periods;
    private readonly IPayrollEntryRepository _entries;

    public PersonnelReportService(
        IPayrollPeriodRepository periods, IPayrollEntryRepository entries)
    {
        _periods = periods ?? throw new ArgumentNullException(nameof(periods));
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
    }

    public async Task<PersonnelReportData> GetAsync(long schoolId)
    {
        var found = await _periods.GetBySchoolAsync(schoolId);
        // A null result is treated as no periods, and the list is kept newest first for the
        // returned data.
        var periods = (found ?? Array.Empty<PayrollPeriod>())
            .OrderByDescending(p => p.PeriodYear)
            .ThenByDescending(p => p.PeriodMonth)
            .ToList();

        // With no periods there is no range to query, so neither entry read runs.
        if (periods.Count == 0)
        {
            return PersonnelReportData.Empty;
        }

        // The estate spans every period the school has run; the range query
        // gathers it in one materialised connection per table rather
        // than one connection per period.
        var first = periods.Min(p => Key(p));
        var last = periods.Max(p => Key(p));

        // Both reads are bounded repository views, so they run concurrently.
        var rowsTask = _entries.GetPersonnelRowsAsync(schoolId, first, last);
        var exceptionsTask = _entries.GetExceptionsAsync(schoolId, first, last);

        // Waiting on both first means a failure in either read surfaces here, and the later awaits
        // only collect finished results.
        await Task.WhenAll(rowsTask, exceptionsTask);

        // Filter gets no period, search or state, so it removes nothing and only applies the
        // report ordering.
        var rows = PersonnelReportCalculator.Filter(
            await rowsTask ?? Array.Empty<PayrollPersonnelRowDto>());

        return new PersonnelReportData(
            rows,
            periods,
            await exceptionsTask ?? new PayrollExceptionsDto());
    }

    public async Task<PayslipDetail?> GetPayslipAsync(long schoolId, long entryId)
    {
        // An entry unknown for this school yields null rather than an exception.
        var entry = await _entries.GetByIdAsync(schoolId, entryId);
        if (entry is null)
        {
            return null;
        }

        // The detail projection carries the joined employee and period names
        // the entry row itself does not; pull it from the period view rather
        // than adding a bespoke single-entry projection.
        var inPeriod = await _entries.GetByPeriodAsync(schoolId, entry.PayrollPeriodId);
        // If the entry is missing from its period's view, detail stays null, so names fall back to
        // empty and AmountPaid to 0.
        var detail = (inPeriod ?? Array.Empty<PayrollEntryDetailDto>())
            .FirstOrDefault(e => e.EntryId == entryId);

        // Null lines become an empty list, so the payslip always carries a list.
        var lines = (await _entries.GetLinesAsync(schoolId, entryId))
            ?.ToList() ?? [];

        var row = new PayrollPersonnelRowDto
        {
            EntryId = entryId,
            EmployeeId = entry.EmployeeId,
            EmployeeName = detail?.EmployeeName ?? string.Empty,
            DepartmentName = detail?.DepartmentName,
            GradeName = detail?.GradeName,
            BaseSalary = entry.BaseSalary,
            GrossEarnings = entry.GrossEarnings,
            TotalDeductions = entry.TotalDeductions,
            NetSalary = entry.NetSalary,
            Status = entry.Status,
            AmountPaid = detail?.AmountPaid ?? 0L,
            PaymentDate = entry.PaymentDate,
            PaymentReference = entry.PaymentReference,
            PeriodId = entry.PayrollPeriodId,
            PeriodName = detail?.PeriodName ?? string.Empty,
        };

        return new PayslipDetail(row, lines);
    }

    /// <summary>
    /// Year times 100 plus month gives one sortable integer; month 11 of a year adds 11 to that
    /// year times 100, so while months stay below 100 later periods compare higher.
    /// </summary>
    private static int Key(PayrollPeriod p) => (p.PeriodYear * 100) + p.PeriodMonth;
}
