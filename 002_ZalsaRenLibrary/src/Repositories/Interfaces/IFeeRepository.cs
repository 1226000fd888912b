/*
 * Declares fee data access for one school: all fees, one fee by id, and insert, update and delete.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Fee data access.
/// </summary>
public interface IFeeRepository
{
    Task<List<Models.Fee>> GetFeesBySchoolAsync(long schoolId);
    Task<Models.Fee> GetFeeByIdAsync(long schoolId, long feeId);
    Task<long> InsertFeeAsync(long schoolId, Models.Fee fee);
    Task<bool> UpdateFeeAsync(long schoolId, Models.Fee fee);
    Task<bool> DeleteFeeAsync(long schoolId, long feeId);
}
