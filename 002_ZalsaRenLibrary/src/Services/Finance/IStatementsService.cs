/*
 * Declares the statements read: a year's income and expenditure rows, its terms and the committed
 * payroll figure.
 */
namespace ZalsaRen.Library.Services.Finance;

public interface IStatementsService
{
    Task<StatementsData> GetAsync(long schoolId, long academicYearId, StatementWording? wording = null);
}
