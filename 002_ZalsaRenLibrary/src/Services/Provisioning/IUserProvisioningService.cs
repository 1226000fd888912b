/*
 * Three separate provisioning writes, each reporting only success or failure as a bool.
 */
using System.Threading.Tasks;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>Links super-admins to a school's year and creates the staff record behind a school user.</summary>
public interface IUserProvisioningService
{
    Task<bool> LinkSuperAdminToSchoolAsync(long superAdminUserId, long schoolId, long academicYearId);

    /// <summary>
    /// Unlike the call above, this takes no user id; which user counts as the seeded super-admin is
    /// decided behind the interface.
    /// </summary>
    Task<bool> LinkSeededSuperAdminAsync(long schoolId, long academicYearId);

    Task<bool> CreateStaffEmployeeRecordAsync(long schoolId, long userSchoolId, long academicYearId);
}
