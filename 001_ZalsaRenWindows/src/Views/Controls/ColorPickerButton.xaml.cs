/*
 * Turns a two-way bound colour string into a preview brush for a drop-down picker. Every change to
 * ArgbColor, whether from a binding, a palette click or the hex box, passes through
 * OnArgbColorChanged to UpdatePreview. UpdatePreview replaces PreviewBrush only when TryParseColor
 * accepts the text. Palette clicks also close the drop-down, while hex edits leave it open.
 */
namespace ZalsaRen.Windows.Views.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

/// <summary>
/// Color selector control: renders a toggle button showing the current color, and a drop-down
/// with a hex text box and a palette of preset swatches. Binds to an ARGB (#AARRGGBB) string.
/// </summary>
public partial class ColorPickerButton : UserControl
{
    /// <summary>
    /// The default is opaque black, and the property binds two-way by default, so a plain binding
    /// pushes the picked colour back to its source.
    /// </summary>
    public static readonly DependencyProperty ArgbColorProperty =
        DependencyProperty.Register(
            nameof(ArgbColor),
            typeof(string),
            typeof(ColorPickerButton),
            new FrameworkPropertyMetadata(
                "#FF000000",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnArgbColorChanged));

    public static readonly DependencyProperty PreviewBrushProperty =
        DependencyProperty.Register(
            nameof(PreviewBrush),
            typeof(Brush),
            typeof(ColorPickerButton),
            new PropertyMetadata(Brushes.Black));

    /// <summary>Two-way bound ARGB hex colour string (e.g. &quot;#FF1976D2&quot;).</summary>
    public string ArgbColor
    {
        get => (string)GetValue(ArgbColorProperty);
        set => SetValue(ArgbColorProperty, value);
    }

    /// <summary>The solid preview brush for the current colour.</summary>
    public Brush PreviewBrush
    {
        get => (Brush)GetValue(PreviewBrushProperty);
        private set => SetValue(PreviewBrushProperty, value);
    }

    /// <summary>
    /// Twenty-four fully opaque swatches, all in #AARRGGBB form.
    /// </summary>
    public static readonly string[] PresetColors =
    [
        "#FF000000", "#FF424242", "#FF757575", "#FF9E9E9E", "#FFBDBDBD", "#FFFFFFFF",
        "#FFB71C1C", "#FFE53935", "#FFFB8C00", "#FFFFB300", "#FFFFEB3B", "#FF8BC34A",
        "#FF2E7D32", "#FF00897B", "#FF0288D1", "#FF1976D2", "#FF283593", "#FF6A1B9A",
        "#FF9C27B0", "#FFD81B60", "#FF8D6E63", "#FF5D4037", "#FFC2185B", "#FF00ACC1"
    ];

    public ColorPickerButton()
    {
        InitializeComponent();
        // The default value raises no change callback, so the preview is synced here when the
        // control loads.
        Loaded += (_, _) => UpdatePreview(ArgbColor);
    }

    private static void OnArgbColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorPickerButton control)
            control.UpdatePreview(e.NewValue as string);
    }

    private void UpdatePreview(string? argb)
    {
        // Text that fails to parse leaves the previous brush in place instead of resetting it to
        // black.
        if (TryParseColor(argb, out var color))
            PreviewBrush = new SolidColorBrush(color);
    }

    private static bool TryParseColor(string? argb, out Color color)
    {
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(argb)) return false;
        try
        {
            // ConvertFromString also accepts named colours and shorter hex forms such as #F00, and
            // it throws on text it cannot read.
            if (ColorConverter.ConvertFromString(argb) is Color c) { color = c; return true; }
        }
        catch { /* not a parseable colour; caller keeps the previous/black colour */ }
        return false;
    }

    private void OnPaletteClick(object sender, RoutedEventArgs e)
    {
        // Clicks on elements whose Tag is not a string are ignored; the preset is assigned without
        // validation.
        if (sender is FrameworkElement { Tag: string preset })
        {
            ArgbColor = preset;
            CloseDropDown();
        }
    }

    private void OnHexChanged(object sender, TextChangedEventArgs e)
    {
        // Half-typed text that does not parse yet is ignored; once it parses, ArgbColor takes the
        // text as typed, not normalised to #AARRGGBB.
        if (sender is TextBox { Text: { } text } && TryParseColor(text, out _))
            ArgbColor = text;
    }

    private void CloseDropDown()
    {
        // Closes the drop-down by unchecking the toggle; the null check covers the case where the
        // named element has not been assigned.
        if (PART_Toggle is not null)
            PART_Toggle.IsChecked = false;
    }
}
