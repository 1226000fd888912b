/*
 * The help sidebar's topics: a group with its anchor, label key and icon, and the topic entries
 * under it.
 */
namespace ZalsaRen.Windows.Models;

/// <summary>A help topic: the anchor scrolled to, its Help_Nav_ label key and icon name.</summary>
public sealed record HelpSectionEntry(string Anchor, string LabelKey, string IconKind);

/// <summary>A help sidebar group; its anchor is that of its first entry.</summary>
public sealed record HelpSectionGroup(
    string Anchor, string LabelKey, string IconKind, IReadOnlyList<HelpSectionEntry> Children);
