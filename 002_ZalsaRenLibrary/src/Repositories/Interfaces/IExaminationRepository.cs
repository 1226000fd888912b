/*
 * Declares examination data access within a school, read either by session or by academic year,
 * with insert, update and delete by exam id.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Examination data access.
/// </summary>
public interface IExaminationRepository
{
    Task<List<Models.Examination>> GetExaminationsBySessionAsync(long schoolId, long sessionId);
    Task<List<Models.Examination>> GetExaminationsByYearAsync(long schoolId, long academicYearId);
    Task<long> InsertExaminationAsync(long schoolId, Models.Examination exam);
    Task<bool> UpdateExaminationAsync(long schoolId, Models.Examination exam);
    Task<bool> DeleteExaminationAsync(long schoolId, long examId);
}
