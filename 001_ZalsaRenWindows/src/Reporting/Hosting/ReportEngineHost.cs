/*
 * Resolves layout templates under one assets root, compiles them against their data schema with
 * the shared strings and fonts, and caches the compiled result keyed by file path plus user-patch
 * fingerprint and checked against the file's write time. LoadTemplate asks the patch provider for
 * the user patch of the catalog variant a path serves, compiles the shipped layout first, then
 * tries the patched one and keeps it only if it compiles without errors. Because Find and
 * FingerprintOf on the shown provider read only its loaded set, a saved patch appears only after
 * the provider has been primed. Preview needs the localization and preference services and opens a
 * modal viewer on the compiled template; Dispose frees the image cache and, if loaded, the fonts.
 */
using System.Collections.Concurrent;
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Documents;
using ZalsaRen.Windows.Reporting.Viewer;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Everything the Reporting graph needs from its assembly, in one place. Resolves
/// relative asset paths under one assets root, so the same engine runs under the
/// desktop shell and headless (see <see cref="ForRendering"/>).
/// </summary>
public sealed class ReportEngineHost : IReportEngineHost, IDisposable
{
    private readonly ILocalizationService? _localization;
    private readonly IThemePersistenceService? _preferences;
    private readonly IReportDesignPatchProvider? _patches;
    private readonly Lazy<FontRegistry> _fonts;
    private readonly Lazy<IReportStrings> _strings;
    /// <summary>
    /// Key is the full path, or the path plus "|" and the patch fingerprint; the stored write time
    /// makes an edited template file recompile. Entries are never removed, so each distinct
    /// fingerprint, including each draft, adds one.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime ModifiedUtc, CompiledTemplate Compiled)> _templates = new(StringComparer.OrdinalIgnoreCase);

    public ReportEngineHost(ILocalizationService localization, IThemePersistenceService preferences, IReportDesignPatchProvider? patches = null, string? assetsRoot = null)
    {
        _localization = localization;
        _preferences = preferences;
        _patches = patches;

        AssetsRoot = assetsRoot ?? Path.Combine(AppContext.BaseDirectory, "Reporting");
        // ExecutionAndPublication runs each factory once even under concurrent first access;
        // nothing is read from disk until Fonts or Strings is first used.
        _fonts = new Lazy<FontRegistry>(() => FontRegistry.FromDirectory(Path.Combine(AssetsRoot, "Fonts"), "Lato"), LazyThreadSafetyMode.ExecutionAndPublication);
        _strings = new Lazy<IReportStrings>(() => ReportStrings.FromFileOrEmpty(Path.Combine(AssetsRoot, "Strings", "report-strings.json")), LazyThreadSafetyMode.ExecutionAndPublication);
        TemplatesDirectory = Path.Combine(AssetsRoot, "Templates");
    }

    /// <param name="assetsRoot">
    /// The directory holding <c>Fonts/</c>, <c>Strings/</c> and <c>Templates/</c>.
    /// Defaults to the <c>Reporting</c> folder under <see cref="AppContext.BaseDirectory"/>.
    /// </param>
    /// <remarks>
    /// No localization, preferences or patch provider. That is fine for a consumer that
    /// only compiles and renders; <see cref="Preview"/> throws instead.
    /// </remarks>
    public static ReportEngineHost ForRendering(string? assetsRoot = null)
        => new(null!, null!, null, assetsRoot);

    public string AssetsRoot { get; }
    public ImageCache Images { get; } = new(96L * 1024 * 1024);
    public FontRegistry Fonts => _fonts.Value;
    public IReportStrings Strings => _strings.Value;

    public IIconSource Icons { get; } = new MaterialIconSource();
    public string TemplatesDirectory { get; }

    /// <summary>
    /// Loads a shipped layout template without compiling it.
    /// </summary>
    public ReportTemplate LoadShipped(string relativePath) => TemplateSerializer.Load(Resolve(relativePath));

