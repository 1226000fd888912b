/*
 * Declares school-neutral reads of the whole menu tree: modules, submodules and their permission
 * links. None of them take a schoolId. A separate lookup returns permission codes for chosen ids
 * only.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// The navigation tree lives in GLOBAL, school-neutral tables
    /// (modules / submodules / submodule_permissions) — the menu's shape
    /// is identical for every tenant; only which users can open which
    /// node differs, and that is resolved at sign-in.
    /// </summary>
    public interface INavigationRepository
    {
        /// <summary>
        /// These three reads take no filter arguments, so each returns every module, every
        /// submodule or every submodule-permission link.
        /// </summary>
        Task<IEnumerable<Module>> GetAllModulesAsync();
        Task<IEnumerable<Submodule>> GetAllSubmodulesAsync();
        Task<IEnumerable<SubmodulePermission>> GetAllSubmodulePermissionsAsync();

        /// <summary>Permission id -> short code, fetched ONLY for the
        /// given permission ids.</summary>
        Task<IReadOnlyDictionary<long, string>> GetPermissionCodesByIdsAsync(IEnumerable<long> permissionIds);
    }
}
