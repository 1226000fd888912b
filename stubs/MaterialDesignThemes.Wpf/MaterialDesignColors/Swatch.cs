/*
 * Stand-in for the MaterialDesignColors package: the colour swatches that ThemeService lists and
 * picks from. Each swatch holds its exemplar hue (500) and its 800 hue, taken from the public
 * Material colour palette; foregrounds are black or white by the hue's luminance.
 */
using System.Windows.Media;

namespace MaterialDesignColors;

public enum PrimaryColor
{
    Red, Pink, Purple, DeepPurple, Indigo, Blue, LightBlue, Cyan, Teal, Green, LightGreen, Lime,
    Yellow, Amber, Orange, DeepOrange, Brown, Grey, BlueGrey,
}

public enum SecondaryColor
{
    Red, Pink, Purple, DeepPurple, Indigo, Blue, LightBlue, Cyan, Teal, Green, LightGreen, Lime,
    Yellow, Amber, Orange, DeepOrange,
}

public class Hue
{
    public Hue(string name, Color color)
    {
        Name = name;
        Color = color;
        Foreground = ForegroundFor(color);
    }

    public string Name { get; }
    public Color Color { get; }
    public Color Foreground { get; }

    /// <summary>Dark text on light hues, white text on dark ones (weighted luminance above 160 of 255).</summary>
    public static Color ForegroundFor(Color color) =>
        0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B > 160
            ? Color.FromArgb(0xDD, 0, 0, 0)
            : Colors.White;
}

public class Swatch
{
    public Swatch(string name, string hue500, string hue800)
    {
        Name = name;
        ExemplarHue = new Hue("Primary500", (Color)ColorConverter.ConvertFromString(hue500));
        PrimaryHues = [ExemplarHue, new Hue("Primary800", (Color)ColorConverter.ConvertFromString(hue800))];
    }

    public string Name { get; }
    public Hue ExemplarHue { get; }
    public IEnumerable<Hue> PrimaryHues { get; }
}

public class SwatchesProvider
{
    public IEnumerable<Swatch> Swatches { get; } =
    [
        new("Red", "#F44336", "#C62828"),
        new("Pink", "#E91E63", "#AD1457"),
        new("Purple", "#9C27B0", "#6A1B9A"),
        new("DeepPurple", "#673AB7", "#4527A0"),
        new("Indigo", "#3F51B5", "#283593"),
        new("Blue", "#2196F3", "#1565C0"),
        new("LightBlue", "#03A9F4", "#0277BD"),
        new("Cyan", "#00BCD4", "#00838F"),
        new("Teal", "#009688", "#00695C"),
        new("Green", "#4CAF50", "#2E7D32"),
        new("LightGreen", "#8BC34A", "#558B2F"),
        new("Lime", "#CDDC39", "#9E9D24"),
        new("Yellow", "#FFEB3B", "#F9A825"),
        new("Amber", "#FFC107", "#FF8F00"),
        new("Orange", "#FF9800", "#EF6C00"),
        new("DeepOrange", "#FF5722", "#D84315"),
        new("Brown", "#795548", "#4E342E"),
        new("Grey", "#9E9E9E", "#424242"),
        new("BlueGrey", "#607D8B", "#37474F"),
    ];
}
