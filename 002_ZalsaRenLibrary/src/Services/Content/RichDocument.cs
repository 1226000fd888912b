/*
 * Models post bodies as a small tree of blocks holding inline spans, stored as JSON in
 * Post.Content. Parse turns stored text back into a RichDocument, falling back to one paragraph
 * per blank-line-separated chunk when the text is not JSON, and runs Sanitised on anything
 * deserialised; PostService calls Sanitised and ToJson on save and Excerpt for preview text.
 * Sanitised builds a new tree rather than editing this one, keeping only supported block types,
 * non-empty spans and http, https or mailto links. Block types are read through a lenient
 * converter, so an odd type value never fails the whole document.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalsaRen.Library.Services.Content;

/// <summary>
/// A deliberately small document model: block-level structure, inline runs, nothing
/// else. A WYSIWYG editor sends HTML, and HTML is where the abuse lives: CSS that
/// paints a fake sign-in over the real one, <c>javascript:</c> hrefs, off-site
/// tracking pixels. Storing a structured tree means a document can only ever say
/// what the renderer has a component for, and links are restricted to a safe
/// scheme set at sanitise time.
///
/// Stored in <c>Post.Content</c> as JSON:
/// { "blocks": [ { "type": "paragraph", "spans": [ { "text": "…", "bold": true } ] } ] }
/// </summary>
public sealed class RichDocument
{
    [JsonPropertyName("blocks")]
    public List<RichBlock> Blocks { get; set; } = new();

    /// <summary>True when no block carries any visible text.</summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Blocks.Count == 0 ||
        Blocks.All(b => (b.Spans.Count == 0 && b.Items.Count == 0)
                        || b.PlainText().Trim().Length == 0);
    /// <summary>
    /// Uses the shared options, so a null Href is left out of the output while false Bold and
    /// Italic flags are still written.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static RichDocument Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return new RichDocument();

        // A body stored as plain text is more useful to show as-is than to fail.
        if (!stored.TrimStart().StartsWith('{'))
            return FromPlainText(stored);

        // Malformed JSON that starts with '{' is shown as plain text instead of failing, and a
        // deserialised document goes through Sanitised so its links are checked again on every
        // read.
        try
        {
            var doc = JsonSerializer.Deserialize<RichDocument>(stored, Json);
            return doc is null ? FromPlainText(stored) : doc.Sanitised();
        }
        catch (JsonException)
        {
            return FromPlainText(stored);
        }
    }

    public static RichDocument FromPlainText(string text)
    {
        var doc = new RichDocument();
        // Windows line endings are normalised first so "\r\n\r\n" also splits; "Hello\n\nWorld"
        // gives two paragraph blocks, while a single newline stays inside its paragraph.
        var paragraphs = text.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries);

        foreach (var p in paragraphs)
        {
            var t = p.Trim();
            if (t.Length == 0) continue;

            doc.Blocks.Add(new RichBlock
            {
                Type  = RichBlockType.Paragraph,
                Spans = [new RichSpan { Text = t }],
            });
        }

        return doc;
    }

    /// <summary>
    /// Drops empty runs, unknown block types and unsafe links. Idempotent; safe to run
    /// on every save even for documents created by this same method.
    /// </summary>
    public RichDocument Sanitised()
    {
        var clean = new RichDocument();

        foreach (var block in Blocks)
        {
            // Any type outside these five becomes a paragraph.
            var type = block.Type is RichBlockType.Heading or RichBlockType.Paragraph
                or RichBlockType.Bullets or RichBlockType.Numbers or RichBlockType.Quote
                ? block.Type
                : RichBlockType.Paragraph;

            // List blocks keep only Items and drop their Spans; other blocks keep only Spans, so a
            // heading whose text sits in Items is dropped. A list with no non-empty items is left
            // out entirely.
            if (type is RichBlockType.Bullets or RichBlockType.Numbers)
            {
                var items = block.Items
                    .Select(CleanSpans)
                    .Where(spans => spans.Count > 0)
                    .ToList();

                if (items.Count > 0)
                    clean.Blocks.Add(new RichBlock { Type = type, Items = items });

                continue;
            }

            var spans = CleanSpans(block.Spans);
            if (spans.Count > 0)
                clean.Blocks.Add(new RichBlock { Type = type, Spans = spans });
        }

        return clean;
    }

    /// <summary>
    /// Only empty text is removed, so whitespace-only spans survive. Each span is copied, so the
    /// result shares no RichSpan with the input.
    /// </summary>
    private static List<RichSpan> CleanSpans(List<RichSpan> spans)
        => spans
            .Where(s => !string.IsNullOrEmpty(s.Text))
            .Select(s => new RichSpan { Text = s.Text, Bold = s.Bold, Italic = s.Italic, Href = SafeHref(s.Href) })
            .ToList();

    /// <summary>
    /// Only http(s) and mailto links survive. That closes the
    /// <c>javascript:</c>, <c>data:</c> and <c>vbscript:</c> holes in one rule.
    /// </summary>
    public static string? SafeHref(string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
            return null;

        // Relative links such as "/news" fail the absolute parse and are dropped.
        if (!Uri.TryCreate(href.Trim(), UriKind.Absolute, out var uri))
            return null;

        return uri.Scheme is "http" or "https" or "mailto" ? uri.ToString() : null;
    }

    /// <summary>Plain-text rendering, used for excerpts.</summary>
    public string PlainText()
    {
        var sb = new StringBuilder();
        foreach (var block in Blocks)
        {
            var part = block.PlainText();
            if (part.Length == 0) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(part);
        }
        return sb.ToString();
    }

    public string Excerpt(int maxLength = 180)
    {
        var text = PlainText().Trim();
        if (text.Length <= maxLength) return text;

        // With the default 180, a space after character 90 lets the cut end on a whole word; if
        // the only space is earlier, the hard 180-character cut is kept. The ellipsis is added
        // after trimming, so the result can be one character longer than maxLength.
        var cut = text[..maxLength];
        var lastSpace = cut.LastIndexOf(' ');
        if (lastSpace > maxLength / 2) cut = cut[..lastSpace];

        return cut.TrimEnd() + "…";
    }

    /// <summary>
    /// CamelCase only affects names without JsonPropertyName, and every serialised property here
    /// carries one.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class RichBlock
{
    /// <summary>Matched case-insensitively and, failing that, defaulted to Paragraph instead of failing the whole document.</summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(LenientBlockTypeConverter))]
    public RichBlockType Type { get; set; }

    [JsonPropertyName("spans")]
    public List<RichSpan> Spans { get; set; } = new();

    /// <summary>Populated for Bullets and Numbers only. Each element is one item, itself a list of spans, so a list item can carry links and emphasis.</summary>
    [JsonPropertyName("items")]
    public List<List<RichSpan>> Items { get; set; } = new();

    /// <summary>
    /// List items are separated by spaces, but spans within an item or block are joined directly,
    /// so spans must carry their own spacing.
    /// </summary>
    public string PlainText()
        => Items.Count > 0
            ? string.Join(" ", Items.Select(i => string.Concat(i.Select(s => s.Text))))
            : string.Concat(Spans.Select(s => s.Text));
}

public sealed class RichSpan
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("bold")]
    public bool Bold { get; set; }

    [JsonPropertyName("italic")]
    public bool Italic { get; set; }

    /// <summary>Null for ordinary text. Only http(s) and mailto hrefs survive sanitising.</summary>
    [JsonPropertyName("href")]
    public string? Href { get; set; }
}

/// <summary>
/// Matches the block "type" property case-insensitively (System.Text.Json serialises enums
/// as their exact member name by default, so "paragraph" would otherwise fail to bind to
/// RichBlockType.Paragraph) and falls back to Paragraph rather than failing when the value
/// is unrecognised, so an unexpected type degrades to plain text instead of rejecting the
/// whole document.
/// </summary>
public sealed class LenientBlockTypeConverter : JsonConverter<RichBlockType>
{
    public override RichBlockType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse<RichBlockType>(reader.GetString(), ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var numeric)
            && Enum.IsDefined(typeof(RichBlockType), numeric))
        {
            return (RichBlockType)numeric;
        }

        // Any other token or unrecognised value falls back to Paragraph.
        return RichBlockType.Paragraph;
    }

    /// <summary>
    /// Writes the member name, such as "Paragraph", which Read accepts back in any case.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, RichBlockType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
