/*
 * Reads and writes roles, permissions and the rolepermissions links, and answers whether a user
 * holds a permission at a school. A user's roles at a school are reached through userschools, the
 * user's link to that school, which must be active. From there the path goes to userschoolroles,
 * the roles attached to that link, and then to rolepermissions for the permissions. Inserts here
 * take their ids from the database through a trailing SELECT LAST_INSERT_ID() (last_insert_rowid()
 * on SQLite), and no change is sent to a sync tracker. Deleting a role only clears IsActive, while
 * removing a permission from a role deletes the link row.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Role and permission access with schema aligned CRUD.
/// </summary>
public class RoleRepository : IRoleRepository
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";
    /// <summary>
    /// Shared column lists keep every single-table select mapping the same Role and Permission
    /// properties.
    /// </summary>
    private const string RoleCols = "Id, RoleName, Description, IsSystemRole, IsActive";
    private const string PermCols = "Id, PermissionCode, PermissionName, ModuleName, Description";

    public RoleRepository(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    /// <summary>
    /// Only active roles, in name order. Inactive roles are left out.
    /// </summary>
    public async Task<IEnumerable<Role>> GetAllRolesAsync()
    {
        string sql = $"SELECT {RoleCols} FROM roles WHERE IsActive = 1 ORDER BY RoleName;";
        return await _dataAccess.LoadDataAsync<Role, dynamic>(sql, new { }, ConnName);
    }

    /// <summary>
    /// No IsActive filter, so a soft-deleted role is still returned here. Returns null when the id
    /// matches nothing.
    /// </summary>
    public async Task<Role?> GetRoleByIdAsync(long roleId)
    {
        string sql = $"SELECT {RoleCols} FROM roles WHERE Id = @Id;";
        return (await _dataAccess.LoadDataAsync<Role, dynamic>(sql, new { Id = roleId }, ConnName)).FirstOrDefault();
    }

    /// <summary>
    /// The name must match exactly. A blank or whitespace-only name throws before any query runs.
    /// </summary>
    public async Task<Role?> GetRoleByNameAsync(string roleName)
    {
        if (string.IsNullOrWhiteSpace(roleName))
            throw new ArgumentException("Role name cannot be empty.", nameof(roleName));
        string sql = $"SELECT {RoleCols} FROM roles WHERE RoleName = @RoleName;";
        return (await _dataAccess.LoadDataAsync<Role, dynamic>(sql, new { RoleName = roleName }, ConnName)).FirstOrDefault();
    }

    public async Task<long> InsertRoleAsync(Role role)
    {
        if (role == null) throw new ArgumentNullException(nameof(role));
        if (string.IsNullOrWhiteSpace(role.RoleName))
            throw new ArgumentException("Role name is required.", nameof(role));

        // Two statements run as one batch, and the second returns the id the database generated
        // for the new row.
        string sql = @"
            INSERT INTO roles (RoleName, Description, IsSystemRole, IsActive)
            VALUES (@RoleName, @Description, @IsSystemRole, @IsActive);
            SELECT LAST_INSERT_ID();";
        // FirstOrDefault turns an empty result into 0.
        return (await _dataAccess.LoadDataAsync<long, Role>(await ForDialectAsync(sql), role, ConnName)).FirstOrDefault();
    }

    public async Task<bool> UpdateRoleAsync(Role role)
    {
        if (role == null) throw new ArgumentNullException(nameof(role));
        if (role.Id <= 0) throw new ArgumentException("Invalid role ID.", nameof(role));

        string sql = @"
            UPDATE roles
            SET RoleName = @RoleName, Description = @Description,
                IsSystemRole = @IsSystemRole, IsActive = @IsActive
            WHERE Id = @Id;";
        // The result is true whenever SaveDataAsync completes, including when no row has this Id.
        await _dataAccess.SaveDataAsync(sql, role, ConnName);
        return true;
    }

    public async Task<bool> DeleteRoleAsync(long roleId)
    {
        if (roleId <= 0) throw new ArgumentException("Invalid role ID.", nameof(roleId));
        // The row stays in place. GetAllRolesAsync and GetUserRolesForSchoolAsync stop returning
        // it, but GetRoleByIdAsync and GetRoleByNameAsync still find it.
        string sql = "UPDATE roles SET IsActive = 0 WHERE Id = @Id;";
        await _dataAccess.SaveDataAsync(sql, new { Id = roleId }, ConnName);
        return true;
    }

    public async Task<IEnumerable<Role>> GetUserRolesForSchoolAsync(long userId, long schoolId)
    {
        // DISTINCT collapses repeated rows when the same role is attached to the user's school
        // link more than once.
        string sql = @"
            SELECT DISTINCT r.Id, r.RoleName, r.Description, r.IsSystemRole, r.IsActive
            FROM roles r
            INNER JOIN userschoolroles usr ON r.Id = usr.RoleId
            INNER JOIN userschools us ON usr.UserSchoolId = us.Id
            WHERE us.UserId = @UserId AND us.SchoolId = @SchoolId
              AND us.IsActive = 1 AND r.IsActive = 1;";
        return await _dataAccess.LoadDataAsync<Role, dynamic>(sql, new { UserId = userId, SchoolId = schoolId }, ConnName);
    }

    // ----- Permissions -----
    public async Task<IEnumerable<Permission>> GetAllPermissionsAsync()
    {
        // Sorted by module and then by name, which groups permissions by module.
        string sql = $"SELECT {PermCols} FROM permissions ORDER BY ModuleName, PermissionName;";
        return await _dataAccess.LoadDataAsync<Permission, dynamic>(sql, new { }, ConnName);
    }

    public async Task<IEnumerable<Permission>> GetRolePermissionsAsync(long roleId)
    {
        // Returns an empty sequence when the role has no links or does not exist.
        string sql = @"
            SELECT p.Id, p.PermissionCode, p.PermissionName, p.ModuleName, p.Description
            FROM permissions p
            INNER JOIN rolepermissions rp ON p.Id = rp.PermissionId
            WHERE rp.RoleId = @RoleId
            ORDER BY p.ModuleName, p.PermissionName;";
        return await _dataAccess.LoadDataAsync<Permission, dynamic>(sql, new { RoleId = roleId }, ConnName);
    }

    public async Task<IEnumerable<RolePermission>> GetAllRolePermissionsAsync()
    {
        string sql = @"
            SELECT rp.Id, rp.RoleId, rp.PermissionId
            FROM rolepermissions rp
            ORDER BY rp.RoleId, rp.PermissionId;";
        return await _dataAccess.LoadDataAsync<RolePermission, dynamic>(sql, new { }, ConnName);
    }

    public async Task<IEnumerable<Permission>> GetUserPermissionsForSchoolAsync(long userId, long schoolId)
    {
        // DISTINCT is needed because two roles granting the same permission would otherwise list
        // it twice.
        string sql = @"
            SELECT DISTINCT p.Id, p.PermissionCode, p.PermissionName, p.ModuleName, p.Description
            FROM permissions p
            INNER JOIN rolepermissions rp ON p.Id = rp.PermissionId
            INNER JOIN userschoolroles usr ON rp.RoleId = usr.RoleId
            INNER JOIN userschools us ON usr.UserSchoolId = us.Id
            INNER JOIN roles r ON rp.RoleId = r.Id
            WHERE us.UserId = @UserId AND us.SchoolId = @SchoolId AND us.IsActive = 1 AND r.IsActive = 1
            ORDER BY p.ModuleName, p.PermissionName;";
        return await _dataAccess.LoadDataAsync<Permission, dynamic>(sql, new { UserId = userId, SchoolId = schoolId }, ConnName);
    }

    public async Task<long> AssignPermissionToRoleAsync(RolePermission rolePermission)
    {
        if (rolePermission == null) throw new ArgumentNullException(nameof(rolePermission));
        // Same batch pattern as InsertRoleAsync: the trailing SELECT returns the new link id.
        string sql = @"
            INSERT INTO rolepermissions (RoleId, PermissionId)
            VALUES (@RoleId, @PermissionId);
            SELECT LAST_INSERT_ID();";
        return (await _dataAccess.LoadDataAsync<long, RolePermission>(await ForDialectAsync(sql), rolePermission, ConnName)).FirstOrDefault();
    }

    /// <summary>
    /// LAST_INSERT_ID() is MySQL's; on SQLite the same batch reads the new id with
    /// last_insert_rowid(), which also answers for the connection that ran the insert.
    /// </summary>
    private async Task<string> ForDialectAsync(string sql)
    {
        using var c = await _dataAccess.OpenConnectionAsync(ConnName);
        return SqlDialect.IsMySql(c) ? sql : sql.Replace("LAST_INSERT_ID()", "last_insert_rowid()");
    }

    public async Task<bool> RemovePermissionFromRoleAsync(long roleId, long permissionId)
    {
        // Deletes every link row for this role and permission pair, and still returns true when
        // none existed.
        string sql = "DELETE FROM rolepermissions WHERE RoleId = @RoleId AND PermissionId = @PermissionId;";
        await _dataAccess.SaveDataAsync(sql, new { RoleId = roleId, PermissionId = permissionId }, ConnName);
        return true;
    }

    /// <summary>
    /// Parameters come as schoolId then userId, the reverse of GetUserPermissionsForSchoolAsync.
    /// Both are long, so swapping them still compiles. A blank code throws before querying.
    /// </summary>
    public async Task<bool> UserHasPermissionAsync(long schoolId, long userId, string permissionCode)
    {
        if (string.IsNullOrWhiteSpace(permissionCode))
            throw new ArgumentException("Permission code cannot be empty.", nameof(permissionCode));
        string sql = @"
            SELECT COUNT(1)
            FROM rolepermissions rp
            INNER JOIN permissions p ON rp.PermissionId = p.Id
            INNER JOIN userschoolroles usr ON rp.RoleId = usr.RoleId
            INNER JOIN userschools us ON usr.UserSchoolId = us.Id
            INNER JOIN roles r ON rp.RoleId = r.Id
            WHERE us.SchoolId = @SchoolId AND us.UserId = @UserId AND us.IsActive = 1
              AND r.IsActive = 1
              AND p.PermissionCode = @PermissionCode;";
        // COUNT(1) can exceed 1 when several roles grant the code, but any positive count gives
        // true.
        return (await _dataAccess.LoadDataAsync<int, dynamic>(sql,
            new { SchoolId = schoolId, UserId = userId, PermissionCode = permissionCode }, ConnName)).FirstOrDefault() > 0;
    }
}
