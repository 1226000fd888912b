using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Persistence operations for language preferences.
/// </summary>
public interface ILocalizationPersistenceService
{
    /// <summary>
    /// Loads the persisted language preference.
    /// </summary>
    Language? LoadLanguage();

    /// <summary>
    /// Saves the language preference.
    /// </summary>
    void SaveLanguage(Language language);
}
