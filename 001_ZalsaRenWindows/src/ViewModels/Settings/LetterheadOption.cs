using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// One letterhead design a report can be printed in, as the settings page shows it: the
/// catalogue's untouched identity, and who calls the design what.
/// </summary>
/// <remarks>
/// The <see cref="Code"/> never translates; only the name and description do.
/// </remarks>
public sealed record LetterheadOption(string Code, string Name, string Description)
{
    /// <summary>Builds the options for the page's picker, each in the operator's language.</summary>
    public static IReadOnlyList<LetterheadOption> All(ILocalizationService localization) =>
        LetterheadCatalog.All.Select(d => new LetterheadOption(
                d.Code,
                localization.Translate("Settings_Letterhead_" + d.Code, d.Name),
                localization.Translate("Settings_Letterhead_" + d.Code + "_Description", d.Description)))
            .ToList();
}
