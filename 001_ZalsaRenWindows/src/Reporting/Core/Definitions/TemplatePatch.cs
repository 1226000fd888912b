/*
 * Stores a person's adjustments to a report design as a small versioned JSON document: element
 * changes keyed by element name, and text style changes keyed by style name. ToJson and FromJson
 * round-trip it with one shared set of serializer options. FromJson turns anything unreadable or
 * too new into null, so the caller falls back to the unpatched design. ElementPatch is one flat
 * set of optional overrides. TemplatePatchResult carries the patched copy plus a message for every
 * change that was refused.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// A personal adjustment to a report design - the subset a person may make
/// without touching anyone else's report.
///
/// <para>
/// A patch holds ONLY what changed, so it does not copy the whole design and
/// can keep working when the design that owns it is updated or replaced.
/// </para>
/// </summary>
public sealed class TemplatePatch
{
    /// <summary>
    /// FromJson returns null for any stored Version above this value. For example, a patch saved as
    /// version 2 is ignored while this is 1.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// Changes to named elements. Keys are element names and EVERY element
    /// with that name is changed.
    ///
    /// <para>Ordinal, so "title" changes the "title" element and not the
    /// "Title" heading.</para>
    /// </summary>
    public Dictionary<string, ElementPatch> Elements { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>Changes to the design's named text styles, by style name.</summary>
    public Dictionary<string, TextStyle> Styles { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Computed, so it is kept out of the JSON. It is true only when both dictionaries have no
    /// entries, even if existing entries are themselves empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Elements.Count == 0 && Styles.Count == 0;

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Parses a patch, or returns null when there is nothing usable in it.
    /// A patch that sits in storage across an upgrade must fail SAFE - back
    /// to the design underneath - never take the report out of service.
    /// </summary>
    public static TemplatePatch? FromJson(string? json)
    {
        // Null, empty or whitespace-only text means there is no stored patch.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The JSON literal null deserializes to null, which is treated the same as a newer
            // version: no patch.
            var patch = JsonSerializer.Deserialize<TemplatePatch>(json, Options);
            return patch is null || patch.Version > CurrentVersion ? null : patch;
        }
        catch (JsonException)
        {
            // Malformed JSON, or values of the wrong type, raise JsonException and also yield no
            // patch.
            return null;
        }
    }

    /// <summary>
    /// Enums are written as camelCase strings and null properties are not written. When reading,
    /// comments and trailing commas are tolerated, so a hand-edited patch still parses.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}

/// <summary>
/// The attributes someone may change on one element. Every member is
/// nullable: a patch records what the person SET, and absence is not a value
/// - it means the designed attribute shows through.
///
/// <para>
/// Deliberately a flat bag rather than a patch per element TYPE. A property
/// that means nothing to an element is simply not applied to it.
/// </para>
/// </summary>
public sealed class ElementPatch
{
    /// <summary>
    /// Hidden outright, rather than showing or not according to the data.
    /// Null or false leaves the designed visibility alone; only TRUE is
    /// layered on.
    /// </summary>
    public bool? Hidden { get; set; }

    /// <summary>
    /// Not range-checked here. TemplatePatcher refuses anything outside 0 to 1.
    /// </summary>
    public float? Opacity { get; set; }

    /// <summary>
    /// Type, size, weight, alignment and colour of a text element. Only the
    /// properties of the supplied style that are set are applied, so a
    /// partial <see cref="TextStyle"/> leaves everything else designed.
    /// </summary>
    public TextStyle? Font { get; set; }

    // ----- Shapes -----

    public string? FillColor { get; set; }
    public string? StrokeColor { get; set; }
    public float? StrokeWidth { get; set; }
    public float? CornerRadius { get; set; }

    /// <summary>A barcode's colour, or an icon's.</summary>
    public string? Color { get; set; }

    // ----- Tables -----

    public float? RowHeight { get; set; }
    public float? CellPadding { get; set; }

    public string? HeaderFillColor { get; set; }
    public string? FooterFillColor { get; set; }
    public string? StripeFillColor { get; set; }
    public string? RowRuleColor { get; set; }
    public string? ColumnRuleColor { get; set; }
    public string? BorderColor { get; set; }

    /// <summary>
    /// Hidden counts only when true, so a patch holding just Hidden=false is empty and Apply skips
    /// it without a message.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Hidden != true && Opacity is null && IsEmptyStyle(Font) &&
        FillColor is null && StrokeColor is null && StrokeWidth is null &&
        CornerRadius is null && Color is null && RowHeight is null &&
        CellPadding is null && HeaderFillColor is null && FooterFillColor is null &&
        StripeFillColor is null && RowRuleColor is null && ColumnRuleColor is null &&
        BorderColor is null;

    /// <summary>
    /// A style counts as empty when each of these listed properties is null. Apply uses this to
    /// skip a Font that would change nothing.
    /// </summary>
    internal static bool IsEmptyStyle(TextStyle? s) =>
        s is null ||
        (s.FontFamily is null && s.FontSize is null && s.FontWeight is null &&
         s.Italic is null && s.Color is null && s.Align is null &&
         s.VerticalAlign is null && s.LineHeight is null &&
         s.LetterSpacing is null && s.Uppercase is null);
}

/// <summary>The outcome of applying a <see cref="TemplatePatch"/>.</summary>
public sealed record TemplatePatchResult(ReportTemplate Template, IReadOnlyList<string> Rejected)
{
    /// <summary>
    /// True when every requested change was applied. A caller must still
    /// preview <see cref="Template"/> before SHOWING it - applying checks
    /// ranges, not what a page looks like, and a row 40 mm tall will
    /// overflow a table all the same.
    /// </summary>
    public bool AppliedCleanly => Rejected.Count == 0;
}
