/*
 * Rich-text notice editor. The view model's Body becomes a FlowDocument once, at construction.
 * After that, every typed change and every toolbar action converts the whole editor document back
 * through RichDocumentFlow and assigns it to Body. Toolbar handlers flip inline bold or italic,
 * and they mark paragraphs as heading or quote through Paragraph.Tag plus direct formatting. Lists
 * come from the built-in editing commands. Links wrap the selection in a Hyperlink that carries
 * the URL in Tag. The view model's Saved event closes the dialog with true.
 */
using ZalsaRen.Windows.Services.Content;
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalsaRen.Windows.Views.Forms;

public partial class PostEditorWindow : Window
{
    private readonly PostEditorViewModel _vm;

    public PostEditorWindow(PostEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        // jen jednou pri sestaveni rozhrani: model je zdroj pravdy, editor dostane kopii
        BodyBox.Document = RichDocumentFlow.ToFlowDocument(vm.Body);
        // Setting DialogResult throws unless the window was opened with ShowDialog, so this editor
        // must be shown modally.
        vm.Saved += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>
    /// Co v editoru napises, smazes nebo vlozis, se preklopi do vlastniho modelu.
    /// </summary>
    private void BodyBox_TextChanged(object sender, TextChangedEventArgs e)
        => _vm.Body = RichDocumentFlow.ToRichDocument(BodyBox.Document);

    // zadny IsChecked, prepina se jen podle obsahu vyberu
    private void Bold_Click(object sender, RoutedEventArgs e)
        => Toggle(TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);

    private void Italic_Click(object sender, RoutedEventArgs e)
        => Toggle(TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);

    /// <summary>
    /// GetPropertyValue returns UnsetValue when the selection mixes values. For "ab" with only "a"
    /// bold, active is false and both letters become bold. Only a selection that is fully on gets
    /// switched off. Focus goes back to the editor after the toolbar click.
    /// </summary>
    private void Toggle(DependencyProperty property, object on, object off)
    {
        var selection = BodyBox.Selection;
        if (selection is null)
            return;

        var current = selection.GetPropertyValue(property);
        var active = current != null && current != DependencyProperty.UnsetValue && current.Equals(on);
        selection.ApplyPropertyValue(property, active ? off : on);
        BodyBox.Focus();
    }

    /// <summary>
    /// Each paragraph toggles on its own, so in a mixed selection headings turn plain while the
    /// others become headings.
    /// </summary>
    private void Heading_Click(object sender, RoutedEventArgs e)
    {
        foreach (var paragraph in SelectedParagraphs())
        {
            if (Equals(paragraph.Tag, "heading"))
            {
                paragraph.Tag = null;
                // ClearValue drops the local value, so the paragraph inherits the document's size
                // and weight again rather than a fixed Normal.
                paragraph.ClearValue(TextElement.FontSizeProperty);
                paragraph.ClearValue(TextElement.FontWeightProperty);
            }
            else
            {
                // Overwriting Tag alone would leave a former quote italic and bordered under the
                // heading tag.
                ClearQuote(paragraph);
                paragraph.Tag = "heading";
                paragraph.FontSize = 19;
                paragraph.FontWeight = FontWeights.SemiBold;
            }
        }
        AfterStructureChange();
    }

    private void Quote_Click(object sender, RoutedEventArgs e)
    {
        foreach (var paragraph in SelectedParagraphs())
        {
            if (Equals(paragraph.Tag, "quote"))
            {
                ClearQuote(paragraph);
                continue;
            }

            // Heading size and weight are removed first, so a heading turns into a plain quote
            // rather than a mix of both looks.
            paragraph.Tag = null;
            paragraph.ClearValue(TextElement.FontSizeProperty);
            paragraph.ClearValue(TextElement.FontWeightProperty);

            paragraph.Tag = "quote";
            paragraph.FontStyle = FontStyles.Italic;
            // The 12-unit left padding and 3-unit gray left border together draw the quote bar.
            paragraph.Padding = new Thickness(12, 0, 0, 0);
            paragraph.BorderThickness = new Thickness(3, 0, 0, 0);
            paragraph.BorderBrush = Brushes.Gray;
        }
        AfterStructureChange();
    }

    /// <summary>
    /// Does nothing unless the paragraph is tagged as a quote, so calling it on a heading leaves
    /// that heading's Tag and look intact.
    /// </summary>
    private static void ClearQuote(Paragraph paragraph)
    {
        if (!Equals(paragraph.Tag, "quote"))
            return;

        paragraph.Tag = null;
        paragraph.ClearValue(TextElement.FontStyleProperty);
        paragraph.ClearValue(Block.PaddingProperty);
        paragraph.ClearValue(Block.BorderThicknessProperty);
        paragraph.ClearValue(Block.BorderBrushProperty);
    }

    private void Bullets_Click(object sender, RoutedEventArgs e)
        => ApplyList(TextMarkerStyle.Disc, EditingCommands.ToggleBullets);

    private void Numbers_Click(object sender, RoutedEventArgs e)
        => ApplyList(TextMarkerStyle.Decimal, EditingCommands.ToggleNumbering);

    private void ApplyList(TextMarkerStyle marker, RoutedUICommand command)
    {
        // The command toggles list formatting on the selection. If a list now holds the
        // selection's first paragraph, it gets the requested marker. If the command removed the
        // list, the pattern fails and nothing more is set.
        command.Execute(null, BodyBox);
        if (BodyBox.Selection?.Start.Paragraph?.Parent is ListItem { Parent: List list })
            list.MarkerStyle = marker;

        AfterStructureChange();
    }

    /// <summary>
    /// Odkaz je Hyperlink s URL ulozenou v Tag-u. Cil se zadava pres tenhle prompt.
    /// </summary>
    private void Link_Click(object sender, RoutedEventArgs e)
    {
        var selection = BodyBox.Selection;
        // With a collapsed caret there are no words to wrap, so the user is told to select first.
        // Resource lookups fall back to built-in English text.
        if (selection is null || selection.IsEmpty)
        {
            MessageBox.Show(
                TryFindResource("Posts_Rte_LinkNoSelection") as string ?? "Select the words the link should cover first.",
                TryFindResource("Posts_Rte_Link") as string ?? "Link",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var url = LinkPromptWindow.Ask(this, selection.Text);
        // A null or blank answer ends here with the document unchanged.
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            // The Hyperlink constructor wraps the selected range in place. The raw text always
            // goes into Tag. NavigateUri is set only when the text parses as an absolute URI, so a
            // relative word like "page" is kept only in Tag.
            var link = new Hyperlink(selection.Start, selection.End) { Tag = url };
            if (Uri.TryCreate(url, UriKind.Absolute, out var target))
                link.NavigateUri = target;
        }
        catch (ArgumentException)
        {
            // selection vede pres dva odstavce, Hyperlink je single-block element
            MessageBox.Show(
                TryFindResource("Posts_Rte_LinkSpansBlocks") as string ?? "A link has to sit inside one paragraph.",
                TryFindResource("Posts_Rte_Link") as string ?? "Link",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        AfterStructureChange();
    }

    /// <summary>
    /// Provede neco jineho nez prepnuti jednoho stylu, zrusi tucne, kurzivu, citace a
    /// nadpisy a vrati tak vybrane odstavce do prosteho textu.
    /// </summary>
    private void ClearFormatting_Click(object sender, RoutedEventArgs e)
    {
        var selection = BodyBox.Selection;
        // An empty selection changes nothing.
        if (selection is null || selection.IsEmpty)
            return;

        // Explicit Normal overrides inline bold and italic. Paragraph-level heading and quote
        // formatting is removed separately below.
        selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
        selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);

        foreach (var paragraph in SelectedParagraphs())
        {
            ClearQuote(paragraph);
            // ClearQuote leaves a heading's Tag alone, so Tag is reset here for every paragraph.
            paragraph.Tag = null;
            paragraph.ClearValue(TextElement.FontSizeProperty);
            paragraph.ClearValue(TextElement.FontWeightProperty);
        }
        AfterStructureChange();
    }

    /// <summary>
    /// Odstavce ve vyberu. Kdyz Start.Paragraph dava null, vezme se jen koncovy odstavec;
    /// jinak se jede po NextBlock az ke koncovemu odstavci.
    /// </summary>
    private IEnumerable<Paragraph> SelectedParagraphs()
    {
        var selection = BodyBox.Selection;
        if (selection is null)
            yield break;

        var first = selection.Start.Paragraph;
        var last = selection.End.Paragraph;
        // A selection whose two ends both lie outside any paragraph yields nothing.
        if (first is null && last is null)
            yield break;
        if (first is null || ReferenceEquals(first, last))
        {
            yield return first ?? last!;
            yield break;
        }

        // Walks sibling blocks and stops at the last paragraph. It also stops as soon as NextBlock
        // is not a Paragraph, for example a List, so blocks beyond that point are not returned.
        Paragraph? current = first;
        while (current is not null)
        {
            yield return current;
            if (ReferenceEquals(current, last))
                break;

            current = current.NextBlock as Paragraph;
        }
    }

    /// <summary>
    /// Runs the same conversion as TextChanged after each toolbar action and returns focus, so
    /// typing continues in the editor.
    /// </summary>
    private void AfterStructureChange()
    {
        _vm.Body = RichDocumentFlow.ToRichDocument(BodyBox.Document);
        BodyBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Body has already been updated live, so cancelling does not restore the view model's
        // earlier content; the caller only gets false.
        DialogResult = false;
        Close();
    }
}
