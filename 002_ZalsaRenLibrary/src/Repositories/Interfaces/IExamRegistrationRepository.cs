/*
 * Declares exam registration access per class within a school: a plain list, a picker-ready list
 * with supervisor details, and insert, update and delete.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for ExamRegistration data access.
/// </summary>
public interface IExamRegistrationRepository
{
    /// <summary>
    /// Returns bare registration models, unlike the picker read below, which adds display fields.
    /// </summary>
    Task<List<Models.ExamRegistration>> GetByClassAsync(long schoolId, long classId);

    /// <summary>A class's exam registrations for the picker on the Exam Access
    /// form — joined with the supervisor's display info (title + name)
    /// rather than returning bare FK ids the combo couldn't display.</summary>
    Task<List<Models.DTOs.ExamPickerItem>> GetExamPickerItemsAsync(long schoolId, long classId);
    Task<long> InsertExamRegistrationAsync(long schoolId, Models.ExamRegistration reg);
    Task<bool> UpdateExamRegistrationAsync(long schoolId, Models.ExamRegistration reg);
    Task<bool> DeleteExamRegistrationAsync(long schoolId, long id);
}
