/*
 * What the report designer may change on a design: each named element with the section it sits
 * in (a fixed side, or a band of the flow), its kind, the properties a patch can set on it and a
 * short description. Elements are listed once per name, in the order the design draws them.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>One named element the designer offers, and what may be changed on it.</summary>
public sealed record EditableElement(
    string Name, string Section, EditableKind Kind, EditableFields Fields, string Describe,
    bool Locked, string LockReason)
{
    /// <summary>Whether a patch may change anything on it: every kind takes at least opacity and visibility.</summary>
    public bool CanEdit => !Locked;
}

public static class EditableElements
{
    /// <summary>Every named element of the design, each name once.</summary>
    public static IReadOnlyList<EditableElement> Of(ReportTemplate template)
    {
        var sections = template.Sides.Select(s => (s.Name, s.Elements)).ToList();
        if (template.Flow is { } flow)
        {
            sections.Add(("Title", flow.Title?.Elements ?? []));
            sections.Add(("Group header", flow.GroupHeader?.Elements ?? []));
            sections.Add(("Table", [flow.Table]));
            sections.Add(("Group footer", flow.GroupFooter?.Elements ?? []));
            sections.Add(("Summary", flow.Summary?.Elements ?? []));
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<EditableElement>();
        foreach (var (section, elements) in sections)
            foreach (var element in Descend(elements))
                if (!string.IsNullOrEmpty(element.Name) && seen.Add(element.Name))
                    list.Add(new EditableElement(element.Name, section, KindOf(element), FieldsOf(element),
                        Describe(element), element.Locked, element.LockReason ?? string.Empty));
        return list;
    }

    /// <summary>The sections the elements sit in, in the order they first appear.</summary>
    public static IReadOnlyList<string> SectionsOf(IReadOnlyList<EditableElement> elements) =>
        elements.Select(e => e.Section).Distinct().ToList();

    private static IEnumerable<Element> Descend(IEnumerable<Element> elements)
    {
        foreach (var element in elements)
        {
            yield return element;
            if (element is GroupElement group)
                foreach (var child in Descend(group.Elements)) yield return child;
        }
    }

    private static EditableKind KindOf(Element element) => element switch
    {
        TextElement => EditableKind.Text,
        ShapeElement => EditableKind.Shape,
        LineElement => EditableKind.Line,
        ImageElement => EditableKind.Image,
        TableElement => EditableKind.Table,
        BarcodeElement => EditableKind.Barcode,
        IconElement => EditableKind.Icon,
        GroupElement => EditableKind.Group,
        _ => EditableKind.Other,
    };

    /// <summary>The patch members TemplatePatcher applies to each kind of element.</summary>
    private static EditableFields FieldsOf(Element element) => EditableFields.Opacity | EditableFields.Visibility | element switch
    {
        TextElement => EditableFields.Font,
        ShapeElement => EditableFields.Fill | EditableFields.Stroke | EditableFields.CornerRadius,
        LineElement => EditableFields.Stroke,
        ImageElement => EditableFields.Stroke | EditableFields.CornerRadius,
        BarcodeElement or IconElement => EditableFields.Colour,
        GroupElement => EditableFields.CornerRadius,
        TableElement => EditableFields.Table,
        _ => EditableFields.None,
    };

    private static string Describe(Element element) => element switch
    {
        TextElement text => Shorten(text.Text),
        ImageElement image => Shorten(image.Source),
        BarcodeElement barcode => Shorten(barcode.Value),
        TableElement table => Shorten(table.Source),
        IconElement icon => icon.Icon ?? string.Empty,
        _ => string.Empty,
    };

    private static string Shorten(string text)
    {
        text = text.ReplaceLineEndings(" ").Trim();
        return text.Length <= 60 ? text : text[..59] + "…";
    }
}
