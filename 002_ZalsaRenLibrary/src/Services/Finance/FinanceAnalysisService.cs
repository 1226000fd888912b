/*
 * Loads a school's finance data for one academic year and hands it to FinanceAnalysisCalculator,
 * which produces the analysis for a chosen period. GetPeriodsAsync supplies the periods a caller
 * can choose from. GetAnalysisAsync starts seven repository reads at once and waits for all of
 * them. It replaces any null result with an empty collection so the calculator always gets
 * non-null inputs. No state is kept between calls beyond the injected repositories.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// Loads the raw pieces (collections, payments, school fees, fees, accounts,
/// student counts, class options) and runs them through
/// <see cref="FinanceAnalysisCalculator"/>. The joining, filtering and grouping
/// live there; this type only starts the queries side by side and waits for them.
/// </summary>
public sealed class FinanceAnalysisService : IFinanceAnalysisService
{
    /// <summary>
    /// All eight repositories are set only in the constructor and are never null afterwards, so the
    /// methods below use them without checks.
    /// </summary>
    private readonly ICollectionRepository _collections;
    private readonly IPaymentRepository _payments;
    private readonly ISchoolFeeRepository _schoolFees;
    private readonly IFeeRepository _fees;
    private readonly IAccountRepository _accounts;
    private readonly IStudentRepository _students;
    private readonly IClassRepository _classes;
    private readonly ISessionRepository _sessions;

    public FinanceAnalysisService(
        ICollectionRepository collections,
        IPaymentRepository payments,
        ISchoolFeeRepository schoolFees,
        IFeeRepository fees,
        IAccountRepository accounts,
        IStudentRepository students,
        IClassRepository classes,
        ISessionRepository sessions)
    {
        // Each dependency is checked here, so a missing registration fails when the service is
        // built rather than partway through a query.
        _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _schoolFees = schoolFees ?? throw new ArgumentNullException(nameof(schoolFees));
        _fees = fees ?? throw new ArgumentNullException(nameof(fees));
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
        _students = students ?? throw new ArgumentNullException(nameof(students));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
    }

    /// <summary>The active regular sessions of the year, in start-date order.
    /// A null list from the repository comes back as an empty list.</summary>
    public async Task<IReadOnlyList<Session>> GetPeriodsAsync(long schoolId, long academicYearId)
    {
        // OrderBy is a stable sort, so sessions that share a start date keep the order the
        // repository returned them in.
        var sessions = await _sessions.GetSessionsByYearAsync(schoolId, academicYearId) ?? new List<Session>();
        return sessions
            .Where(s => s.IsActive && s.IsRegular)
            .OrderBy(s => s.SessionStart)
            .ToList();
    }

    public async Task<FinanceAnalysisResult> GetAnalysisAsync(
        long schoolId,
        long academicYearId,
        FinancePeriod period,
        RevenueSliceLabels? labels = null)
    {
        // Every task is created before any await, so the seven queries run side by side. Fees,
        // accounts and classes are filtered by school only, while the other four also take the
        // academic year.
        var collectionsTask = _collections.GetCollectionsBySchoolAsync(schoolId, academicYearId);
        var paymentsTask = _payments.GetPaymentsBySchoolAsync(schoolId, academicYearId);
        var schoolFeesTask = _schoolFees.GetAllBySchoolAsync(schoolId, academicYearId);
        var feesTask = _fees.GetFeesBySchoolAsync(schoolId);
        var accountsTask = _accounts.GetAccountsBySchoolAsync(schoolId);
        var countsTask = _students.GetStudentCountsPerClassAsync(schoolId, academicYearId);
        var classesTask = _classes.GetAllClassesWithOptionsAsync(schoolId);

        // If any query throws, WhenAll rethrows and Compute never runs. The awaits below only
        // unwrap tasks that have already finished, so they start no new queries.
        await Task.WhenAll(collectionsTask, paymentsTask, schoolFeesTask, feesTask, accountsTask, countsTask, classesTask);

        var collections = (IReadOnlyCollection<Collection>)(await collectionsTask ?? new List<Collection>());
        var payments = (IReadOnlyCollection<Payment>)(await paymentsTask ?? new List<Payment>());
        var schoolFees = (IReadOnlyCollection<SchoolFee>)(await schoolFeesTask ?? new List<SchoolFee>());
        var fees = (IReadOnlyCollection<Fee>)(await feesTask ?? new List<Fee>());
        var accounts = (IReadOnlyCollection<Account>)(await accountsTask ?? new List<Account>());
        // Unlike the other results, the counts are copied with ToList before the cast, so the cast
        // to IReadOnlyCollection holds whatever sequence type the repository returns.
        var counts = (IReadOnlyCollection<ClassStudentCountDto>)((await countsTask ?? Enumerable.Empty<ClassStudentCountDto>()).ToList());
        var classes = (IReadOnlyList<ClassesWithOptions>)(await classesTask ?? new List<ClassesWithOptions>());

        // Labels are passed through unchanged and may be null.
        return FinanceAnalysisCalculator.Compute(collections, payments, schoolFees, fees, accounts, counts, classes, period, labels);
    }
}
