/*
 * Converts a notice body between the library's RichDocument and the WPF FlowDocument that the
 * editor and the reader show. Headings and quotes are paragraphs tagged "heading" or "quote" and
 * given the editor's look; bullet and numbered lists are Lists; bold, italic and links are set on
 * the runs, a link being a Hyperlink that carries its address in Tag. Reading back takes only the
 * formatting set on the text itself, not what a heading or quote paragraph lends it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ZalsaRen.Library.Services.Content;

namespace ZalsaRen.Windows.Services.Content;

public static class RichDocumentFlow
{
    /// <summary>
    /// Each RichBlock becomes exactly one WPF block, in order: Bullets and Numbers blocks become a
    /// List with one single-paragraph item per entry, and every other block type becomes one
    /// Paragraph, styled only when it is a Heading or a Quote.
    /// </summary>
    public static FlowDocument ToFlowDocument(RichDocument document)
    {
        var flow = new FlowDocument();
        foreach (var block in document.Blocks)
        {
            // Bullets get a disc marker and Numbers a decimal one; ToRichDocument reads Decimal
            // back as Numbers, so both list kinds survive a round trip.
            if (block.Type is RichBlockType.Bullets or RichBlockType.Numbers)
            {
                var list = new List
                {
                    MarkerStyle = block.Type == RichBlockType.Bullets ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
                };
                foreach (var item in block.Items)
                    list.ListItems.Add(new ListItem(ParagraphOf(item)));
                flow.Blocks.Add(list);
                // Skips the paragraph path, so a list block does not also add a paragraph built
                // from its Spans.
                continue;
            }

            var paragraph = ParagraphOf(block.Spans);
            if (block.Type == RichBlockType.Heading)
            {
                // The Tag string is what ToRichDocument matches to restore the block type; the
                // size and weight are never read back, so a heading without this tag would come
                // back as a plain paragraph.
                paragraph.Tag = "heading";
                paragraph.FontSize = 19;
                paragraph.FontWeight = FontWeights.SemiBold;
            }
            else if (block.Type == RichBlockType.Quote)
            {
                paragraph.Tag = "quote";
                paragraph.FontStyle = FontStyles.Italic;
                paragraph.Padding = new Thickness(12, 0, 0, 0);
                paragraph.BorderThickness = new Thickness(3, 0, 0, 0);
                paragraph.BorderBrush = Brushes.Gray;
            }
            flow.Blocks.Add(paragraph);
        }
        return flow;
    }

    /// <summary>
    /// Only top-level Lists and Paragraphs are read; any other block type is left out of the
    /// result.
    /// </summary>
    public static RichDocument ToRichDocument(FlowDocument flow)
    {
        var document = new RichDocument();
        foreach (var block in flow.Blocks)
        {
            // Any numbered, lettered or roman marker becomes Numbers and every other marker
            // becomes Bullets. Each item keeps only its Paragraph children, with their spans
            // joined into one list.
            if (block is List list)
            {
                document.Blocks.Add(new RichBlock
                {
                    Type = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin
                        or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman
                        ? RichBlockType.Numbers : RichBlockType.Bullets,
                    Items = list.ListItems
                        .Select(i => i.Blocks.OfType<Paragraph>().SelectMany(p => SpansOf(p.Inlines)).ToList())
                        .ToList(),
                });
            }
            else if (block is Paragraph paragraph)
            {
                // Equals against a string means a null or non-string Tag falls through to
                // Paragraph.
                document.Blocks.Add(new RichBlock
                {
                    Type = Equals(paragraph.Tag, "heading") ? RichBlockType.Heading
                         : Equals(paragraph.Tag, "quote") ? RichBlockType.Quote
                         : RichBlockType.Paragraph,
                    Spans = SpansOf(paragraph.Inlines).ToList(),
                });
            }
        }
        return document;
    }

    /// <summary>
    /// Each span becomes one Run carrying its bold and italic settings; a span with an Href is
    /// wrapped in its own Hyperlink instead of being added bare.
    /// </summary>
    private static Paragraph ParagraphOf(IEnumerable<RichSpan> spans)
    {
        var paragraph = new Paragraph();
        foreach (var span in spans)
        {
            var run = new Run(span.Text);
            if (span.Bold) run.FontWeight = FontWeights.Bold;
            if (span.Italic) run.FontStyle = FontStyles.Italic;
            if (span.Href is null)
            {
                paragraph.Inlines.Add(run);
                continue;
            }
            // Tag keeps the raw address even when it does not parse; NavigateUri is set only for
            // an absolute URI. A relative address therefore lives only in Tag, which is why LinkOf
            // reads Tag first.
            var link = new Hyperlink(run) { Tag = span.Href };
            if (Uri.TryCreate(span.Href, UriKind.Absolute, out var target)) link.NavigateUri = target;
            paragraph.Inlines.Add(link);
        }
        return paragraph;
    }

    /// <summary>
    /// Flattens the inlines depth first. Bold, Italic and Hyperlink elements are Spans, so their
    /// inner runs come out one by one, each resolving its own formatting; a LineBreak yields a "\n"
    /// span; any other inline kind is skipped.
    /// </summary>
    private static IEnumerable<RichSpan> SpansOf(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    // Bold counts only from an OpenType weight of 700 (Bold) upward, so a SemiBold
                    // run (600) reads back as not bold.
                    yield return new RichSpan
                    {
                        Text = run.Text,
                        Bold = SetOnText(run, TextElement.FontWeightProperty,
                            v => ((FontWeight)v).ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight()),
                        Italic = SetOnText(run, TextElement.FontStyleProperty, v => Equals(v, FontStyles.Italic)),
                        Href = LinkOf(run),
                    };
                    break;
                case LineBreak:
                    yield return new RichSpan { Text = "\n" };
                    break;
                case Span span:
                    foreach (var inner in SpansOf(span.Inlines)) yield return inner;
                    break;
            }
        }
    }

    /// <summary>True when the run or an inline around it, below its paragraph, sets the property to a matching value.</summary>
    private static bool SetOnText(TextElement element, DependencyProperty property, Func<object, bool> matches)
    {
        // Climbs from the run through enclosing inlines, and the nearest local value wins: a
        // Normal run inside an Italic span gives false. The Paragraph is a Block, not an Inline,
        // so the loop stops there and a heading's or quote's paragraph formatting is never read.
        for (DependencyObject? e = element; e is Inline; e = ((Inline)e).Parent)
        {
            var local = e.ReadLocalValue(property);
            if (local != DependencyProperty.UnsetValue) return matches(local);
        }
        return false;
    }

    private static string? LinkOf(Inline inline)
    {
        // Returns the nearest enclosing Hyperlink's address, preferring Tag so that addresses that
        // never parsed as a URI are kept.
        for (DependencyObject? e = inline; e is Inline; e = ((Inline)e).Parent)
            if (e is Hyperlink link) return link.Tag as string ?? link.NavigateUri?.ToString();
        return null;
    }
}
