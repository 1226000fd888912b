/*
 * Declares account data access, always for one school: every method takes its id first, and
 * revenue accounts have a read of their own.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Account data access.
/// </summary>
public interface IAccountRepository
{
    Task<List<Models.Account>> GetAccountsBySchoolAsync(long schoolId);
    Task<List<Models.Account>> GetRevenueAccountsAsync(long schoolId);
    Task<long> InsertAccountAsync(long schoolId, Models.Account account);
    Task<bool> UpdateAccountAsync(long schoolId, Models.Account account);
    Task<bool> DeleteAccountAsync(long schoolId, long id);
}
