/*
 * Constant keys for school-level settings, so every reader and writer uses the same spelling of
 * each key.
 */
namespace ZalsaRen.Library.Services.Preferences;

/// <summary>
/// The names the school's authoritative settings are stored under — one named place, not strings
/// scattered through MAUI and the server, the same role
/// <see cref="UserPreferenceKeys"/> plays for a user's own settings.
/// </summary>
public static class SchoolSettingKeys
{
    /// <summary>Which <see cref="SummaryGroup"/>s the school covers, as a comma-separated run of invariant
    /// names, e.g. <c>"Money,Students,Staff"</c>. Absent, the school covers none — the empty set, not
    /// every group.</summary>
    public const string HiddenSummaryGroups = "HiddenSummaryGroups";

    /// <summary>
    /// Only the key is fixed here; the shape of the stored value is set by the code that reads it.
    /// </summary>
    public const string StaffWhatsAppGroup = "StaffWhatsAppGroup";
}
