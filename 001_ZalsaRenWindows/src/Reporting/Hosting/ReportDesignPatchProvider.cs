/*
 * Reads the current school's saved design-override rows once into an immutable dictionary keyed by
 * report type and design code, tagging each patch with a hash of its JSON, and then answers
 * synchronous lookups from that set without touching the database. PrimeAsync must be awaited
 * before lookups can see saved patches; until then, or once the current school differs from the
 * one loaded, lookups return null. A draft set by Preempt wins over the loaded set for its one key
 * until ClearPreempt, and Invalidate drops the loaded set so the next PrimeAsync reads the rows
 * again.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Core.Definitions;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Supplies the user's saved design patches to the compile route, so the Reporting graph
/// does not reach into the data layer itself. Patches are read from the design-override
/// rows of the current school; the headless render entry passes no provider at all.
/// <para>
/// The provider keeps ONE school's patch set at a time (the shell's current school) and
/// treats it as stale as soon as the current school changes. Each entry carries a
/// fingerprint of its patch so compiled templates can be cached per patch.
/// </para>
/// </summary>
public sealed class ReportDesignPatchProvider : IReportDesignPatchProvider
{
    private readonly ISchoolContext _context;
    private readonly IReportDesignOverrideRepository _overrides;
    private readonly IReportTypeRepository _types;
    /// <summary>
    /// A single permit, so concurrent PrimeAsync calls load the set once instead of querying in
    /// parallel.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Null until the first PrimeAsync; the stored school id lets Lookup tell when the shell has
    /// switched school.
    /// </summary>
    private (long SchoolId, ImmutableDictionary<string, PatchEntry> Patches)? _loaded;

    /// <summary>
    /// A design edit preempts the saved row for one design without touching the
    /// database or the loaded patch set, until it is cleared again.
    /// </summary>
    private (string Key, PatchEntry? Entry)? _preempted;

    /// <summary>
    /// Fingerprint identifies the patch contents, so compiled templates can be cached per patch.
    /// </summary>
    private sealed record PatchEntry(TemplatePatch Patch, string Fingerprint);

    public ReportDesignPatchProvider(
        ISchoolContext context,
        IReportDesignOverrideRepository overrides,
        IReportTypeRepository types)
    {
        _context = context;
        _overrides = overrides;
        _types = types;
    }

    /// <summary>
    /// Forgets the cached set so the next compile re-reads the store. Called by the
    /// shell after a design save/reset; <see cref="PrimeAsync"/> would otherwise keep
    /// serving the pre-save patch for the rest of the session.
    /// </summary>
    public void Invalidate() => _loaded = null;

    /// <summary>
    /// Shows <paramref name="patch"/> for one design immediately, bypassing the
    /// database — the WYSIWYG path. Empty/null patch reverts to the default look.
    /// </summary>
    public void Preempt(string reportType, string? designCode, TemplatePatch? patch)
    {
        var key = Key(reportType, designCode);
        // A null or empty patch stores (key, null) rather than clearing the draft, so Lookup
        // returns null for that key and hides any saved row too. Otherwise the fingerprint is
        // "draft-" plus 12 hex digits of a fresh GUID, so every Preempt yields a new cache key and
        // forces a new compile.
        _preempted = patch is null || patch.IsEmpty
            ? (key, null)
            : (key, new PatchEntry(patch, "draft-" + Guid.NewGuid().ToString("N")[..12]));
    }

    /// <summary>
    /// Ends the preview, so a later database reload is what the user sees again.
    /// </summary>
    public void ClearPreempt() => _preempted = null;

    /// <summary>
    /// A null design code gives "Report/" for report type "Report", the same key as an empty code.
    /// </summary>
    private static string Key(string reportType, string? designCode)
        => reportType + "/" + designCode;

    /// <summary>
    /// Returns the schoolwide user patch for one variant, or null when there is none.
    /// </summary>
    public TemplatePatch? Find(string reportType, string? designCode)
        => Lookup(reportType, designCode)?.Patch;

    public string? FingerprintOf(string reportType, string? designCode)
        => Lookup(reportType, designCode)?.Fingerprint;

    private PatchEntry? Lookup(string reportType, string? designCode)
    {
        // Checked first and case-insensitively, matching the dictionary's comparer, so a draft
        // shadows the saved patch.
        if (_preempted is { } draft
            && string.Equals(draft.Key, Key(reportType, designCode), StringComparison.OrdinalIgnoreCase))
        {
            return draft.Entry;
        }
        // A set loaded for another school is never served; it is only replaced when PrimeAsync
        // runs again.
        if (_loaded is not { } loaded || loaded.SchoolId != SafeSchoolId())
        {
            return null;
        }
        return loaded.Patches.TryGetValue(Key(reportType, designCode), out var entry) ? entry : null;
    }

    /// <summary>
    /// Hydrates the patch set once, so the synchronous compile path never blocks on I/O.
    /// </summary>
    public async Task PrimeAsync()
    {
        var schoolId = SafeSchoolId();
        // Fast path without the lock when the set already matches the current school.
        if (_loaded is { } loaded && loaded.SchoolId == schoolId)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            // Checked again under the gate, because another caller may have finished loading while
            // this one waited.
            if (_loaded is { } again && again.SchoolId == schoolId)
            {
                return;
            }

            var byKey = ImmutableDictionary.CreateBuilder<string, PatchEntry>(StringComparer.OrdinalIgnoreCase);
            // School id 0, which SafeSchoolId also returns on failure, skips the query and stores
            // an empty set, so further PrimeAsync calls return at once.
            if (schoolId > 0)
            {
                try
                {
                    var rows = await _overrides.GetAllAsync(schoolId);
                    if (rows.Count > 0)
                    {
                        // Report types are fetched only when there are rows, and map type id to
                        // type code.
                        var types = (await _types.GetAllAsync()).ToDictionary(t => t.Id, t => t.Code);
                        foreach (var row in rows)
                        {
                            if (!types.TryGetValue(row.ReportTypeId, out var code))
                            {
                                continue; // the report type is no longer known
                            }
                            var patch = TemplatePatch.FromJson(row.Patch);
                            if (patch is null || patch.IsEmpty)
                            {
                                continue;
                            }

                            // A later row with the same key replaces an earlier one.
                            byKey[Key(code, row.DesignCode)] = new PatchEntry(patch, Fingerprint(row.Patch));
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed read is just "no saved designs": untouched shipped profiles
                    // must still generate even if the database is momentarily unreachable.
                }
            }

            // Stored even after a failed read, with whatever entries were added before the
            // exception, so the read is not retried until Invalidate or a school change.
            _loaded = (schoolId, byKey.ToImmutable());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The first 16 hex characters of SHA-256 over the UTF-8 JSON; identical JSON always gives the
    /// same fingerprint, so a reload after Invalidate keeps hitting the same cache entries.
    /// </summary>
    private static string Fingerprint(string json)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16];

    /// <summary>
    /// Any exception from the school context maps to 0, which the loader treats as no school.
    /// </summary>
    private long SafeSchoolId()
    {
        try
        {
            return _context.CurrentSchoolId;
        }
        catch
        {
            return 0;
        }
    }
}
