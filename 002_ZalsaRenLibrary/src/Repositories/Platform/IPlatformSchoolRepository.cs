/*
 * Platform-level school reads with no tenant filter: all schools, one school that may be null, the
 * current academic year as an optional id and label, and a school's devices.
 */
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Repositories.Platform;

/// <summary>
/// Platform-wide school administration — cross-school reads that the
/// tenant-filtered school repository can't answer.
/// </summary>
public interface IPlatformSchoolRepository
{
    Task<IReadOnlyList<SchoolAdminRow>> GetAllAsync();
    Task<SchoolAdminRow?> GetAsync(long schoolId);
    Task<(long Id, string Name)?> GetCurrentAcademicYearAsync();
    Task<IReadOnlyList<SchoolDeviceRow>> GetDevicesAsync(long schoolId);
}
