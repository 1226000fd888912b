/*
 * Loads the navigation tree: active modules, their active submodules, the links from submodules to
 * permissions, and the codes for a given set of permission ids. Each call is a standalone read on
 * the "Default" connection. The results are flat lists that relate to each other through ModuleId,
 * SubmoduleId and PermissionId.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories
{
    public class NavigationRepository : INavigationRepository
    {
        private readonly IDataAccess _dataAccess;
        private const string ConnName = "Default";

        private const string ModuleCols = "Id, ModuleCode, ModuleName, IconKind, SortOrder, IsActive";
        private const string SubmoduleCols = "Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive";
        private const string SmPermCols = "Id, SubmoduleId, PermissionId";

        public NavigationRepository(IDataAccess dataAccess)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        }

        public async Task<IEnumerable<Module>> GetAllModulesAsync()
        {
            // Inactive modules are left out. SortOrder sets the menu order, and ModuleName orders
            // modules that share a SortOrder.
            const string sql = @"SELECT Id, ModuleCode, ModuleName, IconKind, SortOrder, IsActive FROM modules WHERE IsActive = 1 ORDER BY SortOrder, ModuleName;";
            return await _dataAccess.LoadDataAsync<Module, object>(sql, new { }, ConnName);
        }

        public async Task<IEnumerable<Submodule>> GetAllSubmodulesAsync()
        {
            // Sorted by ModuleId first so each module's submodules come out together, then by
            // SortOrder and name within the module.
            const string sql = @"SELECT Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive FROM submodules WHERE IsActive = 1 ORDER BY ModuleId, SortOrder, SubmoduleName;";
            return await _dataAccess.LoadDataAsync<Submodule, object>(sql, new { }, ConnName);
        }

        public async Task<IEnumerable<SubmodulePermission>> GetAllSubmodulePermissionsAsync()
        {
            // Unlike the two queries above, this returns every link without an active filter.
            const string sql = @"SELECT Id, SubmoduleId, PermissionId FROM submodulepermissions;";
            return await _dataAccess.LoadDataAsync<SubmodulePermission, object>(sql, new { }, ConnName);
        }

        public async Task<IReadOnlyDictionary<long, string>> GetPermissionCodesByIdsAsync(IEnumerable<long> permissionIds)
        {
            // Null input is treated as empty, and duplicates are removed so each id is sent once.
            var ids = permissionIds?.Distinct().ToList() ?? new List<long>();
            if (ids.Count == 0)
            {
                return new Dictionary<long, string>();
            }

            // Dapper expands the list into one parameter per id. Ids with no matching permission
            // are simply absent from the returned dictionary.
            const string sql = @"SELECT Id, PermissionCode FROM permissions WHERE Id IN @Ids;";
            var rows = await _dataAccess.LoadDataAsync<PermissionCodeRow, object>(
                sql, new { Ids = ids }, ConnName);
            return rows.ToDictionary(r => r.Id, r => r.PermissionCode);
        }

        // LoadDataAsync<T> needs a concrete, mappable type — an anonymous projection won't do.
        private sealed class PermissionCodeRow
        {
            public long Id { get; set; }
            public string PermissionCode { get; set; } = string.Empty;
        }
    }
}
