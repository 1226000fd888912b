/*
 * Declares global storage for platform administrators and their audit trail. It covers lookup,
 * creation, password changes, activation changes, sign-in recording, and audit writes and reads.
 */
using ZalsaRen.Library.Models.Platform;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for the PLATFORM identity (GLOBAL — no schoolId).
    /// </summary>
    public interface IPlatformAdminRepository
    {
        Task<PlatformAdmin?> GetByUserNameAsync(string userName);
        Task<PlatformAdmin?> GetByIdAsync(long id);
        Task<IReadOnlyList<PlatformAdmin>> GetAllAsync();
        Task<bool> AnyExistAsync();
        Task<long> InsertAsync(PlatformAdmin admin);
        /// <summary>
        /// Stores the new hash and salt together. mustChange flags whether the password has to be
        /// replaced at a later sign-in.
        /// </summary>
        Task<bool> UpdatePasswordAsync(long id, string hash, string salt, bool mustChange);
        Task RecordSignInAsync(long id);
        Task<bool> SetActiveAsync(long id, bool isActive);
        Task<long> WriteAuditAsync(PlatformAuditEntry entry);
        /// <summary>Newest first; null school = whole-platform trail.</summary>
        Task<IReadOnlyList<PlatformAuditEntry>> GetAuditAsync(long? targetSchoolId, int limit);
    }
}
