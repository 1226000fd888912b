/*
 * Declares discount access per school and academic year, read by school, student, class or id.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Discount data access.
/// </summary>
public interface IDiscountRepository
{
    Task<List<Models.Discount>> GetBySchoolAsync(long schoolId, long academicYearId);
    Task<List<Models.Discount>> GetByStudentAsync(long schoolId, long studentId, long academicYearId);
    Task<List<Models.Discount>> GetByClassAsync(long schoolId, long classId, long academicYearId);
    Task<Models.Discount> GetByIdAsync(long schoolId, long id);
    Task<long> InsertAsync(long schoolId, Models.Discount discount);
    /// <summary>
    /// Only the amount changes here, and it is a long, so amounts are whole numbers.
    /// </summary>
    Task<bool> UpdateAmountAsync(long schoolId, long id, long newAmount);
    Task<bool> DeleteAsync(long schoolId, long id);
}
