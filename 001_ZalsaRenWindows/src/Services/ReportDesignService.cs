/*
 * Lists report types and their designs, and reads and writes each school's per-type preference:
 * chosen design, signer, stamp and letterhead. Types and designs are cached for the life of the
 * instance under one lock, while preferences are read fresh on every call. Every public method
 * first resolves the type code through the cached list, which throws for an unregistered code. The
 * signing and letterhead setters first resolve the effective design, so the preference row keeps a
 * design id. With no current school, the getters fall back to defaults and the setters throw.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Models.Reports;
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Windows.Services;

public sealed class ReportDesignService : IReportDesignService
{
    private readonly IReportTypeRepository    _typeRepo;
    private readonly IReportDesignRepository  _designRepo;
    private readonly IReportPreferenceRepository _prefRepo;
    private readonly ISchoolContext           _schoolContext;

    // Session-lived cache.
    private IReadOnlyList<ReportTypeInfo>? _typesCache;
    private readonly Dictionary<long, IReadOnlyList<ReportDesignInfo>> _designsCache = new();
    private readonly object _cacheLock = new();

    public ReportDesignService(
        IReportTypeRepository typeRepo,
        IReportDesignRepository designRepo,
        IReportPreferenceRepository prefRepo,
        ISchoolContext schoolContext)
    {
        _typeRepo      = typeRepo     ?? throw new ArgumentNullException(nameof(typeRepo));
        _designRepo    = designRepo   ?? throw new ArgumentNullException(nameof(designRepo));
        _prefRepo      = prefRepo     ?? throw new ArgumentNullException(nameof(prefRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
    }

    // -------------------------------------------------------------------
    // IReportDesignService
    // -------------------------------------------------------------------

    public async Task<IReadOnlyList<ReportTypeInfo>> GetReportTypesAsync()
    {
        // Concurrent first calls may each query the repository; the last list assigned is kept,
        // and each caller returns the list it built.
        if (_typesCache is not null) return _typesCache;

        var types = await _typeRepo.GetAllAsync();
        var result = types.Select(r => new ReportTypeInfo(
            r.Id, r.Code, r.Name, r.Description,
            ParseSize(r.Size), r.DataSourceName)).ToList();

        lock (_cacheLock) { _typesCache = result; }
        return result;
    }

    public async Task<IReadOnlyList<ReportDesignInfo>> GetDesignsAsync(string reportTypeCode)
    {
        var type = await ResolveTypeAsync(reportTypeCode);

        // The lock cannot be held across an await, so the cache is checked and filled under two
        // separate locks.
        lock (_cacheLock)
        {
            if (_designsCache.TryGetValue(type.Id, out var cached)) return cached;
        }

        // Catalog names, descriptions and template paths are laid over the database rows before
        // caching.
        var designs = (await _designRepo.GetByTypeAsync(type.Id))
            .Select(d => WithCatalog(type.Code, ToInfo(d))).ToList();

        lock (_cacheLock) { _designsCache[type.Id] = designs; }
        return designs;
    }

    public async Task<ReportDesignInfo> GetSelectedDesignAsync(string reportTypeCode)
    {
        var type    = await ResolveTypeAsync(reportTypeCode);
        var designs = await GetDesignsAsync(reportTypeCode);

        // A failing school context gives 0 here, so the preference lookup is skipped.
        long schoolId = SafeSchoolId();
        if (schoolId > 0)
        {
            var pref = await _prefRepo.GetAsync(schoolId, type.Id);
            if (pref is not null)
            {
                // A stored design id that is no longer among the type's designs is ignored, and
                // the fallback below applies.
                var match = designs.FirstOrDefault(d => d.Id == pref.DesignId);
                if (match is not null) return match;
            }
        }

        // For example, designs [A, B(default)] give B; with no default, A; with an empty list,
        // InvalidOperationException.
        return designs.FirstOrDefault(d => d.IsDefault)
            ?? designs.FirstOrDefault()
            ?? throw new InvalidOperationException($"No designs registered for report type '{reportTypeCode}'.");
    }

    public async Task SetSelectedDesignAsync(string reportTypeCode, long designId)
    {
        var type     = await ResolveTypeAsync(reportTypeCode);
        long schoolId = SafeSchoolId();
        if (schoolId <= 0)
            throw new InvalidOperationException(
                "Cannot save a report-design preference without a current school context.");

        await _prefRepo.UpsertAsync(schoolId, type.Id, designId);
    }

    public async Task<ReportSigningChoice> GetSigningAsync(string reportTypeCode)
    {
        var type = await ResolveTypeAsync(reportTypeCode);
        long schoolId = SafeSchoolId();
        // No school gives the same (null, false) as a missing preference row.
        if (schoolId <= 0) return new ReportSigningChoice(null, false);

        var pref = await _prefRepo.GetAsync(schoolId, type.Id);
        return pref is null
            ? new ReportSigningChoice(null, false)
            : new ReportSigningChoice(pref.SignatoryId, pref.ShowStamp);
    }

    public async Task SetSigningAsync(string reportTypeCode, long? signatoryId, bool showStamp)
    {
        var type     = await ResolveTypeAsync(reportTypeCode);
        long schoolId = SafeSchoolId();
        if (schoolId <= 0)
            throw new InvalidOperationException(
                "Cannot save a report signing choice without a current school context.");

        // The design to preserve is the currently effective one.
        var design = await GetSelectedDesignAsync(reportTypeCode);
        await _prefRepo.SetSigningAsync(schoolId, type.Id, design.Id, signatoryId, showStamp);
    }

    public async Task<LetterheadDesign> GetLetterheadAsync(string reportTypeCode)
    {
        var type = await ResolveTypeAsync(reportTypeCode);
        long schoolId = SafeSchoolId();
        if (schoolId <= 0) return LetterheadCatalog.Default;

        var pref = await _prefRepo.GetAsync(schoolId, type.Id);
        // A missing preference row passes a null code to the catalogue lookup.
        return LetterheadCatalog.Find(pref?.LetterheadCode);
    }

    public async Task SetLetterheadAsync(string reportTypeCode, string letterheadCode)
    {
        var type     = await ResolveTypeAsync(reportTypeCode);
        long schoolId = SafeSchoolId();
        if (schoolId <= 0)
            throw new InvalidOperationException(
                "Cannot save a letterhead choice without a current school context.");

        // The code is looked up in the catalogue before persisting, so what is
        // stored is always the code of a catalogued letterhead.
        var design = await GetSelectedDesignAsync(reportTypeCode);
        // The stored code comes from the catalogue entry that Find returns, not from the caller's
        // argument.
        await _prefRepo.SetLetterheadAsync(schoolId, type.Id, design.Id,
            LetterheadCatalog.Find(letterheadCode).Code);
    }

    // -------------------------------------------------------------------
    // helpers
    // -------------------------------------------------------------------

    private async Task<ReportTypeInfo> ResolveTypeAsync(string code)
    {
        var types = await GetReportTypesAsync();
        return types.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Report type '{code}' is not registered.");
    }

    // CurrentSchoolId may throw when there is no school context; treat that as 0.
    private long SafeSchoolId()
    {
        // Any exception from the context counts as no school.
        try { return _schoolContext.CurrentSchoolId; }
        catch { return 0; }
    }

    private static ReportDesignInfo ToInfo(Library.Models.ReportDesign d) =>
        new(d.Id, d.ReportTypeId, d.Code, d.Name, d.Description, d.IsDefault, d.IsSystem);

    /// <summary>
    /// Overlay the current branded name, description and template path from the
    /// catalog onto a DB-enumerated design, pulling from <see cref="ReportCatalog"/>.
    /// If no catalog entry matches (reportTypeCode + design Code), the original
    /// info is returned unchanged. Id/flags from the DB never change.
    /// </summary>
    internal static ReportDesignInfo WithCatalog(string reportTypeCode, ReportDesignInfo info)
    {
        var cat = ReportCatalog.Find(reportTypeCode, info.Code);
        if (cat is null) return info;

        // The with-expression keeps Id, ReportTypeId, IsDefault and IsSystem from the database and
        // replaces only the text fields and path.
        return info with
        {
            Name          = cat.Name,
            Description   = cat.Description,
            TemplatePath  = cat.TemplatePath
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "A5Portrait" gives A5Portrait, while "a5portrait",
    /// null or an unknown value falls to A4Portrait.
    /// </summary>
    private static ReportSize ParseSize(string size) => size switch
    {
        "A4Landscape" => ReportSize.A4Landscape,
        "A5Portrait"  => ReportSize.A5Portrait,
        _             => ReportSize.A4Portrait
    };
}
