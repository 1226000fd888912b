/*
 * Defines the kinds of money a class move weighs, and a two-step service: PlanAsync builds a
 * ClassTransferPlan, and MoveAsync carries out a plan handed to it.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Students;

/// <summary>
/// Everything the class move touches, in the order the planner works it out — fees paid in that year,
/// what that makes of the student's discount, service fees paid and signed up, and anything on the
/// account that is marked paid but is not a fee at all. A category earlier in the list is always
/// compared against what is left after the ones before it — they all draw on one account balance.
/// </summary>
public enum ClassTransferKind
{
    FeePayment,
    Discount,
    ServicePayment,
    ServiceSignUp,
    OtherPayment
}

/// <summary>Plans a student's move from one class to another and carries it out.</summary>
public interface IClassTransferService
{
    Task<ClassTransferPlan> PlanAsync(long schoolId, long academicYearId, long studentId, long fromClassId,
        long toClassId);

    /// <summary>
    /// Acts on a plan from PlanAsync rather than working one out again. moveMoney decides whether
    /// the money side of the plan is carried along with the move.
    /// </summary>
    Task<int> MoveAsync(long schoolId, long registrationId, ClassTransferPlan plan, bool moveMoney);
}
