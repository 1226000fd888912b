/*
 * The report string table read from a JSON file of the shape { "Key": { "en": "…", "fr": "…" } }.
 * Get gives the text in the language asked for, else the English text, else the key itself, so a
 * missing translation shows where it is missing. A missing or unreadable file gives the empty
 * table.
 */
using System.Text.Json;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>Translated labels by key, in English and French.</summary>
public sealed class ReportStrings : IReportStrings
{
    private readonly Dictionary<string, Dictionary<string, string>> _strings;

    private ReportStrings(Dictionary<string, Dictionary<string, string>> strings) => _strings = strings;

    /// <summary>A table with no keys.</summary>
    public static readonly ReportStrings Empty = new(new(StringComparer.Ordinal));

    /// <summary>Reads the table at <paramref name="path"/>, or gives <see cref="Empty"/>.</summary>
    public static IReportStrings FromFileOrEmpty(string path)
    {
        try
        {
            var table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            return table is null ? Empty : new ReportStrings(new(table, StringComparer.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Empty;
        }
    }

    public bool Contains(string key) => _strings.ContainsKey(key);

    public string Get(string key, string language)
        => _strings.TryGetValue(key, out var texts)
           && (texts.TryGetValue(language, out var text) || texts.TryGetValue("en", out text))
            ? text
            : key;
}
