/*
 * Declares the fee-control read: one row per registered student for a year, and one student's
 * breakdown by fee.
 */
namespace ZalsaRen.Library.Services.Finance;

public interface IFeeControlService
{
    /// <summary>Every registered student's due, paid, discount and balance, with the class filter options.</summary>
    Task<FeeControlData> GetAsync(long schoolId, long academicYearId);

    /// <summary>One line per fee the student's class is charged.</summary>
    Task<IReadOnlyList<StudentFeeLine>> GetBreakdownAsync(long schoolId, long academicYearId, long studentId, long classId);
}