    private string Resolve(string relativePath)
    {
        // GetFullPath collapses "..", so a path such as "../x.json" resolves outside the folder
        // and fails the prefix check, which ignores case.
        var full = Path.GetFullPath(Path.Combine(TemplatesDirectory, relativePath));
        if (!full.StartsWith(Path.GetFullPath(TemplatesDirectory), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"'{relativePath}' is outside the templates folder.", nameof(relativePath));
        }

        if (!File.Exists(full))
        {
            throw new FileNotFoundException($"The report template '{relativePath}' is missing from this installation.", full);
        }

        return full;
    }

    /// <summary>Loads and compiles a shipped template. Compiled bindings are cached by file time.</summary>
    public CompiledTemplate LoadTemplate(string relativePath)
    {
        var full = Resolve(relativePath);
        // Read before loading so the cache entry is tied to the version actually compiled.
        var modified = File.GetLastWriteTimeUtc(full);

        /*
         * Overrides are looked up by the variant a relative path serves, so the user's
         * patch for that document wins over the shipped one.
         */
        TemplatePatch? userPatch = null;
        string? userPatchFingerprint = null;
        // Paths that FindByTemplate maps to no catalog variant never get a user patch.
        if (_patches is not null && ReportCatalog.FindByTemplate(relativePath) is { } variant)
        {
            try
            {
                userPatch = _patches.Find(variant.ReportType, variant.DesignCode);
                // The fingerprint is requested only when a patch was found.
                userPatchFingerprint = userPatch is null ? null : _patches.FingerprintOf(variant.ReportType, variant.DesignCode);
            }
            catch (Exception)
            {
                // A failed read must not break ordinary preview/design compilation for
                // documents without an override.
                userPatch = null;
                userPatchFingerprint = null;
            }
        }

        // For a patch with fingerprint "ab12…", the key is the full path plus "|ab12…", so the
        // shipped and patched compiles are cached side by side under different keys.
        var cacheKey = userPatch is null ? full : full + "|" + userPatchFingerprint;
        // A patch without a fingerprint is compiled on every call rather than cached under a key
        // that could not tell it apart.
        var cacheable = userPatch is null || userPatchFingerprint is not null;
        // A hit counts only when the file's write time still equals the cached one.
        if (cacheable && _templates.TryGetValue(cacheKey, out var cached) && cached.ModifiedUtc == modified)
        {
            return cached.Compiled;
        }

        var template = TemplateSerializer.Load(full);
        // The schema is looked up by the template's DataSchema name; an unknown name throws before
        // any compile.
        if (!DocumentSchemas.TryGet(template.DataSchema, out var schema))
        {
            throw new InvalidOperationException($"The template '{relativePath}' uses an unknown data type '{template.DataSchema}'.");
        }

        // The shipped layout is compiled first and throws on errors even when a patch exists, so a
        // broken shipped template fails whatever the user has saved.
        var compiled = Compile(template, schema, relativePath);

        /*
         * An invalid override must not break the document: a patch that no
         * longer compiles (for example one that hides a field the shipped layout
         * references) falls back to the shipped template.
         */
        if (userPatch is not null)
        {
            try
            {
                var result = TemplatePatcher.Apply(template, userPatch);
                var candidate = CompiledTemplate.Compile(result.Template, schema, Strings, Fonts);
                // A candidate with errors leaves the shipped compile in place, and that fallback
                // is cached under the patch key, so the same patch is not retried until the file
                // time or fingerprint changes.
                if (!candidate.HasErrors)
                {
                    compiled = candidate;
                }
            }
            catch (Exception)
            {
                /* keep the shipped template */
            }
        }

        if (cacheable)
        {
            // Overwrites any stale entry for the same key.
            _templates[cacheKey] = (modified, compiled);
        }

        return compiled;
    }

