/*
 * Exposes the permitted navigation tree: the top-level modules, and each module's submodules
 * looked up by the module's page name. The lists can be replaced, so re-read them whenever
 * CatalogChanged fires.
 */
using ZalsaRen.Windows.Models;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Immutable nav hierarchy filtered by permission + system.
/// </summary>
public interface INavigationCatalog
{
    IReadOnlyList<ModuleNavItem> VisibleModules { get; }
    IReadOnlyList<SubmoduleNavItem> GetSubmodulesFor(string modulePageName);

    /// <summary>
    /// Raised after a refresh or reset. Subscribers that hold references to
    /// VisibleModules or submodule lists must re-enumerate.
    /// </summary>
    event EventHandler? CatalogChanged;
}
