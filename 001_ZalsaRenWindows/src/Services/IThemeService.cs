/*
 * Holds the theme and applies it app-wide. Light or dark mode is set through IsDarkMode, through
 * SetTheme or by ToggleTheme. Four seed colours are chosen by swatch name from the available
 * primary and secondary lists. Each colour is exposed both as a Color and as its swatch name, and
 * ThemeChanged is raised when the theme changes.
 */
using System.Windows.Media;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Manages theme state (dark/light mode and color) and applies changes globally.
/// </summary>
public interface IThemeService
{
    /// <summary>
    /// Current theme mode.
    /// </summary>
    bool IsDarkMode { get; set; }

    /// <summary>
    /// Sets the theme to the specified mode.
    /// </summary>
    void SetTheme(bool isDarkMode);

    /// <summary>
    /// Toggles between dark and light mode.
    /// </summary>
    void ToggleTheme();

    /// <summary>
    /// Event fired when the theme changes.
    /// </summary>
    event EventHandler? ThemeChanged;

    /// <summary>
    /// Current primary seed color.
    /// </summary>
    Color PrimaryColor { get; }

    /// <summary>
    /// Current secondary seed color.
    /// </summary>
    Color SecondaryColor { get; }
    /// <summary>
    /// The primary seed colour for dark mode, matching PrimaryDarkSwatchName and set through
    /// SetPrimaryDarkSwatch.
    /// </summary>
    Color PrimaryDarkColor { get; }

    /// <summary>
    /// The secondary seed colour for dark mode, matching SecondaryDarkSwatchName and set through
    /// SetSecondaryDarkSwatch.
    /// </summary>
    Color SecondaryDarkColor { get; }

    /// <summary>
    /// Current primary color swatch name (for example, "indigo").
    /// </summary>
    string PrimarySwatchName { get; }

    /// <summary>
    /// Current secondary color swatch name (for example, "lightgreen").
    /// </summary>
    string SecondarySwatchName { get; }

    /// <summary>
    /// Current primary dark color swatch name (for example, "indigo").
    /// </summary>
    string PrimaryDarkSwatchName { get; }

    /// <summary>
    /// Current secondary dark color swatch name (for example, "lime").
    /// </summary>
    string SecondaryDarkSwatchName { get; }

    /// <summary>
    /// Exposed alongside PrimaryDarkColor as a second dark-mode primary value, with no swatch name
    /// or setter of its own.
    /// </summary>
    Color AutoPrimaryDarkColor { get; }

    /// <summary>
    /// Exposed alongside SecondaryDarkColor as a second dark-mode secondary value, with no swatch
    /// name or setter of its own.
    /// </summary>
    Color AutoSecondaryDarkColor { get; }

    /// <summary>
    /// Gets the available primary color swatches.
    /// </summary>
    IReadOnlyList<SwatchInfo> AvailablePrimarySwatches { get; }

    /// <summary>
    /// Gets the available secondary color swatches.
    /// </summary>
    IReadOnlyList<SwatchInfo> AvailableSecondarySwatches { get; }

    /// <summary>
    /// Sets the primary color from a swatch name.
    /// </summary>
    void SetPrimarySwatch(string swatchName);

    /// <summary>
    /// Sets the secondary color from a swatch name.
    /// </summary>
    void SetSecondarySwatch(string swatchName);

    /// <summary>
    /// Sets the primary dark color from a swatch name.
    /// </summary>
    void SetPrimaryDarkSwatch(string swatchName);

    /// <summary>
    /// Sets the secondary dark color from a swatch name.
    /// </summary>
    void SetSecondaryDarkSwatch(string swatchName);
}
