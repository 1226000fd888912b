/*
 * Declares role and permission management. It covers role CRUD and lookups by id or name, the
 * global permission and role-permission lists, adding and removing links, and per-school reads of
 * a user's roles and permissions. A single-code permission check completes the set.
 */
namespace ZalsaRen.Library.Repositories.Interfaces
{
    using Models;
    /// <summary>
    /// Interface for role and permission management operations
    /// </summary>
    public interface IRoleRepository
    {
        // Role operations
        Task<IEnumerable<Role>> GetAllRolesAsync();
        Task<Role?> GetRoleByIdAsync(long roleId);
        Task<Role?> GetRoleByNameAsync(string roleName);
        Task<long> InsertRoleAsync(Role role);
        Task<bool> UpdateRoleAsync(Role role);
        Task<bool> DeleteRoleAsync(long roleId);
        /// <summary>
        /// Roles themselves are read without a school, but a user's roles are asked for per school,
        /// so schoolId is required here.
        /// </summary>
        Task<IEnumerable<Role>> GetUserRolesForSchoolAsync(long userId, long schoolId);

        // Permission operations
        Task<IEnumerable<Permission>> GetAllPermissionsAsync();
        Task<IEnumerable<Permission>> GetRolePermissionsAsync(long roleId);

        // Bulk reads: every role-permission link, and a user's permission set
        // at one school.

        Task<IEnumerable<RolePermission>> GetAllRolePermissionsAsync();
        
        Task<IEnumerable<Permission>> GetUserPermissionsForSchoolAsync(long userId, long schoolId);
        Task<long> AssignPermissionToRoleAsync(RolePermission rolePermission);
        Task<bool> RemovePermissionFromRoleAsync(long roleId, long permissionId);
        /// <summary>
        /// Note the parameter order: schoolId comes first here, while userId comes first in the two
        /// per-school reads above.
        /// </summary>
        Task<bool> UserHasPermissionAsync(long schoolId, long userId, string permissionCode);
    }
}