    private CompiledTemplate Compile(ReportTemplate template, ObjectSchema schema, string relativePath)
    {
        // On errors the message lists each error diagnostic on its own line after the template
        // path.
        var compiled = CompiledTemplate.Compile(template, schema, Strings, Fonts);
        if (compiled.HasErrors)
        {
            throw new InvalidOperationException(
                $"The template '{relativePath}' has errors:{Environment.NewLine}" +
                string.Join(Environment.NewLine, compiled.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
        }

        return compiled;
    }

    /// <summary>
    /// Opens the shared preview window for a compiled document. Must run on the UI thread.
    /// </summary>
    public void Preview(ReportPreviewRequest request)
    {
        // Fails before loading anything when the host came from ForRendering.
        if (_localization is null || _preferences is null)
        {
            throw new InvalidOperationException(
                "This host was built for rendering only and cannot open a preview window.");
        }

        // Loaded before any window exists, so a missing or broken template throws without showing
        // UI.
        var compiled = LoadTemplate(request.TemplatePath);

        /*
         * No parent is mandatory. The active window is preferred as the owner, with the
         * main window as the fallback; without either the preview centres on screen.
         */
        var parent = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                     ?? System.Windows.Application.Current?.MainWindow;

        var viewModel = new ReportViewerViewModel(this, compiled, request, _localization, _preferences);
        var window = new ReportViewerWindow { DataContext = viewModel };
        if (parent is not null && parent != window)
        {
            window.Owner = parent;
        }
        else
        {
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        // Layout is started before ShowDialog, which blocks until the viewer closes; its result is
        // not awaited here.
        viewModel.LayoutAsync();
        window.ShowDialog();
    }

    public void Dispose()
    {
        Images.Dispose();
        // Checked so that disposing never forces the font directory to load just to release it.
        if (_fonts.IsValueCreated)
        {
            _fonts.Value.Dispose();
        }
    }
}

/// <summary>
/// Everything needed to preview or print a profile-driven document. Owned by Reporting
/// rather than by <c>ZalsaRen.Windows.Services</c>: <c>Reporting</c> already
/// references <c>Windows.Services</c>, so giving the latter a member of this type
/// would close a project cycle.
/// </summary>
public sealed record ReportPreviewRequest
{
    /// <summary>Shipped layout template, relative to the templates folder.</summary>
    public required string TemplatePath { get; init; }

    /// <summary>Every document the preview can page through.</summary>
    /// <remarks>
    /// Each is handed to the layout engine's binding, so it must carry the same member
    /// names the template references.
    /// </remarks>
    public required IReadOnlyList<object> Documents { get; init; }

    /// <summary>Tooltip for the document pager, per document.</summary>
    public Func<object, string>? TitleOf { get; init; }

    /// <summary>The suggested PDF filename for a given document.</summary>
    public Func<object, string>? FileNameOf { get; init; }

    /// <summary>
    /// Required init members must be set when the request is created, unlike the per-document
    /// delegates above, which may stay null.
    /// </summary>
    public required string Title { get; init; }
    public required string FileName { get; init; }

    /// <summary>
    /// The document language as a culture tag. Defaults to English.
    /// </summary>
    public string Language { get; init; } = "en";

    /// <summary>
    /// Empty unless the caller sets it.
    /// </summary>
    public string PrintedBy { get; init; } = string.Empty;

    /// <summary>
    /// Theme of the current school, or null for the default theme.
    /// </summary>
    public ThemeDefinition? SchoolTheme { get; init; }

    /// <summary>
    /// Opens the preview on the sheets view instead of the paged view. Defaults to
    /// false.
    /// </summary>
    public bool StartWithSheets { get; init; }

    /// <summary>
    /// An alternate template for the same document, offered as a toggle in the preview.
    /// Null leaves the control absent.
    /// </summary>
    public string? AlternateTemplatePath { get; init; }

    /// <summary>
    /// An optional letterhead template to use instead of the shipped letterhead.
    /// </summary>
    public string? LetterheadTemplatePath { get; init; }
}
