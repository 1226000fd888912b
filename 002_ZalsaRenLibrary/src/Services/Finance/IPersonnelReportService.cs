/*
 * Declares the personnel report read: every payroll entry of the school's periods with the
 * exceptions counts, and one entry's payslip.
 */
namespace ZalsaRen.Library.Services.Finance;

public interface IPersonnelReportService
{
    Task<PersonnelReportData> GetAsync(long schoolId);

    /// <summary>Null when the entry is not in this school.</summary>
    Task<PayslipDetail?> GetPayslipAsync(long schoolId, long entryId);
}
