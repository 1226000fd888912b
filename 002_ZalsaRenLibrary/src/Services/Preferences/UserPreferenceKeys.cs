namespace ZalsaRen.Library.Services.Preferences;

/// <summary>
/// The names a user's own settings are stored under — one named place, not strings scattered through MAUI
/// and the server (the same naming rule <see cref="IUserDataCachePaths.LastAppUuidKey"/>
/// follows for cache files): the store's key column is free text, and a typo'd key is a preference that
/// silently reads as its default forever.
/// </summary>
public static class UserPreferenceKeys
{
    /// <summary>Whether the user has withheld the amounts: absent and the amounts are shown, set and they are
    /// masked wherever a <see cref="SummaryGroup.Money"/> figure is on screen
    /// (<see cref="ISummaryVisibility"/>).</summary>
    public const string HideAmounts = "HideAmounts";
}
