/*
 * Builds and caches the navigation menu for the signed-in user. On a session change it reads
 * modules, submodules and their permission mappings from the repository and keeps only the
 * submodules the session can reach. It then keeps the modules that still have something to show,
 * and stores everything twice: once with the DB labels and once with localised labels. A language
 * change only relabels from the DB-labelled copies, with no repository call. Both paths replace
 * whole lists and dictionaries in the fields instead of editing them, then raise CatalogChanged so
 * consumers reread VisibleModules and GetSubmodulesFor.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.Models;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Cache of visible modules + submodules for the engaged person.
///
/// Subscribes <see cref="IUserSessionService.SessionChanged"/> on construction so the cache rebuilds
/// after every login. Without the subscription, any consumer that captured the catalog in its constructor
/// would be stuck on the first person's modules for the entire app lifetime.
/// </summary>
public class NavigationCatalog : INavigationCatalog
{
    private readonly INavigationRepository _repo;
    private readonly IUserSessionService   _session;
    private readonly ILocalizationService  _localization;

    /// <summary>
    /// Localised views that the public members hand out, keyed by page name and not by module code
    /// or id.
    /// </summary>
    private IReadOnlyList<ModuleNavItem>     _visibleModules = Array.Empty<ModuleNavItem>();
    private Dictionary<string, IReadOnlyList<SubmoduleNavItem>> _submodulesByModulePage = new(StringComparer.OrdinalIgnoreCase);

    // Raw DB labels (translation key or English text from the DB). Stored separately so a language
    // switch can regenerate the localised labels without an async DB round-trip.
    private IReadOnlyList<ModuleNavItem>     _visibleModulesRaw = Array.Empty<ModuleNavItem>();
    private Dictionary<string, IReadOnlyList<SubmoduleNavItem>> _submodulesByModulePageRaw = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The reload started last, by the constructor or a session change, checked under _reloadGate
    /// so session events never run two reloads at once.
    /// </summary>
    private Task? _activeReload;
    private readonly object _reloadGate = new();

    public NavigationCatalog(INavigationRepository repo, IUserSessionService session, ILocalizationService localization)
    {
        _repo          = repo     ?? throw new ArgumentNullException(nameof(repo));
        _session       = session  ?? throw new ArgumentNullException(nameof(session));
        _localization  = localization ?? throw new ArgumentNullException(nameof(localization));

        _session.SessionChanged += OnSessionChanged;
        _localization.LanguageChanged += OnLanguageChanged;

        // If the session is already loaded by the time we subscribe, kick off the initial load.
        if (_session.IsInitialized) _activeReload = ReloadAsync();
    }

    /// <summary>
    /// Returns whatever list is current, so a caller holding an old reference keeps the old menu
    /// until it reads the property again after CatalogChanged.
    /// </summary>
    public IReadOnlyList<ModuleNavItem> VisibleModules => _visibleModules;

    public IReadOnlyList<SubmoduleNavItem> GetSubmodulesFor(string modulePageName)
    {
        if (string.IsNullOrWhiteSpace(modulePageName)) return Array.Empty<SubmoduleNavItem>();
        // The lookup ignores case, so "finance" finds the "Finance" entry, and an unknown page
        // gives an empty list instead of null.
        return _submodulesByModulePage.TryGetValue(modulePageName, out var list) ? list : Array.Empty<SubmoduleNavItem>();
    }

    public event EventHandler? CatalogChanged;

    // ---------- session lifecycle ----------

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // While a reload is still unfinished, another session change queues its reload after it.
        lock (_reloadGate)
        {
            _activeReload = _activeReload is { IsCompleted: false }
                ? ReloadAfterAsync(_activeReload)
                : ReloadAsync();
        }
    }

    private async Task ReloadAfterAsync(Task previous)
    {
        await previous;
        await ReloadAsync();
    }

    private void OnLanguageChanged(object? sender, Language e)
    {
        // Runs synchronously on the raising thread from the cached DB labels, so the new labels
        // are in place before CatalogChanged fires.
        RelabelFromCache();
        CatalogChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Re-resolve raw DB labels into localised labels using the current language.</summary>
    private void RelabelFromCache()
    {
        // Record 'with' copies leave the raw items untouched, so they can be relabelled again for
        // the next language.
        _visibleModules = _visibleModulesRaw
            .Select(m => m with { Label = ResolveModuleLabel(m.PageName, m.Label) })
            .ToList();

        var newSubm = new Dictionary<string, IReadOnlyList<SubmoduleNavItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _submodulesByModulePageRaw)
        {
            newSubm[kv.Key] = kv.Value
                .Select(s => s with { Label = ResolveSubmoduleLabel(s.PageName, s.Label) })
                .ToList();
        }
        _submodulesByModulePage = newSubm;
    }

    /// <summary>
    /// The key is built from the page name, so the Finance module looks up "Nav_Module_Finance" and
    /// passes its DB label as the second argument.
    /// </summary>
    private string ResolveModuleLabel(string pageName, string dbLabel) =>
        _localization.Translate("Nav_Module_" + pageName, dbLabel);

    private string ResolveSubmoduleLabel(string pageName, string dbLabel) =>
        _localization.Translate("Nav_Submodule_" + pageName, dbLabel);

    private async Task ReloadAsync()
    {
        try
        {
            if (!_session.IsInitialized)
            {
                // Without an initialised session, all four caches are emptied and listeners are
                // told, which leaves an empty menu.
                _visibleModules = Array.Empty<ModuleNavItem>();
                _submodulesByModulePage = new(StringComparer.OrdinalIgnoreCase);
                _visibleModulesRaw = Array.Empty<ModuleNavItem>();
                _submodulesByModulePageRaw = new(StringComparer.OrdinalIgnoreCase);
                CatalogChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Pull the catalog tables in parallel.
            var modulesTask      = _repo.GetAllModulesAsync();
            var submodulesTask   = _repo.GetAllSubmodulesAsync();
            var permsTask        = _repo.GetAllSubmodulePermissionsAsync();

            await Task.WhenAll(modulesTask, submodulesTask, permsTask);

            // All three tasks have completed after WhenAll, so Result does not block here.
            var modules     = modulesTask.Result.ToList();
            var submodules  = submodulesTask.Result.ToList();
            var smPerms     = permsTask.Result.ToList();

            // Resolve permission ids → codes once.
            var permCodesById = await _repo.GetPermissionCodesByIdsAsync(
                smPerms.Select(p => p.PermissionId).Distinct());

            // Group submodule-permission mappings by submodule: a submodule is reachable iff
            // ANY of its mapped permission codes is held by the session.
            var permsBySubmodule = smPerms
                .GroupBy(p => p.SubmoduleId)
                .ToDictionary(g => g.Key, g => g.Select(p => p.PermissionId).ToList());

            // Resolve each mapped permission id into a code, then
            // filter submodules by session membership.
            var visibleSubmodules = submodules
                .Where(sm => !permsBySubmodule.TryGetValue(sm.Id, out var perms) || perms.Count == 0
                            ? true   // SM with no permission mappings = reachable by anyone authenticated
                            : perms.Any(id => permCodesById.TryGetValue(id, out var code) && _session.HasPermission(code)))
                .ToList();

            // Only submodules that passed the permission filter are grouped here.
            var submodulesByModuleId = visibleSubmodules
                .GroupBy(sm => sm.ModuleId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // A module is visible iff it has at least one reachable submodule OR it has no submodules
            // and the member has any permission in that module.
            var modulesVisible = new List<ModuleNavItem>();
            var submodulesVisible = new Dictionary<string, IReadOnlyList<SubmoduleNavItem>>(StringComparer.OrdinalIgnoreCase);

            foreach (var m in modules.OrderBy(x => x.SortOrder))
            {
                var hasReachableSubmodules = submodulesByModuleId.TryGetValue(m.Id, out var subList) && subList.Count > 0;
                // This checks every submodule, not only visible ones. A module whose submodules
                // all failed the permission filter therefore gets no fallback and stays hidden.
                var moduleHasReachableNoSmFallback = !submodules.Any(s => s.ModuleId == m.Id)
                    && _session.HasAnyPermissionInModule(m.ModuleCode);

                if (!(hasReachableSubmodules || moduleHasReachableNoSmFallback)) continue;

                var pageName = ModuleCodeToPageName(m.ModuleCode);
                // ModuleName is stored unlocalised here and replaced by RelabelFromCache. A
                // missing icon becomes "ViewList".
                modulesVisible.Add(new ModuleNavItem(
                    m.Id, m.ModuleCode, m.ModuleName, m.IconKind ?? "ViewList", pageName, m.SortOrder));

                // subList is null when the module was admitted by the fallback, which stores an
                // empty list under its page name. For ACADEMICS the ACA_OTHER submodule is always
                // left out.
                var smList = (subList ?? Enumerable.Empty<Submodule>())
                    .Where(s => m.ModuleCode != "ACADEMICS" || s.SubmoduleCode != "ACA_OTHER")
                    .OrderBy(s => s.SortOrder)
                    .Select(s => new SubmoduleNavItem(
                        s.Id, s.ModuleId, s.SubmoduleCode, s.SubmoduleName, s.IconKind ?? "Circle", s.PageName, s.SortOrder))
                    .ToList();
                submodulesVisible[pageName] = smList;
            }

            _visibleModules     = modulesVisible;
            _submodulesByModulePage  = submodulesVisible;
            // The raw copies are taken before RelabelFromCache replaces the public fields, so they
            // keep the DB labels that later relabelling starts from.
            _visibleModulesRaw  = modulesVisible.ToList();
            _submodulesByModulePageRaw = new Dictionary<string, IReadOnlyList<SubmoduleNavItem>>(submodulesVisible, StringComparer.OrdinalIgnoreCase);
            RelabelFromCache();

            CatalogChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Keep the last known catalog on a failure; the next SessionChanged will retry.
        }
    }

    /// <summary>
    /// Two spellings of each report module code map to the same page name. Any code not listed is
    /// returned unchanged as the page name.
    /// </summary>
    private static string ModuleCodeToPageName(string moduleCode) => moduleCode switch
    {
        "HOME"            => "Home",
        "REGISTRATION"    => "Registration",
        "FINANCE"         => "Finance",
        "FINANCE_REPORTS" => "FinanceReport",
        "FINANCE_REPORT"  => "FinanceReport",
        "ACADEMICS"       => "Academics",
        "ACADEMIC_REPORTS"=> "AcademicReport",
        "ACAD_REPORT"     => "AcademicReport",
        "MANAGEMENT"      => "Management",
        _                 => moduleCode,        // unknown modules fall back to the code
    };
}
