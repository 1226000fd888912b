/*
 * Keeps one shared collection of employment choices, built once from the library's list, and
 * renames them all whenever the followed localizer changes language. Follow stores the localizer,
 * attaches a handler and renames at once. For turns typed text into a library type, then finds the
 * matching choice by id, and ById searches the shared collection. Because every page binds the
 * same instances, a rename shows everywhere together.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ZalsaRen.Library.Services.Imports;
using ZalsaRen.Windows.Models;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// The employment types in the shape a selector binds to - one collection,
/// shared by every page that picks one, renamed together by watching the
/// localizer's own <see cref="ILocalizationService.LanguageChanged"/> event.
/// </summary>
public static class EmploymentTypeChoices
{
    /// <summary>
    /// The localizer being followed, so following the same one twice does
    /// not attach to it all over again.
    /// </summary>
    private static ILocalizationService? _localization;

    /// <summary>
    /// Every employment type, in the current language, which by default is
    /// the English word.
    /// </summary>
    public static ObservableCollection<EmploymentTypeChoice> All { get; } =
        new(ZalsaRen.Library.Services.Imports.EmploymentTypes.All.Select(type => new EmploymentTypeChoice(type)));

    /// <summary>
    /// Renames every choice in the current language right away, and again
    /// each time it changes.
    ///
    /// Following the same localizer again does nothing, so a screen can
    /// simply call it in its constructor.
    /// </summary>
    public static void Follow(ILocalizationService localization)
    {
        // Only the very same instance counts as already followed. A different localizer replaces
        // the stored one, and handlers on earlier ones stay attached; each calls Name, which reads
        // the most recent localizer.
        if (ReferenceEquals(_localization, localization))
        {
            return;
        }

        _localization = localization;
        // The handler ignores the event's arguments, and Name reads CurrentLanguage afresh each
        // time.
        localization.LanguageChanged += (_, _) => Name();
        Name();
    }

    /// <summary>
    /// The choice a typed value stands for, or null when it stands for
    /// nothing.
    /// </summary>
    public static EmploymentTypeChoice? For(string? written)
    {
        // When the library finds no type, the null id passed on gives a null choice.
        return ById(ZalsaRen.Library.Services.Imports.EmploymentTypes.For(written)?.Id);
    }

    /// <summary>
    /// The choice with this id, or null for none or an id there is no choice
    /// for.
    /// </summary>
    public static EmploymentTypeChoice? ById(int? id)
    {
        if (id is not { } value)
        {
            return null;
        }

        // Returns the shared instance, so it matches a selector's items by reference; an id no
        // choice has gives null.
        return All.FirstOrDefault(choice => choice.Id == value);
    }

    private static void Name()
    {
        // Copied to a local so the null check and the loop use the same localizer.
        var localization = _localization;
        if (localization is null)
        {
            // Before Follow has been called there is no language to rename by, so the English
            // names stay.
            return;
        }

        foreach (var choice in All)
        {
            choice.Rename(localization.CurrentLanguage);
        }
    }
}
