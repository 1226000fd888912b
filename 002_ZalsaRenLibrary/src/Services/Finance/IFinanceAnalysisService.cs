/*
 * Declares the finance analysis read: the periods a caller can choose from, and the analysis of a
 * year for one of them.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Finance;

public interface IFinanceAnalysisService
{
    Task<IReadOnlyList<Session>> GetPeriodsAsync(long schoolId, long academicYearId);

    Task<FinanceAnalysisResult> GetAnalysisAsync(long schoolId, long academicYearId, FinancePeriod period,
        RevenueSliceLabels? labels = null);
}
