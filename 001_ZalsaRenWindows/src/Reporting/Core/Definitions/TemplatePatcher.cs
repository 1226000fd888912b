/*
 * Produces a patched report design from a designed template and a TemplatePatch without touching
 * the original. Apply deep-copies the template through its serializer and applies style changes by
 * name. It then gathers every named element via Walk and hands each match to ApplyElement, which
 * dispatches on element type and passes tables on to ApplyTable. Colours go through Colour and
 * numbers through Reject or Thickness. Each refusal adds a sentence to one shared list, which
 * becomes TemplatePatchResult.Rejected, while the rest of the patch is still applied.
 */
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// Applies a <see cref="TemplatePatch"/> to a designed template.
///
/// <para>
/// It edits a COPY. The designed template may be shared, and mutating it
/// would change someone else's report.
/// </para>
///
/// <para>
/// A change it cannot make is SKIPPED and reported, never guessed at, so a
/// designed report can always be recovered.
/// </para>
/// </summary>
public static class TemplatePatcher
{
    /// <summary>
    /// Inclusive bounds for patched values. Messages print them without decimals, e.g. a font size
    /// of 80 gives "between 4 and 72 points".
    /// </summary>
    public const float MinFontSize = 4;
    public const float MaxFontSize = 72;
    public const float MinRowHeight = 2;
    public const float MaxRowHeight = 40;
    public const float MaxStrokeWidth = 8;
    public const float MaxCornerRadius = 40;
    public const float MaxCellPadding = 10;

    /// <summary>What "no fill" is spelled as in a patch, since null means unchanged.</summary>
    public const string None = "none";

    public static TemplatePatchResult Apply(ReportTemplate template, TemplatePatch patch)
    {
        ArgumentNullException.ThrowIfNull(template);

        // A missing or empty patch returns the very same template instance rather than a copy.
        if (patch is null || patch.IsEmpty)
        {
            return new TemplatePatchResult(template, []);
        }

        // Work on a copy so the designed template is never mutated - see the
        // class comment.
        var copy = TemplateSerializer.Deserialize(TemplateSerializer.Serialize(template))!;
        var rejected = new List<string>();

        // A style name no longer in the copy is reported, never created.
        foreach (var (name, style) in patch.Styles)
        {
            if (!copy.Styles.TryGetValue(name, out var target))
            {
                rejected.Add($"The style '{name}' is not part of this design any more, so those changes were left out.");
                continue;
            }

            ApplyStyle(target, style, where: $"the '{name}' style", rejected);
        }

        // The name lookup is built once. Unnamed elements are left out, and the ordinal comparer
        // keeps "title" and "Title" apart, as the Elements dictionary does.
        var frames = Walk(copy)
                    .Where(e => !string.IsNullOrEmpty(e.Name))
                    .ToLookup(e => e.Name!, StringComparer.Ordinal);

        foreach (var (name, change) in patch.Elements)
        {
            // Empty entries are skipped silently, e.g. one holding only Hidden=false.
            if (change is null || change.IsEmpty)
            {
                continue;
            }

            // A lookup returns an empty sequence for an unknown key, and the count check turns
            // that into a rejection.
            var matches = frames[name].ToList();
            if (matches.Count == 0)
            {
                rejected.Add($"'{name}' is not part of this design any more, so those changes were left out.");
                continue;
            }

            // Same-named elements are handled one by one, so a locked one is reported while its
            // unlocked namesakes still change.
            foreach (var element in matches)
            {
                // A locked element must not change. The reason is named here
                // because silently leaving out a person's own change looks
                // like the editor failed.
                if (element.Locked)
                {
                    var why = element.LockReason;
                    // Trailing full stops are trimmed before one is added, so a reason "Set by the
                    // office." yields "'title' cannot be changed: Set by the office."
                    rejected.Add(why is { Length: > 0 }
                        ? $"'{name}' cannot be changed: {why.TrimEnd('.')}."
                        : $"'{name}' cannot be changed.");
                    continue;
                }

                ApplyElement(element, change, name, rejected);
            }
        }

        return new TemplatePatchResult(copy, rejected);
    }

    // ----- Walking -----

    /// <summary>Every element in <paramref name="template" />, depth-first.</summary>
    public static IEnumerable<Element> Walk(ReportTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // Walks every side's elements first, then the flow's title, group header, group footer and
        // summary sections. Null sections count as empty.
        foreach (var side in template.Sides)
        {
            foreach (var element in Descend(side.Elements))
            {
                yield return element;
            }
        }

        var flow = template.Flow;
        if (flow is null)
        {
            yield break;
        }

        foreach (var element in Descend(flow.Title?.Elements ?? [])) { yield return element; }
        foreach (var element in Descend(flow.GroupHeader?.Elements ?? [])) { yield return element; }
        foreach (var element in Descend(flow.GroupFooter?.Elements ?? [])) { yield return element; }
        foreach (var element in Descend(flow.Summary?.Elements ?? [])) { yield return element; }
        // The table is yielded itself and not descended into; its columns are not elements.
        yield return flow.Table;
    }

