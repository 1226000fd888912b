/*
 * Turns the report designer's stored overrides into editable, bindable values for the settings
 * page. DesignerColourOption wraps one catalogue colour with a frozen brush for the picker.
 * DesignerElementViewModel and DesignerStyleViewModel read and write an ElementPatch or TextStyle
 * in place: they turn text-box strings into numbers, store blank input as null so the override
 * disappears, and report each write through property-change events and then the page's callback.
 * DesignerSection groups element rows and computes its tallies only when read, so the page must
 * call Refresh after a search or an edit for the heading to update.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;

using ZalsaRen.Windows.Reporting.Core.Definitions;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// One colour the operator can put on a bit of paper, with a frozen swatch to paint it by.
/// </summary>
public sealed class DesignerColourOption
{
    public DesignerColourOption(DesignerColour colour)
    {
        Value = colour.Value;
        Label = colour.Label;
        Kind = colour.Kind;
        // The catalogue colour's ARGB channels are copied into a WPF colour. Freezing the brush
        // makes it read-only, which lets one instance be shared by every menu row and chip that
        // shows this option.
        Swatch = new SolidColorBrush(Color.FromArgb(colour.Swatch.Alpha, colour.Swatch.Red, colour.Swatch.Green, colour.Swatch.Blue));
        Swatch.Freeze();
    }

    /// <summary>What is written into the colour, and what the report reads back.</summary>
    public string Value { get; }

    /// <summary>The colour's name as the menu shows it.</summary>
    public string Label { get; }

    /// <summary>
    /// Which of the three flags below is true depends only on this value. A colour whose kind is
    /// none of None, Default or Brand leaves all three false.
    /// </summary>
    public DesignerColourKind Kind { get; }

    /// <summary>The sample this option shows in the menu and on the chip.</summary>
    public SolidColorBrush Swatch { get; }

    /// <summary>Whether this is the option that takes the colour away.</summary>
    public bool IsNone => Kind == DesignerColourKind.None;

    /// <summary>Whether this is the report's own built-in colour for the bit of paper.</summary>
    public bool IsDefault => Kind == DesignerColourKind.Default;

    /// <summary>Whether this is one of the school's own brand colours.</summary>
    public bool IsBrand => Kind == DesignerColourKind.Brand;
}

/// <summary>
/// One group of bits of paper in the designer: the rows of it, and how many of those the
/// operator has said something about.
/// </summary>
public sealed class DesignerSection : ViewModelBase
{
    public DesignerSection(string name) => Name = name;

    /// <summary>
    /// The group's heading text, as passed in by whoever builds the sections.
    /// </summary>
    public string Name { get; }

    /// <summary>The pieces of the report this group names.</summary>
    public ObservableCollection<DesignerElementViewModel> Items { get; } = [];

    /// <summary>Whether this group has anything left to show once the search has sifted it.</summary>
    public bool HasMatches => Items.Any(i => i.MatchesSearch);

    /// <summary>How many bits in this group the operator has overridden.</summary>
    public int ChangedCount => Items.Count(i => i.IsChanged);

    /// <summary>How many bits in this group there are at all, and how many of those the operator has said something about.</summary>
    public string Summary => ChangedCount == 0 ? $"{Items.Count}" : $"{Items.Count}  ·  {ChangedCount} changed";

    /// <summary>Re-reads the tallies the heading wears.</summary>
    public void Refresh()
    {
        // The three tallies are computed on every read and nothing here watches the items, so the
        // heading updates only when this is called. The page should call it after ApplySearch on
        // the items and after any edit reported through an element's callback.
        OnPropertyChanged(nameof(HasMatches));
        OnPropertyChanged(nameof(ChangedCount));
        OnPropertyChanged(nameof(Summary));
    }
}

/// <summary>
/// One editable bit of a report, with the few of its properties the operator is allowed to
/// say something about.
/// </summary>
/// <remarks>
/// What an element is allowed to be asked about is decided by the element's
/// <see cref="EditableElement.Fields"/>; the Show properties carry the answer.
/// </remarks>
public sealed class DesignerElementViewModel : ViewModelBase
{
    /// <summary>
    /// This is the page's own patch object, so every setter below changes it directly with no copy.
    /// Clearing a field to null is how an override is removed.
    /// </summary>
    private readonly ElementPatch _patch;
    /// <summary>
    /// Runs after every write and reset so the page can refresh the section tallies and learn there
    /// is something to save.
    /// </summary>
    private readonly Action _changed;

    private bool _isSelected;
    /// <summary>
    /// Starts empty, so every element matches until a search is applied.
    /// </summary>
    private string _search = string.Empty;

    public DesignerElementViewModel(EditableElement element, ElementPatch patch, Action changed)
    {
        Element = element;
        _patch = patch;
        _changed = changed;
    }

    /// <summary>What the designer is allowed to say about this bit.</summary>
    public EditableElement Element { get; }

    public string Name => Element.Name;

    /// <summary>What the operator sees it as.</summary>
    public string Describe => Element.Describe;

    public string Section => Element.Section;

    public bool Locked => Element.Locked;

    /// <summary>Why this piece is not offered.</summary>
    public string LockReason => Element.LockReason;

    /// <summary>
    /// Kept separate from Locked; this class only passes both through and does not combine them.
    /// </summary>
    public bool CanEdit => Element.CanEdit;

    /// <summary>What kind of bit this is.</summary>
    public string KindLabel => Element.Kind.ToString();

    /// <summary>
    /// Each Show flag tests one bit of the element's Fields. An element whose Fields has Font and
    /// Fill but not Table shows the text and background editors, and ShowPaint is also true.
    /// </summary>
    public bool ShowFont => Element.Fields.HasFlag(EditableFields.Font);
    public bool ShowFill => Element.Fields.HasFlag(EditableFields.Fill);
    public bool ShowStroke => Element.Fields.HasFlag(EditableFields.Stroke);
    public bool ShowCornerRadius => Element.Fields.HasFlag(EditableFields.CornerRadius);
    public bool ShowColour => Element.Fields.HasFlag(EditableFields.Colour);
    public bool ShowTable => Element.Fields.HasFlag(EditableFields.Table);
    public bool ShowOpacity => Element.Fields.HasFlag(EditableFields.Opacity);
    public bool ShowVisibility => Element.Fields.HasFlag(EditableFields.Visibility);

    /// <summary>Whether the element paints any of itself at all.</summary>
    public bool ShowPaint => ShowFill || ShowStroke || ShowCornerRadius || ShowColour;

    /// <summary>Whether the operator has said something about this bit.</summary>
    public bool IsChanged => !_patch.IsEmpty;

    /// <summary>Whether this bit is the one open in the inspector, so its field on the sheet can be lit.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// The properties the operator has changed, in the designer's own words, for the page to
    /// show under each element.
    /// </summary>
    public string ChangeSummary
    {
        get
        {
            var names = new List<string>();

            // The entries follow a fixed order, and only fields holding a value add one. For
            // example, a patch with a font size, a fill and a stroke width gives "size,
            // background, lines".
            if (_patch.Hidden == true)
            {
                names.Add("not printed");
            }

            if (_patch.Font?.FontFamily != null)
            {
                names.Add("font");
            }

            if (_patch.Font?.FontSize != null)
            {
                names.Add("size");
            }

            if (_patch.Font?.FontWeight != null)
            {
                names.Add("weight");
            }

            if (_patch.Font?.Italic != null)
            {
                names.Add("slant");
            }

            if (_patch.Font?.Uppercase != null)
            {
                names.Add("capitals");
            }

            if (_patch.Font?.Color != null)
            {
                names.Add("colour");
            }

            if (_patch.Font?.Align != null)
            {
                names.Add("alignment");
            }

            if (_patch.Font?.LineHeight != null)
            {
                names.Add("line spacing");
            }

            if (_patch.FillColor != null)
            {
                names.Add("background");
            }

            // A stroke colour and a stroke width both appear as "lines". Setting both still lists
            // it once, because only one entry is added here.
            if (_patch.StrokeColor != null || _patch.StrokeWidth != null)
            {
                names.Add("lines");
            }

            if (_patch.CornerRadius != null)
            {
                names.Add("corners");
            }

            // Produces the same word as the font colour. Distinct at the end keeps "colour" from
            // appearing twice when both are set.
            if (_patch.Color != null)
            {
                names.Add("colour");
            }

            if (_patch.Opacity != null)
            {
                names.Add("fade");
            }

            if (_patch.RowHeight != null)
            {
                names.Add("row height");
            }

            if (_patch.CellPadding != null)
            {
                names.Add("cell padding");
            }

            if (_patch.HeaderFillColor != null)
            {
                names.Add("heading row");
            }

            if (_patch.StripeFillColor != null)
            {
                names.Add("stripes");
            }

            if (_patch.RowRuleColor != null)
            {
                names.Add("row lines");
            }

            if (_patch.BorderColor != null)
            {
                names.Add("outline");
            }

            return string.Join(", ", names.Distinct());
        }
    }

    /// <summary>Whether the element should be shown under the current filter text.</summary>
    public bool MatchesSearch => _search.Length == 0
                                 || Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
                                 || Describe.Contains(_search, StringComparison.OrdinalIgnoreCase)
                                 || KindLabel.Contains(_search, StringComparison.OrdinalIgnoreCase);

    internal void ApplySearch(string search)
    {
        // Null is treated as no search. Only this element's MatchesSearch is raised, so the
        // section's HasMatches needs its own Refresh.
        _search = search ?? string.Empty;
        OnPropertyChanged(nameof(MatchesSearch));
    }

    /// <summary>The operator's answer to whether this bit is left off the report; off unless they have said so.</summary>
    public bool Hidden
    {
        get => _patch.Hidden == true;
        set
        {
            // Turning hiding off stores null rather than false. Un-hiding therefore removes the
            // override instead of keeping an explicit "shown" answer.
            _patch.Hidden = value ? true : null;
            Touched(nameof(Hidden));
        }
    }

    /// <summary>
    /// Creates the font block the first time a font property is written. The getters use
    /// _patch.Font?. instead, so just reading a value never creates one.
    /// </summary>
    private TextStyle Font => _patch.Font ?? (_patch.Font = new TextStyle());

    public string? FontFamily
    {
        get => _patch.Font?.FontFamily;
        set
        {
            // Blank input removes the override. Unlike the colour setters, any other value is
            // stored exactly as typed, without trimming.
            Font.FontFamily = Blank(value) ? null : value;
            Touched(nameof(FontFamily));
        }
    }

    /// <summary>The size in points; blank takes the override away.</summary>
    public string FontSize
    {
        get => Show(_patch.Font?.FontSize);
        set
        {
            // Text that does not parse becomes null. A typo therefore clears the size override
            // instead of raising an error.
            Font.FontSize = Number(value);
            Touched(nameof(FontSize));
        }
    }

    /// <summary>Heavy or not; <see langword="null"/> takes the override away.</summary>
    public bool? Bold
    {
        // Any weight of 600 or more reads as bold. A stored 650 shows as bold, a stored 500 shows
        // as not bold, and no weight at all shows as undecided.
        get => _patch.Font?.FontWeight is { } weight ? weight >= 600 : (bool?)null;
        set
        {
            // True stores 700, false stores 400, and null removes the weight. The nested ternary
            // keeps all three states apart.
            Font.FontWeight = value is { } heavy ? heavy ? 700 : 400 : null;
            Touched(nameof(Bold));
        }
    }

    public bool? Italic
    {
        get => _patch.Font?.Italic;
        set
        {
            Font.Italic = value;
            Touched(nameof(Italic));
        }
    }

    public bool? Uppercase
    {
        get => _patch.Font?.Uppercase;
        set
        {
            Font.Uppercase = value;
            Touched(nameof(Uppercase));
        }
    }

    /// <summary>A hex colour such as #1F2A44; blank takes the override away and the default comes back.</summary>
    public string TextColour
    {
        get => _patch.Font?.Color ?? string.Empty;
        set
        {
            // The text is only trimmed here; it is not checked for being a valid hex colour before
            // it is stored.
            Font.Color = Blank(value) ? null : value.Trim();
            Touched(nameof(TextColour));
        }
    }

    public HorizontalAlign? Align
    {
        get => _patch.Font?.Align;
        set
        {
            Font.Align = value;
            Touched(nameof(Align));
        }
    }

    /// <summary>Points between rows of text.</summary>
    public string LineHeight
    {
        get => Show(_patch.Font?.LineHeight);
        set
        {
            Font.LineHeight = Number(value);
            Touched(nameof(LineHeight));
        }
    }

    /// <summary>The box's inside colour; blank takes the override away.</summary>
    public string FillColour
    {
        get => _patch.FillColor ?? string.Empty;
        set
        {
            _patch.FillColor = Blank(value) ? null : value.Trim();
            Touched(nameof(FillColour));
        }
    }

    public string StrokeColour
    {
        get => _patch.StrokeColor ?? string.Empty;
        set
        {
            _patch.StrokeColor = Blank(value) ? null : value.Trim();
            Touched(nameof(StrokeColour));
        }
    }

    public string StrokeWidth
    {
        // An empty box here means the width has no override. It does not mean zero: a stored 0
        // shows as "0".
        get => Show(_patch.StrokeWidth);
        set
        {
            _patch.StrokeWidth = Number(value);
            Touched(nameof(StrokeWidth));
        }
    }

    public string CornerRadius
    {
        get => Show(_patch.CornerRadius);
        set
        {
            _patch.CornerRadius = Number(value);
            Touched(nameof(CornerRadius));
        }
    }

    /// <summary>The picture's one colour; blank takes the override away.</summary>
    public string Colour
    {
        get => _patch.Color ?? string.Empty;
        set
        {
            _patch.Color = Blank(value) ? null : value.Trim();
            Touched(nameof(Colour));
        }
    }

    public string Opacity
    {
        get => Show(_patch.Opacity);
        set
        {
            _patch.Opacity = Number(value);
            Touched(nameof(Opacity));
        }
    }

    public string RowHeight
    {
        get => Show(_patch.RowHeight);
        set
        {
            _patch.RowHeight = Number(value);
            Touched(nameof(RowHeight));
        }
    }

    public string CellPadding
    {
        get => Show(_patch.CellPadding);
        set
        {
            _patch.CellPadding = Number(value);
            Touched(nameof(CellPadding));
        }
    }

    public string HeaderFillColour
    {
        get => _patch.HeaderFillColor ?? string.Empty;
        set
        {
            _patch.HeaderFillColor = Blank(value) ? null : value.Trim();
            Touched(nameof(HeaderFillColour));
        }
    }

    public string StripeFillColour
    {
        get => _patch.StripeFillColor ?? string.Empty;
        set
        {
            _patch.StripeFillColor = Blank(value) ? null : value.Trim();
            Touched(nameof(StripeFillColour));
        }
    }

    public string RowRuleColour
    {
        get => _patch.RowRuleColor ?? string.Empty;
        set
        {
            _patch.RowRuleColor = Blank(value) ? null : value.Trim();
            Touched(nameof(RowRuleColour));
        }
    }

    public string BorderColour
    {
        get => _patch.BorderColor ?? string.Empty;
        set
        {
            _patch.BorderColor = Blank(value) ? null : value.Trim();
            Touched(nameof(BorderColour));
        }
    }

    /// <summary>
    /// Puts one property back to what the report says, leaving the element's other overrides
    /// as they are.
    /// </summary>
    public void ResetField(string field)
    {
        // The field name matches the property's own name, so a view can pass nameof of the bound
        // property. For font fields, nothing is done when there is no font block yet.
        switch (field)
        {
            case nameof(Hidden): _patch.Hidden = null; break;

            case nameof(FontFamily):
                if (_patch.Font is not null) _patch.Font.FontFamily = null;
                break;

            case nameof(FontSize):
                if (_patch.Font is not null) _patch.Font.FontSize = null;
                break;

            case nameof(Bold):
                if (_patch.Font is not null) _patch.Font.FontWeight = null;
                break;

            case nameof(Italic):
                if (_patch.Font is not null) _patch.Font.Italic = null;
                break;

            case nameof(Uppercase):
                if (_patch.Font is not null) _patch.Font.Uppercase = null;
                break;

            case nameof(TextColour):
                if (_patch.Font is not null) _patch.Font.Color = null;
                break;

            case nameof(Align):
                if (_patch.Font is not null) _patch.Font.Align = null;
                break;

            case nameof(LineHeight):
                if (_patch.Font is not null) _patch.Font.LineHeight = null;
                break;

            case nameof(FillColour): _patch.FillColor = null; break;
            case nameof(StrokeColour): _patch.StrokeColor = null; break;
            case nameof(StrokeWidth): _patch.StrokeWidth = null; break;
            case nameof(CornerRadius): _patch.CornerRadius = null; break;
            case nameof(Colour): _patch.Color = null; break;
            case nameof(Opacity): _patch.Opacity = null; break;
            case nameof(RowHeight): _patch.RowHeight = null; break;
            case nameof(CellPadding): _patch.CellPadding = null; break;
            case nameof(HeaderFillColour): _patch.HeaderFillColor = null; break;
            case nameof(StripeFillColour): _patch.StripeFillColor = null; break;
            case nameof(RowRuleColour): _patch.RowRuleColor = null; break;
            case nameof(BorderColour): _patch.BorderColor = null; break;

            // An unknown name changes nothing and returns before any notification or callback.
            default:
                return;
        }

        // Every property is raised, not just the one that was reset. This keeps the summary and
        // IsChanged correct no matter which case ran.
        RaiseAll();
        _changed();
    }

    /// <summary>Puts this piece of paper back to what the report says from day one.</summary>
    public void Reset()
    {
        _patch.Hidden = null;
        _patch.Opacity = null;
        // Dropping the whole font block clears every font override at once, rather than setting
        // each font field to null.
        _patch.Font = null;
        _patch.Color = _patch.StrokeColor = _patch.FillColor = null;
        _patch.CornerRadius = _patch.StrokeWidth = null;
        _patch.CellPadding = _patch.RowHeight = null;
        // FooterFillColor and ColumnRuleColor have no editor in this class, but they are cleared
        // too, so a reset leaves no override behind.
        _patch.HeaderFillColor = _patch.StripeFillColor = _patch.FooterFillColor = null;
        _patch.RowRuleColor = _patch.ColumnRuleColor = _patch.BorderColor = null;

        RaiseAll();
        _changed();
    }

    /// <summary>Called by the settings page once the patch has been written out, so the element's changed state is re-read.</summary>
    internal void OnSaved() => OnPropertyChanged(nameof(IsChanged));

    /// <summary>
    /// Notes which property the operator has just changed, so the inspector shows it and the
    /// page can count the element as one it will save.
    /// </summary>
    private void Touched(string property)
    {
        // The order matters. The edited property, IsChanged and the summary are raised before the
        // page's callback runs, so anything the callback reads is already current.
        OnPropertyChanged(property);
        OnPropertyChanged(nameof(IsChanged));
        OnPropertyChanged(nameof(ChangeSummary));
        _changed();
    }

    private void RaiseAll()
    {
        // The list covers every editable property plus IsChanged and ChangeSummary. A new editable
        // property must be added here, or a reset would leave its box showing the old value.
        foreach (var property in new[]
                 {
                     nameof(Hidden), nameof(FontFamily), nameof(FontSize), nameof(Bold), nameof(Italic), nameof(Uppercase), nameof(TextColour),
                     nameof(Align), nameof(LineHeight), nameof(FillColour), nameof(StrokeColour), nameof(StrokeWidth), nameof(CornerRadius),
                     nameof(Colour), nameof(Opacity), nameof(RowHeight), nameof(CellPadding), nameof(HeaderFillColour), nameof(StripeFillColour),
                     nameof(RowRuleColour), nameof(BorderColour), nameof(IsChanged), nameof(ChangeSummary)
                 })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Treats null, empty and whitespace-only input the same way, so clearing a box or typing
    /// spaces both remove the override.
    /// </summary>
    private static bool Blank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>How a size reads in the box, in the operator's own culture.</summary>
    internal static string Show(float? value) => value?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>What the box says, had as a number or had as none; anything that is not a number is none.</summary>
    internal static float? Number(string? text) =>
        string.IsNullOrWhiteSpace(text)
        || !float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? null
            : value;
}

/// <summary>
/// One named text style shared across reports, with the few of its properties the operator
/// can override: size, weight, capitals and colour.
/// </summary>
public sealed class DesignerStyleViewModel : ViewModelBase
{
    /// <summary>
    /// The shared style's own patch object, changed in place just like the element patch above.
    /// </summary>
    private readonly TextStyle _patch;
    private readonly Action _changed;

    public DesignerStyleViewModel(string name, TextStyle patch, Action changed)
    {
        Name = name;
        _patch = patch;
        _changed = changed;
    }

    /// <summary>The reports' own name for the style.</summary>
    public string Name { get; }

    /// <summary>Whether the operator has answered it for anything.</summary>
    public bool IsChanged => !ElementPatch.IsEmptyStyle(_patch);

    /// <summary>The size in points the style is printed at; blank leaves it as the report drew it.</summary>
    public string FontSize
    {
        get => DesignerElementViewModel.Show(_patch.FontSize);
        set
        {
            // Reuses the element's parser and display format, so style sizes accept and show
            // numbers exactly as element sizes do.
            _patch.FontSize = DesignerElementViewModel.Number(value);
            Touched(nameof(FontSize));
        }
    }

    /// <summary>Heavy or not; <see langword="null"/> leaves it as the report wrote it.</summary>
    public bool? Bold
    {
        get => _patch.FontWeight is { } weight ? weight >= 600 : (bool?)null;
        set
        {
            // Writes 700, 400 or nothing, the same scheme as element weights, so a style weight of
            // 600 or more reads back as bold.
            _patch.FontWeight = value is { } heavy ? heavy ? 700 : 400 : null;
            Touched(nameof(Bold));
        }
    }

    /// <summary>Whether the text is set in capitals.</summary>
    public bool? Uppercase
    {
        get => _patch.Uppercase;
        set
        {
            _patch.Uppercase = value;
            Touched(nameof(Uppercase));
        }
    }

    /// <summary>A hex colour such as #1F2A44; blank takes the override away and the report's colour comes back.</summary>
    public string Colour
    {
        get => _patch.Color ?? string.Empty;
        set
        {
            _patch.Color = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Touched(nameof(Colour));
        }
    }

    /// <summary>Puts the style back to what the report writes from day one.</summary>
    public void Reset()
    {
        // Only the four fields this view model can edit are cleared. Anything else in the style
        // patch is left as it is.
        _patch.FontSize = null;
        _patch.FontWeight = null;
        _patch.Uppercase = null;
        _patch.Color = null;

        // Each edited property is raised along with IsChanged before the page's callback runs, so
        // the page counts the style correctly.
        foreach (var property in new[] { nameof(FontSize), nameof(Bold), nameof(Uppercase), nameof(Colour), nameof(IsChanged) })
        {
            OnPropertyChanged(property);
        }

        _changed();
    }

    /// <summary>Notes which property has been changed, so the page can count the style as one it will save.</summary>
    private void Touched(string property)
    {
        // Unlike the element version, there is no change summary to raise for a style.
        OnPropertyChanged(property);
        OnPropertyChanged(nameof(IsChanged));
        _changed();
    }
}
