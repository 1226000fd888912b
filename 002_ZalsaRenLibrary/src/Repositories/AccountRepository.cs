/*
 * Reads and writes a school's finance accounts in the accounts table, with every query and write
 * filtered by SchoolId. Reads are ordered by AccountCode, and the revenue list keeps only
 * AccountType 'Revenue'. Each write is followed by a change record through the sync tracker, and a
 * failure there is swallowed so the database write still counts as done.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories;

public class AccountRepository : IAccountRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public AccountRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<Account>> GetAccountsBySchoolAsync(long schoolId)
    {
        const string sql = @"SELECT Id, SchoolId, AccountType, AccountCode, AccountName
                    FROM accounts
                    WHERE SchoolId = @SchoolId
                    ORDER BY AccountCode;";
        return await _dataAccess.LoadDataAsync<Account, dynamic>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<List<Account>> GetRevenueAccountsAsync(long schoolId)
    {
        const string sql = @"SELECT Id, SchoolId, AccountType, AccountCode, AccountName
                    FROM accounts
                    WHERE SchoolId = @SchoolId AND AccountType = 'Revenue'
                    ORDER BY AccountCode;";
        return await _dataAccess.LoadDataAsync<Account, dynamic>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// Replaces SchoolId on the passed account with the argument and assigns an Id from the
    /// generator, keyed by table and school, before the insert. The same object is then logged as
    /// the change payload.
    /// </summary>
    public async Task<long> InsertAccountAsync(long schoolId, Account account)
    {
        account.SchoolId = schoolId;
        account.Id = await _idGenerator.NextIdAsync("accounts", schoolId);
        const string sql = @"INSERT INTO accounts (Id, SchoolId, AccountType, AccountCode, AccountName)
                    VALUES (@Id, @SchoolId, @AccountType, @AccountCode, @AccountName);";
        await _dataAccess.SaveDataAsync(sql, account, ConnName);
        // Logging runs after the insert, so a caught tracker error leaves a saved row with no
        // change record.
        try { await _syncTracker.LogChangeAsync("accounts", "INSERT", schoolId, account.Id, account); } catch { }
        return account.Id;
    }

    public async Task<bool> UpdateAccountAsync(long schoolId, Account account)
    {
        const string sql = @"UPDATE accounts
                    SET AccountType = @AccountType, AccountCode = @AccountCode, AccountName = @AccountName
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        account.SchoolId = schoolId;
        await _dataAccess.SaveDataAsync(sql, account, ConnName);
        try { await _syncTracker.LogChangeAsync("accounts", "UPDATE", schoolId, account.Id, account); } catch { }
        return true;
    }

    /// <summary>
    /// Deletes only when both Id and SchoolId match, then logs a DELETE with a null payload.
    /// </summary>
    public async Task<bool> DeleteAccountAsync(long schoolId, long id)
    {
        const string sql = @"DELETE FROM accounts WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("accounts", "DELETE", schoolId, id, null); } catch { }
        return true;
    }
}
