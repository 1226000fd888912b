/*
 * Loads one school's collections, payments, accounts, sessions and payroll data for an academic
 * year and turns them into statement data. It does this in a single call: it starts every
 * repository read, waits for all of them, and builds the account-name and payroll-label lookups.
 * Those lookups feed StatementsCalculator, which turns the raw records into income and expenditure
 * rows. The rows are returned with the school's active regular sessions and the committed payroll
 * figure.
 */
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

public sealed class StatementsService : IStatementsService
{
    private readonly ICollectionRepository _collections;
    private readonly IPaymentRepository _payments;
    private readonly IAccountRepository _accounts;
    private readonly ISessionRepository _sessions;
    private readonly IPayrollEntryRepository _payroll;

    public StatementsService(
        ICollectionRepository collections,
        IPaymentRepository payments,
        IAccountRepository accounts,
        ISessionRepository sessions,
        IPayrollEntryRepository payroll)
    {
        _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _payroll = payroll ?? throw new ArgumentNullException(nameof(payroll));
    }

    public async Task<StatementsData> GetAsync(long schoolId, long academicYearId,
        StatementWording? wording = null)
    {
        wording ??= StatementWording.English;
        // All six reads start before any is awaited, so they run concurrently; WhenAll waits for
        // every one, and a failure in any of them surfaces at that await.
        var collectionsTask = _collections.GetCollectionsBySchoolAsync(schoolId, academicYearId);
        var paymentsTask = _payments.GetPaymentsBySchoolAsync(schoolId, academicYearId);
        var accountsTask = _accounts.GetAccountsBySchoolAsync(schoolId);
        var sessionsTask = _sessions.GetSessionsByYearAsync(schoolId, academicYearId);
        var labelsTask = _payroll.GetEntryLabelsAsync(schoolId);
        var committedTask = _payroll.GetCommittedOutstandingAsync(schoolId);
        await Task.WhenAll(collectionsTask, paymentsTask, accountsTask, sessionsTask, labelsTask, committedTask);

        var accounts = await accountsTask;
        // Accounts that share an Id collapse to the first one returned, so ToDictionary cannot
        // throw on a duplicate key; a null result gives an empty lookup.
        var accountNames = (accounts ?? new List<Models.Account>())
            .GroupBy(a => a.Id)
            .ToDictionary(g => g.Key, g => g.First().AccountName);
        var labels = await labelsTask;
        // Payroll labels are collapsed the same way, keeping the first label for each EntryId.
        var payrollLabels = (labels ?? Enumerable.Empty<Models.DTOs.Payroll.PayrollEntryLabelDto>())
            .GroupBy(l => l.EntryId)
            .ToDictionary(g => g.Key, g => g.First().Label);

        var collections = await collectionsTask;
        var income = StatementsCalculator.IncomeEntries(collections ?? new List<Models.Collection>(),
            accountNames, wording);
        var payments = await paymentsTask;
        var spend = StatementsCalculator.ExpenditureEntries(payments ?? new List<Models.Payment>(),
            accountNames, payrollLabels, wording);

        var sessionsAll = await sessionsTask ?? new List<Models.Session>();
        // Only sessions that are both active and regular are passed on, earliest start first.
        var sessions = sessionsAll
            .Where(s => s.IsActive && s.IsRegular)
            .OrderBy(s => s.SessionStart)
            .ToList();

        // With both bounds null, InRange keeps every row and only orders them newest first.
        IReadOnlyList<StatementEntry> incomeAll = StatementsCalculator.InRange(income, null, null);
        IReadOnlyList<StatementEntry> spendAll = StatementsCalculator.InRange(spend, null, null);
        IReadOnlyList<Models.Session> activeSessions = sessions;
        var committed = await committedTask;
        return new StatementsData(incomeAll, spendAll, activeSessions, committed);
    }
}