    /// <summary>
    /// Yields each element before its children, recursing through GroupElement at any depth.
    /// </summary>
    private static IEnumerable<Element> Descend(IEnumerable<Element> elements)
    {
        foreach (var element in elements)
        {
            yield return element;

            if (element is GroupElement group)
            {
                foreach (var child in Descend(group.Elements))
                {
                    yield return child;
                }
            }
        }
    }

    // ----- Applying -----

    private static void ApplyElement(Element target, ElementPatch patch, string name, List<string> rejected)
    {
        var where = $"'{name}'";

        // Overwrites any designed visibility expression with the literal "false".
        if (patch.Hidden == true)
        {
            target.VisibleExpression = "false";
        }

        if (patch.Opacity is { } opacity)
        {
            if (opacity is < 0 or > 1)
            {
                rejected.Add($"{where}: a fade must be between 0 and 1.");
            }
            else
            {
                target.Opacity = opacity;
            }
        }

        // The range check runs before the type switch. So 50 on a text element reports only the
        // range message, not the missing corners.
        if (patch.CornerRadius is { } corner && Reject(corner, 0, MaxCornerRadius, $"{where}: a corner radius", "mm", rejected))
        {
            switch (target)
            {
                case ShapeElement shape: shape.CornerRadius = corner; break;
                case ImageElement image: image.CornerRadius = corner; break;
                case GroupElement group: group.CornerRadius = corner; break;
                default: rejected.Add($"{where} has no corners to round."); break;
            }
        }

        // Members that mean nothing to an element's type are never read for it. For example,
        // StrokeColor on a text element is dropped without a message.
        switch (target)
        {
            case TextElement text:
                if (!ElementPatch.IsEmptyStyle(patch.Font))
                {
                    // An element without an inline font gets a new empty one, so only the patched
                    // properties are set on it.
                    ApplyStyle(text.Font ??= new TextStyle(), patch.Font!, where, rejected);
                }
                break;

            case ShapeElement shape:
                // Colour returns null for absent or invalid input, None for any casing of "none",
                // or else the trimmed hex text. Each branch therefore runs only for a usable
                // value.
                if (Colour(patch.FillColor, where, "fill", rejected) is { } fill)
                {
                    shape.Fill = fill == None ? null : new Fill { Color = fill };
                }
                if (Colour(patch.StrokeColor, where, "outline", rejected) is { } outline)
                {
                    // The width step below runs after this, so it lands on the recoloured stroke.
                    // With no outline at all, a width alone creates a default black stroke.
                    shape.Stroke = outline == None ? null : Recoloured(shape.Stroke, outline);
                }
                if (Thickness(patch.StrokeWidth, where, rejected) is { } weight)
                {
                    (shape.Stroke ??= new Stroke()).Width = weight;
                }
                break;

            case LineElement line:
                // "none" passes without a message but leaves the colour unchanged; the line's
                // Stroke object is written into directly and never replaced.
                if (Colour(patch.StrokeColor, where, "colour", rejected) is { } colour and not None)
                {
                    line.Stroke.Color = colour;
                }
                if (Thickness(patch.StrokeWidth, where, rejected) is { } weight2)
                {
                    line.Stroke.Width = weight2;
                }
                break;

            case ImageElement image:
                if (Colour(patch.StrokeColor, where, "border", rejected) is { } border)
                {
                    image.Border = border == None ? null : Recoloured(image.Border, border);
                }
                if (Thickness(patch.StrokeWidth, where, rejected) is { } weight3)
                {
                    (image.Border ??= new Stroke()).Width = weight3;
                }
                break;

            case BarcodeElement barcode:
                if (Colour(patch.Color, where, "colour", rejected) is { } bar and not None)
                {
                    barcode.Color = bar;
                }
                break;

            case IconElement icon:
                if (Colour(patch.Color, where, "colour", rejected) is { } mark and not None)
                {
                    icon.Color = mark;
                }
                break;

            case TableElement table:
                ApplyTable(table, patch, where, rejected);
                break;
        }
    }

    private static void ApplyTable(TableElement table, ElementPatch patch, string where, List<string> rejected)
    {
        // An out-of-range height is refused. For example, 45 gives "'totals': a row must be
        // between 2 and 40 mm tall."
        if (patch.RowHeight is { } rows && Reject(rows, MinRowHeight, MaxRowHeight, $"{where}: a row", "mm tall", rejected))
        {
            table.RowHeight = rows;
            // A designed minimum above the new height is pulled down to it. For example, RowHeight
            // 4 with MinRowHeight 5 leaves both at 4.
            if (table.MinRowHeight is { } floor && floor > rows)
            {
                table.MinRowHeight = rows;
            }
        }

        if (patch.CellPadding is { } cell && Reject(cell, 0, MaxCellPadding, $"{where}: cell padding", "mm", rejected))
        {
            table.CellPadding = cell;
        }

        if (Colour(patch.HeaderFillColor, where, "header", rejected) is { } header)
        {
            table.HeaderFill = header == None ? null : new Fill { Color = header };
        }

        if (Colour(patch.FooterFillColor, where, "footer", rejected) is { } footer)
        {
            table.FooterFill = footer == None ? null : new Fill { Color = footer };
        }

        if (Colour(patch.StripeFillColor, where, "stripe", rejected) is { } stripe)
        {
            table.StripeFill = stripe == None ? null : new Fill { Color = stripe };
        }

        // A rule the design lacked gets the default 0.5 width when recoloured.
        if (Colour(patch.RowRuleColor, where, "row line", rejected) is { } rowRule)
        {
            table.RowRule = rowRule == None ? null : Recoloured(table.RowRule, rowRule);
        }

        if (Colour(patch.ColumnRuleColor, where, "column line", rejected) is { } columnRule)
        {
            table.ColumnRule = columnRule == None ? null : Recoloured(table.ColumnRule, columnRule);
        }

        if (Colour(patch.BorderColor, where, "border", rejected) is { } border)
        {
            table.Border = border == None ? null : Recoloured(table.Border, border);
        }
    }

