using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for role_applications: a user's request for an extra role
    /// at their school, decided by a school admin.
    /// </summary>
    public interface IRoleApplicationRepository
    {
        /// <summary>Inserts a pending application; returns the new id.</summary>
        Task<long> SubmitAsync(RoleApplication application);

        /// <summary>The applicant's own applications.</summary>
        Task<IEnumerable<RoleApplication>> GetForUserAsync(long userId);

        /// <summary>A school's pending queue (the admin badge + inbox).</summary>
        Task<IEnumerable<RoleApplication>> GetPendingForSchoolAsync(long schoolId);

        /// <summary>True when the user already has a pending application for this
        /// exact (school, role).</summary>
        Task<bool> HasPendingAsync(long userId, long schoolId, long roleId);

        /// <summary>
        /// Records a decision. Returns TRUE when it wrote the decision; FALSE when
        /// it was already decided.
        /// </summary>
        Task<bool> SetStatusAsync(long applicationId, string status, long reviewedBy);
    }
}
