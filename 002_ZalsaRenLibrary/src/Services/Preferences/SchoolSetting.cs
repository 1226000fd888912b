/*
 * Holds one school-wide setting as a key and text value, with who last changed it and when.
 */
namespace ZalsaRen.Library.Services.Preferences;

public sealed class SchoolSetting
{
    public long      Id           { get; set; }
    public long      SchoolId     { get; set; }
    public string    SettingKey   { get; set; } = string.Empty;
    public string?   SettingValue { get; set; }
    public DateTime? UpdatedAt    { get; set; }
    public long?     UpdatedBy    { get; set; }
}