    /// <summary>
    /// Keeps a rule's weight and dash pattern and swaps its colour - a
    /// recolour that lost the weight would make the setting above it useless.
    /// </summary>
    private static Stroke Recoloured(Stroke? designed, string colour) => new()
    {
        Color = colour,
        Width = designed?.Width ?? new Stroke().Width,
        Dash = designed?.Dash
    };

    /// <summary>
    /// Copies each set property of the patch style onto target, checking ranges first. It serves
    /// both named styles and element fonts, and where names which one in the messages.
    /// </summary>
    private static void ApplyStyle(TextStyle target, TextStyle patch, string where, List<string> rejected)
    {
        // A null entry in the patch's Styles dictionary reaches here and is ignored.
        if (patch is null)
        {
            return;
        }

        // An empty family name is ignored without a message.
        if (patch.FontFamily is { Length: > 0 } family)
        {
            target.FontFamily = family;
        }

        if (patch.FontSize is { } size && Reject(size, MinFontSize, MaxFontSize, $"{where}: a font size", "points", rejected))
        {
            target.FontSize = size;
        }

        // Weights outside 100 to 900 inclusive are refused, e.g. 950.
        if (patch.FontWeight is { } weight)
        {
            if (weight is < 100 or > 900)
            {
                rejected.Add($"{where}: a font weight must be between 100 and 900.");
            }
            else
            {
                target.FontWeight = weight;
            }
        }

        if (patch.Italic is { } italic) { target.Italic = italic; }
        if (patch.Uppercase is { } uppercase) { target.Uppercase = uppercase; }
        if (patch.Align is { } align) { target.Align = align; }
        if (patch.VerticalAlign is { } vertical) { target.VerticalAlign = vertical; }

        // "none" passes Colour without a rejection and leaves the text colour unchanged.
        if (Colour(patch.Color, where, "text colour", rejected) is { } colour and not None)
        {
            target.Color = colour;
        }

        if (patch.LineHeight is { } lineHeight)
        {
            if (lineHeight is < 0.5f or > 3)
            {
                rejected.Add($"{where}: line spacing must be between 0.5 and 3.");
            }
            else
            {
                target.LineHeight = lineHeight;
            }
        }

        // Accepted from -2 to 10 inclusive, the message reading "between -2 and 10 points".
        if (patch.LetterSpacing is { } spacing && Reject(spacing, -2, MaxCellPadding, $"{where}: letter spacing", "points", rejected))
        {
            target.LetterSpacing = spacing;
        }
    }

    // ----- Checking -----

    /// <summary>
    /// A clean colour is let through as-is; anything else is left alone and
    /// reported, so a typo never becomes white ink on a white page. "none"
    /// is let through as the word rather than a hex code.
    /// </summary>
    private static string? Colour(string? value, string where, string what, List<string> rejected)
    {
        if (value is null)
        {
            return null;
        }

        var trimmed = value.Trim();
        // Whitespace-only input counts as unchanged, not invalid.
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Normalised to the None constant, so callers can compare with ==.
        if (string.Equals(trimmed, None, StringComparison.OrdinalIgnoreCase))
        {
            return None;
        }

        if (ReportTheme.IsValidColor(trimmed))
        {
            return trimmed;
        }

        // Quotes the untrimmed input, exactly as typed.
        rejected.Add($"{where}: '{value}' is not a colour, so the {what} was left as designed.");
        return null;
    }

    /// <summary>
    /// Returns the width when it lies from 0 to 8 inclusive. Otherwise it records the rejection and
    /// returns null, so the caller skips the change.
    /// </summary>
    private static float? Thickness(float? value, string where, List<string> rejected) =>
        value is { } weight && Reject(weight, 0, MaxStrokeWidth, $"{where}: a line", "points thick", rejected)
            ? weight
            : null;

    /// <summary>The range check every numeric change has to pass through.</summary>
    private static bool Reject(float value, float min, float max, string what, string unit, List<string> rejected)
    {
        // True means the value lies within the inclusive bounds and may be applied. Otherwise the
        // message is recorded and false returned. NaN fails both comparisons and is rejected.
        if (value >= min && value <= max)
        {
            return true;
        }

        rejected.Add($"{what} must be between {min:0} and {max:0} {unit}.");
        return false;
    }
}
