/*
 * Keeps one English or French string dictionary merged into the application resources and sets the
 * matching thread cultures and WPF language, so that dynamic resource references and date or
 * number formatting follow the chosen language. Loading at startup and switching at runtime both
 * go through ApplyAsync, which runs on the UI dispatcher; only runtime switches save the choice
 * and raise LanguageChanged. Loaded dictionaries are cached per language and tagged with a marker
 * key, which is how the merged dictionaries belonging to this service are found and removed on the
 * next switch. Translate reads the same application resources from code, falling back to the
 * cached English dictionary.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Loads per-locale string dictionaries into <see cref="Application.Resources"/>. ResourceDictionaries
/// live as separate baml parts inside the assembly, so swapping is a single merged-dictionary remove
/// + add followed by a re-apply of culture — every DynamicResource reference refreshes automatically.
/// </summary>
public class LocalizationService : ILocalizationService
{
    private const string AssemblyName = "ZalsaRen.Windows";
    /// <summary>
    /// Stamped into every dictionary this service loads, so IsLocalizationDictionary can pick them
    /// out of the merged dictionaries without holding references to them.
    /// </summary>
    private const string LocalizationMarkerKey = "__IsLocalization";

    private readonly ILocalizationPersistenceService _persistence;
    private ResourceDictionary? _currentDictionary;
    /// <summary>
    /// Set by the first ApplyAsync; until then SetLanguageAsync applies even when the language is
    /// unchanged, and LoadPersistedLanguageAsync applies only while it is false.
    /// </summary>
    private bool _isApplied;
    /// <summary>
    /// Static because the metadata override is registered per type for the whole process, and a
    /// second override for the same type throws.
    /// </summary>
    private static bool _frameworkLanguageOverridden;

    public LocalizationService(ILocalizationPersistenceService persistence)
    {
        _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
    }

    public Language CurrentLanguage { get; private set; } = Language.En;
    public IReadOnlyList<Language> AvailableLanguages => _availableLanguages;

    public event EventHandler<Language>? LanguageChanged;

    /// <summary>
    /// Caches each dictionary so the pack URI is loaded once per language and Translate's English
    /// fallback reuses the same instance.
    /// </summary>
    private readonly Dictionary<Language, ResourceDictionary> _dictionaryCache = [];

    /// <summary>
    /// Reads persisted language; defaults to English when nothing has been saved.
    /// Applies the resource dictionary and culture at app startup.
    /// </summary>
    public async Task<Language> LoadPersistedLanguageAsync()
    {
        var language = _persistence.LoadLanguage() ?? Language.En;
        CurrentLanguage = language;
        if (!_isApplied)
        {
            await ApplyAsync(language, raiseEvent: false);
        }
        return CurrentLanguage;
    }

    /// <summary>
    /// Switches language at runtime — merges/swaps the chosen dictionary and applies culture.
    /// </summary>
    public async Task SetLanguageAsync(Language language)
    {
        // A repeat of the active language is ignored only after the first apply, so the first call
        // always reaches the resources and culture.
        if (_isApplied && language == CurrentLanguage) return;

        CurrentLanguage = language;
        // Saved before applying, so the choice is stored even if applying later fails.
        _persistence.SaveLanguage(language);
        await ApplyAsync(language, raiseEvent: true);
    }

    /// <summary>
    /// Flips between English and French.
    /// </summary>
    public Task ToggleAsync()
    {
        // Any language other than English toggles to English.
        var next = CurrentLanguage == Language.En ? Language.Fr : Language.En;
        return SetLanguageAsync(next);
    }

    /// <summary>
    /// Returns the resource for <paramref name="key"/> in the currently active language, falling back
    /// to English, then to <paramref name="fallback"/>, then to the key itself.
    /// </summary>
    public string Translate(string key, string? fallback = null)
    {
        if (string.IsNullOrEmpty(key)) return fallback ?? string.Empty;

        try
        {
            var app = Application.Current;
            // A value that is present but not a string is passed over, as if the key were missing.
            if (app is not null && app.Resources.Contains(key))
            {
                var found = app.Resources[key] as string;
                if (found is not null) return found;
            }

            // Secondary lookup: if active dictionary is FR, also try EN fallback so partial French
            // localization (e.g. values not yet translated) still resolves.
            if (CurrentLanguage != Language.En)
            {
                var en = GetDictionary(Language.En);
                if (en.Contains(key))
                {
                    var found = en[key] as string;
                    if (found is not null) return found;
                }
            }
        }
        catch (Exception)
        {
            // Fallthrough
        }

        // Also reached when a lookup throws, e.g. key "a.b" with no fallback and no entry returns
        // "a.b".
        return fallback ?? key;
    }

    private Task ApplyAsync(Language language, bool raiseEvent)
    {
        var action = () =>
        {
            ApplyResourceDictionary(language);
            ApplyCulture(language);
            _isApplied = true;
            if (raiseEvent)
            {
                LanguageChanged?.Invoke(this, language);
            }
        };

        // Off the UI thread the work is queued on the dispatcher, so the culture is set on the UI
        // thread and the returned task completes after it runs; otherwise it runs inline.
        if (Application.Current is { } app && !app.Dispatcher.CheckAccess())
            return app.Dispatcher.InvokeAsync(action).Task;

        action();
        return Task.CompletedTask;
    }

    private void ApplyResourceDictionary(Language language)
    {
        // Loaded before the null check, so the cache is filled even without a running application.
        var next = GetDictionary(language);

        if (Application.Current is null) return;

        // Remove every previously merged localization dictionary and add the new one in a single
        // pass so resource resolution never sees a window where neither/both are merged.
        var merged = Application.Current.Resources.MergedDictionaries;
        // ToList takes a snapshot first because removing from the collection while enumerating it
        // would throw.
        foreach (var existing in merged.Where(IsLocalizationDictionary).ToList())
        {
            merged.Remove(existing);
        }
        merged.Add(next);
        _currentDictionary = next;
    }

    private ResourceDictionary GetDictionary(Language language)
    {
        if (_dictionaryCache.TryGetValue(language, out var cached)) return cached;

        var fileName = language == Language.Fr ? "Strings.fr.xaml" : "Strings.en.xaml";
        var uri = new Uri($"pack://application:,,,/{AssemblyName};component/Resources/{fileName}", UriKind.Absolute);
        var dictionary = new ResourceDictionary { Source = uri };
        if (!dictionary.Contains(LocalizationMarkerKey))
        {
            dictionary[LocalizationMarkerKey] = language.ToString();
        }
        _dictionaryCache[language] = dictionary;
        return dictionary;
    }

    private static bool IsLocalizationDictionary(ResourceDictionary d)
    {
        // A dictionary whose lookup throws is left merged rather than stopping the switch.
        try { return d.Contains(LocalizationMarkerKey); }
        catch { return false; }
    }

    private static void ApplyCulture(Language language)
    {
        var culture = language == Language.Fr
            ? new CultureInfo("fr")
            : new CultureInfo("en");

        // Both the current thread and the defaults for new threads are set, so formatting on
        // threads started later follows the language too.
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        var language_xml = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        if (!_frameworkLanguageOverridden)
        {
            // Sets the default language only for elements created afterwards, and only once, so it
            // keeps the first language applied; later switches rely on the per-window update
            // below.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(language_xml));
            _frameworkLanguageOverridden = true;
        }

        // Also set the language on every open window so already-built windows refresh.
        if (Application.Current is not null)
        {
            foreach (var w in Application.Current.Windows)
            {
                // Only open windows are updated; elements created later outside them use the
                // default set above.
                var window = (Window)w;
                window.Language = language_xml;
            }
        }
    }

    private static readonly IReadOnlyList<Language> _availableLanguages = [Language.En, Language.Fr];
}
