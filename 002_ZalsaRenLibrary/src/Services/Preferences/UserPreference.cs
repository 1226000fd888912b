/*
 * Holds one per-user, per-school preference as a key with a text value and when it was last
 * updated.
 */
namespace ZalsaRen.Library.Services.Preferences;

public sealed class UserPreference
{
    public long      Id              { get; set; }
    public long      SchoolId        { get; set; }
    public long      UserId          { get; set; }
    public string    PreferenceKey   { get; set; } = string.Empty;
    public string?   PreferenceValue { get; set; }
    public DateTime? UpdatedAt       { get; set; }
}
