/*
 * Opens a catalogued report design with the current school's saved patch, draws a first-page
 * bitmap preview of the patched template against sample data, and saves, reverts or temporarily
 * pre-empts that patch. OpenAsync builds a ReportDesignDraft, and Render, Check, BeginPreview and
 * SaveAsync all take that draft back. The draft's Patch is its editable part, and SaveAsync prunes
 * it in place before storing it. Every write goes through the override repository, keyed by
 * current school, report type id and design code. Each write then invalidates the patch provider
 * and clears any pre-empted patch, so the stored design is the one in force.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Documents;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Reporting.Viewer;

namespace ZalsaRen.Windows.Services;

public sealed class ReportDesignerService : IReportDesignerService
{
    private readonly IReportTypeRepository _types;
    /// <summary>
    /// Optional; when it is absent, or fetching branding fails, drafts open with a null school
    /// theme.
    /// </summary>
    private readonly ISchoolBrandingProvider? _branding;
    private readonly IReportDesignOverrideRepository _overrides;
    private readonly IReportDesignPatchProvider _patches;
    private readonly IReportEngineHost _host;
    private readonly ISchoolContext _context;
    /// <summary>
    /// Optional; without a session or current user, saved overrides record a null user id.
    /// </summary>
    private readonly IUserSessionService? _session;

    public ReportDesignerService(
        IReportTypeRepository types,
        IReportDesignOverrideRepository overrides,
        IReportDesignPatchProvider patches,
        IReportEngineHost host,
        ISchoolContext context,
        IUserSessionService? session = null,
        ISchoolBrandingProvider? branding = null)
    {
        _types = types;
        _overrides = overrides;
        _patches = patches;
        _host = host;
        _context = context;
        _session = session;
        _branding = branding;
    }

    // ---- open -------------------------------------------------------

    /// <summary>Load design and customise it. Null if unknown.</summary>
    public async Task<ReportDesignDraft?> OpenAsync(
        string reportTypeCode, string designCode)
    {
        // An unknown type/design pair returns null before any template is loaded or any query
        // runs.
        var design = ReportCatalog.Find(reportTypeCode, designCode);
        if (design is null) return null;

        var compiled = _host.LoadShipped(design.TemplatePath);

        var saved   = await FindAsync(reportTypeCode, designCode);
        // When FromJson yields null, for instance because no row is saved, an empty patch is used,
        // so a draft always has a patch to edit.
        var patch   = TemplatePatch.FromJson(saved?.Patch) ?? new TemplatePatch();

        ThemeDefinition? schoolTheme = null;
        // Every failure here is swallowed, so a branding problem never stops the designer opening.
        try { if (_branding is not null) schoolTheme = (await _branding.GetAsync()).Theme; }
        catch (Exception) { /* Optional. */ }

        return new ReportDesignDraft(
            reportTypeCode, designCode, design.Name, design.TemplatePath,
            compiled,
            EditableElements.Of(compiled),
            compiled.Styles.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
            patch, schoolTheme);
    }

    // ---- preview ----------------------------------------------------

    /// <summary>
    /// Draw the report as it would print now, custom design and all. Null instead
    /// of throwing.
    /// </summary>
    public RenderedPreview? Render(ReportDesignDraft draft, double scale = 1.0)
    {
        ArgumentNullException.ThrowIfNull(draft);
        try
        {
            // The patch is re-applied to the shipped template on every render, and the entries it
            // rejected are passed through to the preview.
            var patched = TemplatePatcher.Apply(draft.Template, draft.Patch);

            // An engine, not a PDF generator: template in, bitmap out.
            if (!DocumentSchemas.TryGet(patched.Template.DataSchema, out var schema)) return null;
            // An unknown data schema or a template that fails to compile gives null; past the
            // argument check, every exception is caught and also gives null.
            var checkedTemplate = CompiledTemplate.Compile(patched.Template, schema, _host.Strings, _host.Fonts);
            if (checkedTemplate.HasErrors) return null;

            // Only one sample document is needed, because only the first page is drawn.
            var documents = SampleDocuments.ForTemplate(
                patched.Template.Key, patched.Template.DataSchema, count: 1,
                imagesDirectory: Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"));
            if (documents.Count == 0) return null;

            var info = new ReportInfo { Language = "en", PrintedBy = string.Empty, PrintedOn = DateTime.Now };
            var context = new ReportContext(info, _host.Strings)
            {
                SchoolTheme = draft.SchoolTheme,
                // A bands report gets the default letterhead, so the preview
                // shows the letter paper it prints on.
                Letterhead = patched.Template.Page.Bands ? TryLetterhead() : null,
            };

            // The layout engine is disposable, so it is disposed when done.
            using var layout = new FixedLayoutEngine(_host.Fonts, _host.Images, _host.Icons);
            // The sample document is laid out with the school theme and, for bands reports, a
            // letterhead.
            var doc = layout.Layout(checkedTemplate, documents[0], context);
            // A layout with no pages gives null rather than an empty image.
            if (doc.Pages.Count == 0) return null;

            try
            {
                // PageCount reports all laid-out pages even though only page one is drawn; the
                // finally block disposes every page, drawn or not, even if drawing throws.
                var image = PageBitmapRenderer.Render(doc.Pages[0], scale, trimOnly: false);
                return new RenderedPreview(image, doc.Pages.Count, patched.Rejected);
            }
            finally
            {
                foreach (var page in doc.Pages) page.Dispose();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The default letterhead, or null when it cannot be loaded.
    /// </summary>
    private CompiledTemplate? TryLetterhead()
    {
        try
        {
            // Any load failure returns null, so the preview is drawn without a letterhead instead
            // of failing.
            return _host.LoadTemplate(LetterheadCatalog.Default.TemplatePath);
        }
        catch { return null; }
    }

    // ---- check / preview mode ---------------------------------------

    public TemplatePatchResult Check(ReportDesignDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Runs the same patch step as Render without drawing, so the editor can list rejected
        // entries cheaply.
        return TemplatePatcher.Apply(draft.Template, draft.Patch);
    }

    /// <summary>
    /// Put the draft's patch in force for this report type while it is edited. It
    /// has not been saved, so otherwise opening the report would print the OLD
    /// design while the editor shows the new one.
    /// </summary>
    public void BeginPreview(ReportDesignDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The pre-empt stays in force until EndPreview, SaveAsync or RevertAsync clears it.
        _patches.Preempt(draft.ReportTypeCode, draft.DesignCode, draft.Patch);
    }

    /// <summary>Back to the saved design. Safe to call when nothing was begun.</summary>
    public void EndPreview() => _patches.ClearPreempt();

    // ---- save / revert ----------------------------------------------

    public async Task SaveAsync(ReportDesignDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Drop emptied buckets, so what is stored is what would be re-applied, and
        // a styled-but-emptied element is gone rather than a leftover box.
        Prune(draft.Patch);

        // A patch that is empty after pruning deletes the stored row instead of saving empty JSON,
        // and RevertAsync does the invalidate and clear steps itself.
        if (draft.Patch.IsEmpty)
        {
            await RevertAsync(draft.ReportTypeCode, draft.DesignCode);
            return;
        }

        var type = await TypeIdAsync(draft.ReportTypeCode);
        // TypeIdAsync throws for an unregistered type code before anything is written.
        await _overrides.UpsertAsync(
            _context.CurrentSchoolId, type, draft.DesignCode,
            draft.Patch.ToJson(), _session?.CurrentUser?.Id);

        // Cached patches are dropped so the next print reads the row just stored.
        _patches.Invalidate();
        _patches.ClearPreempt();   // The saved design is what is in force now.
    }

    public async Task RevertAsync(string reportTypeCode, string designCode)
    {
        var type = await TypeIdAsync(reportTypeCode);
        // Deleting reverts to the shipped design for this school, type and design code.
        await _overrides.DeleteAsync(_context.CurrentSchoolId, type, designCode);
        _patches.Invalidate();
        _patches.ClearPreempt();
    }

    /// <summary>Remove empty element buckets and empty style entries from a patch.</summary>
    public static void Prune(TemplatePatch patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        // Keys are copied to a list first, so the dictionary is not changed while it is
        // enumerated; a null bucket counts as empty.
        foreach (var key in patch.Elements.Where(e => e.Value is null || e.Value.IsEmpty)
                                          .Select(e => e.Key).ToList())
            patch.Elements.Remove(key);
        foreach (var key in patch.Styles.Where(s => ElementPatch.IsEmptyStyle(s.Value)).Select(s => s.Key).ToList())
            patch.Styles.Remove(key);
    }

    // ---- badges -----------------------------------------------------

    /// <summary>
    /// "type/design" keys having a stored patch for the current school — one
    /// query, so the menu marks every customised report without a query per row.
    /// </summary>
    public async Task<IReadOnlySet<string>> CustomisedLooksAsync()
    {
        // Codes compare case-insensitively, so a caller's casing of "type/design" does not matter.
        var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var school = _context.CurrentSchoolId;
        // Without a current school, the result is an empty set and no query runs.
        if (school <= 0) return marks;

        var rows = await _overrides.GetAllAsync(school);
        if (rows.Count == 0) return marks;

        // Types are fetched once and mapped id to code; a row whose type id is not in the map is
        // skipped.
        var typeCodes = (await _types.GetAllAsync())
                            .ToDictionary(t => t.Id, t => t.Code);
        foreach (var row in rows)
        {
            var patch = TemplatePatch.FromJson(row.Patch);
            if (patch is null || patch.IsEmpty) continue;   // A stored but empty patch customises nothing.
            if (typeCodes.TryGetValue(row.ReportTypeId, out var code))
                marks.Add(code + "/" + row.DesignCode);
        }
        return marks;
    }

    // ---- helpers ----------------------------------------------------

    private async Task<ReportDesignOverride?> FindAsync(string reportTypeCode, string designCode)
    {
        var school = _context.CurrentSchoolId;
        // Without a current school there is no saved override, so OpenAsync starts from an empty
        // patch.
        if (school <= 0) return null;
        return await _overrides.GetAsync(school, await TypeIdAsync(reportTypeCode), designCode);
    }

    private async Task<long> TypeIdAsync(string reportTypeCode)
    {
        // Loads every type on each call and matches the code case-insensitively; an unknown code
        // throws InvalidOperationException.
        var types = await _types.GetAllAsync();
        var row = types.FirstOrDefault(t => string.Equals(t.Code, reportTypeCode, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException($"Report type '{reportTypeCode}' is not registered.");
        return row.Id;
    }
}
