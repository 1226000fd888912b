/*
 * Stand-in for MaterialDesignThemes' theming: BundledTheme is the dictionary App.xaml merges; it
 * holds the base brushes (paper, body text, cards, dividers) in a light or a dark form and the
 * primary and secondary hue brushes made from the chosen colours. PaletteHelper reads that
 * dictionary's theme and writes a changed one back, which updates every DynamicResource user.
 */
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme { Light, Dark }

public class Theme
{
    public BaseTheme BaseTheme { get; private set; } = BaseTheme.Light;
    public Color PrimaryColor { get; private set; }
    public Color SecondaryColor { get; private set; }

    public void SetBaseTheme(BaseTheme baseTheme) => BaseTheme = baseTheme;
    public void SetPrimaryColor(Color color) => PrimaryColor = color;
    public void SetSecondaryColor(Color color) => SecondaryColor = color;

    internal Theme Copy() => (Theme)MemberwiseClone();
}

public class PaletteHelper
{
    public Theme GetTheme() => FindBundledTheme().Theme.Copy();

    public void SetTheme(Theme theme) => FindBundledTheme().Apply(theme.Copy());

    private static BundledTheme FindBundledTheme() =>
        Find(Application.Current?.Resources)
        ?? throw new InvalidOperationException("No BundledTheme is merged into the application resources.");

    private static BundledTheme? Find(ResourceDictionary? dictionary)
    {
        if (dictionary is null) return null;
        if (dictionary is BundledTheme bundled) return bundled;
        foreach (var merged in dictionary.MergedDictionaries)
            if (Find(merged) is { } found) return found;
        return null;
    }
}

/// <summary>
/// <c>&lt;materialDesign:BundledTheme BaseTheme="Light" PrimaryColor="Blue" SecondaryColor="Green" /&gt;</c>
/// </summary>
public class BundledTheme : ResourceDictionary
{
    private BaseTheme _baseTheme = BaseTheme.Light;
    private PrimaryColor _primaryColor = MaterialDesignColors.PrimaryColor.Blue;
    private SecondaryColor _secondaryColor = MaterialDesignColors.SecondaryColor.Green;

    public BundledTheme() => Apply(BuildTheme());

    internal Theme Theme { get; private set; } = new();

    public BaseTheme BaseTheme
    {
        get => _baseTheme;
        set { _baseTheme = value; Apply(BuildTheme()); }
    }

    public PrimaryColor PrimaryColor
    {
        get => _primaryColor;
        set { _primaryColor = value; Apply(BuildTheme()); }
    }

    public SecondaryColor SecondaryColor
    {
        get => _secondaryColor;
        set { _secondaryColor = value; Apply(BuildTheme()); }
    }

    private Theme BuildTheme()
    {
        var swatches = new SwatchesProvider().Swatches;
        var theme = new Theme();
        theme.SetBaseTheme(_baseTheme);
        theme.SetPrimaryColor(swatches.First(s => s.Name == _primaryColor.ToString()).ExemplarHue.Color);
        theme.SetSecondaryColor(swatches.First(s => s.Name == _secondaryColor.ToString()).ExemplarHue.Color);
        return theme;
    }

    /// <summary>
    /// Apply writes only these ten brushes, with the dark-hue, light-hue foreground and secondary
    /// light and dark variants left unset, whereas the library's BundledTheme also fills those keys
    /// and many more. The light primary hue here is the primary colour moved 40% of the way to
    /// white. For example, a red channel of 0x21 gives 33 + (255 − 33) × 0.4 = 121.8, which is cut
    /// to 121 by the byte cast.
    /// </summary>
    internal void Apply(Theme theme)
    {
        Theme = theme;
        bool dark = theme.BaseTheme == BaseTheme.Dark;
        Set("MaterialDesignPaper", dark ? "#FF303030" : "#FFFAFAFA");
        Set("MaterialDesignCardBackground", dark ? "#FF424242" : "#FFFFFFFF");
        Set("MaterialDesignBody", dark ? "#DDFFFFFF" : "#DD000000");
        Set("MaterialDesignBodyLight", dark ? "#89FFFFFF" : "#89000000");
        Set("MaterialDesignDivider", dark ? "#1FFFFFFF" : "#1F000000");
        Set("MaterialDesignValidationErrorBrush", "#FFF44336");

        Set("PrimaryHueLightBrush", Blend(theme.PrimaryColor, Colors.White, 0.4));
        Set("PrimaryHueMidBrush", theme.PrimaryColor);
        Set("PrimaryHueMidForegroundBrush", Hue.ForegroundFor(theme.PrimaryColor));
        Set("SecondaryHueMidBrush", theme.SecondaryColor);
    }

    private void Set(string key, string color) => Set(key, (Color)ColorConverter.ConvertFromString(color));

    private void Set(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        this[key] = brush;
    }

    private static Color Blend(Color from, Color to, double amount) => Color.FromRgb(
        (byte)(from.R + (to.R - from.R) * amount),
        (byte)(from.G + (to.G - from.G) * amount),
        (byte)(from.B + (to.B - from.B) * amount));
}
