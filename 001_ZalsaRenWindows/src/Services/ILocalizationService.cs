/*
 * Holds the current UI language and lists the available ones. It translates keys, with an optional
 * fallback, and raises LanguageChanged with the new language. It can also load the persisted
 * choice.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Manages the current UI language and translates keys into it.
/// </summary>
public interface ILocalizationService
{
    Language CurrentLanguage { get; }

    IReadOnlyList<Language> AvailableLanguages { get; }

    event EventHandler<Language>? LanguageChanged;

    Task SetLanguageAsync(Language language);

    Task ToggleAsync();

    Task<Language> LoadPersistedLanguageAsync();

    string Translate(string key, string? fallback = null);
}
