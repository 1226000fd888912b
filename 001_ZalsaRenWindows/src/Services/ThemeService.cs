/*
 * Holds the light/dark mode plus primary, secondary and optional dark-variant swatch choices, and
 * applies them to MaterialDesign's theme and four application brushes. Each setter checks the name
 * against the MaterialDesignColors swatch list, stores it, saves it through the optional
 * persistence service, applies it on the UI dispatcher and raises ThemeChanged. Save failures are
 * ignored. A failed apply marks the theme as pending so that TryApplyPending can retry. The
 * constructor only loads values and never applies them, so loaded choices reach the UI only once
 * TryApplyPending is called.
 */
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using BaseThemeValue = MaterialDesignThemes.Wpf.BaseTheme;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Name keeps the enum spelling used by the setters, DisplayName is its spaced form, and Color and
/// Foreground come from the swatch's exemplar hue.
/// </summary>
public sealed record SwatchInfo(string Name, string DisplayName, Color Color, Color Foreground);

/// <summary>
/// Theme service using Material Design Themes - swatches enumerated from MaterialDesignColors
/// </summary>
public class ThemeService : IThemeService
{
    /// <summary>
    /// Built once, on the first FindSwatch call, and shared by every instance. The constructor's
    /// BuildSwatchInfos calls trigger it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Swatch>> AllSwatches = new(() => new SwatchesProvider().Swatches.ToList());

    private const string DefaultPrimarySwatchName = "Blue";
    private const string DefaultSecondarySwatchName = "Green";

    private string _primarySwatchName = DefaultPrimarySwatchName;
    private string _secondarySwatchName = DefaultSecondarySwatchName;
    private bool _isDarkMode;
    /// <summary>
    /// True while the stored state has not reached the application resources, either because it was
    /// loaded at start-up or because the last apply threw.
    /// </summary>
    private bool _hasPendingApply;

    private readonly IThemePersistenceService? _persistence;
    /// <summary>
    /// Null means the dark shade is derived automatically from the matching main swatch by
    /// ResolveDarkVariant.
    /// </summary>
    private string? _primaryDarkSwatchName;
    private string? _secondaryDarkSwatchName;
    private Color _primaryColor;
    private Color _secondaryColor;

    public event EventHandler? ThemeChanged;

    public bool IsDarkMode
    {
        get => _isDarkMode;
        set => SetTheme(value);
    }

    public Color PrimaryColor => _primaryColor;
    public Color SecondaryColor => _secondaryColor;
    public Color PrimaryDarkColor => ResolvePrimaryDark();
    public Color SecondaryDarkColor => ResolveSecondaryDark();

    public string PrimarySwatchName => _primarySwatchName;
    public string SecondarySwatchName => _secondarySwatchName;
    public string? PrimaryDarkSwatchName => _primaryDarkSwatchName;
    public string? SecondaryDarkSwatchName => _secondaryDarkSwatchName;

    public Color AutoPrimaryDarkColor => ResolveDarkVariant(_primarySwatchName);
    public Color AutoSecondaryDarkColor => ResolveDarkVariant(_secondarySwatchName);

    public IReadOnlyList<SwatchInfo> AvailablePrimarySwatches { get; }
    public IReadOnlyList<SwatchInfo> AvailableSecondarySwatches { get; }

    public ThemeService(IThemePersistenceService? persistence = null)
    {
        _persistence = persistence;

        AvailablePrimarySwatches = BuildSwatchInfos(typeof(MaterialDesignColors.PrimaryColor));
        AvailableSecondarySwatches = BuildSwatchInfos(typeof(MaterialDesignColors.SecondaryColor));

        var loadedDarkMode = _persistence?.LoadIsDarkMode();
        _isDarkMode = loadedDarkMode ?? false;
        var loadedPrimary = _persistence?.LoadPrimarySwatchName();
        var loadedSecondary = _persistence?.LoadSecondarySwatchName();
        var loadedPrimaryDark = _persistence?.LoadPrimaryDarkSwatchName();
        var loadedSecondaryDark = _persistence?.LoadSecondaryDarkSwatchName();

        // A loaded name is kept only if it matches a known swatch, ignoring case; otherwise the
        // default is used. A kept name keeps its stored casing.
        _primarySwatchName = FindSwatch(loadedPrimary) != null ? loadedPrimary! : DefaultPrimarySwatchName;
        _secondarySwatchName = FindSwatch(loadedSecondary) != null ? loadedSecondary! : DefaultSecondarySwatchName;
        _primaryDarkSwatchName = FindSwatch(loadedPrimaryDark) != null ? loadedPrimaryDark : null;
        _secondaryDarkSwatchName = FindSwatch(loadedSecondaryDark) != null ? loadedSecondaryDark : null;

        // The hard-coded fallback colours are used only if even the chosen swatch name is not
        // found in the list.
        _primaryColor = FindSwatch(_primarySwatchName)?.ExemplarHue.Color ?? Color.FromRgb(33, 150, 243);
        _secondaryColor = FindSwatch(_secondarySwatchName)?.ExemplarHue.Color ?? Color.FromRgb(76, 175, 80);

        // Any value found in persistence, even one rejected above as unknown, marks the theme
        // pending. With no persistence service or nothing stored, TryApplyPending does nothing.
        _hasPendingApply = loadedDarkMode.HasValue || loadedPrimary != null ||
                           loadedSecondary != null || loadedPrimaryDark != null ||
                           loadedSecondaryDark != null;
    }

    public void SetTheme(bool isDarkMode)
    {
        // An unchanged mode returns here, so there is no save, no apply and no event.
        if (_isDarkMode == isDarkMode)
            return;

        _isDarkMode = isDarkMode;

        // Saving comes before applying, so the preference is stored even when applying throws.
        try { _persistence?.SaveIsDarkMode(_isDarkMode); }
        catch { }

        try
        {
            ApplyThemeSafely();
            _hasPendingApply = false;
        }
        catch
        {
            // The event below is still raised after a failed apply, so listeners see the new value
            // while the UI catches up on a later TryApplyPending.
            _hasPendingApply = true;
        }

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleTheme()
    {
        SetTheme(!_isDarkMode);
    }

    public void SetPrimarySwatch(string swatchName)
    {
        var swatch = FindSwatch(swatchName);
        if (swatch == null)
            return;

        // Unknown names were already ignored above. Matching ignores case, so choosing "blue"
        // while "Blue" is set does nothing.
        if (string.Equals(_primarySwatchName, swatchName, StringComparison.OrdinalIgnoreCase))
            return;

        _primarySwatchName = swatchName;
        _primaryColor = swatch.ExemplarHue.Color;

        try { _persistence?.SavePrimarySwatchName(_primarySwatchName); }
        catch { }

        try
        {
            ApplyThemeSafely();
            _hasPendingApply = false;
        }
        catch
        {
            _hasPendingApply = true;
        }

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetSecondarySwatch(string swatchName)
    {
        var swatch = FindSwatch(swatchName);
        if (swatch == null)
            return;

        if (string.Equals(_secondarySwatchName, swatchName, StringComparison.OrdinalIgnoreCase))
            return;

        _secondarySwatchName = swatchName;
        _secondaryColor = swatch.ExemplarHue.Color;

        try { _persistence?.SaveSecondarySwatchName(_secondarySwatchName); }
        catch { }

        try
        {
            ApplyThemeSafely();
            _hasPendingApply = false;
        }
        catch
        {
            _hasPendingApply = true;
        }

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetPrimaryDarkSwatch(string swatchName)
    {
        // null / 空 / 系统不识别的名字 → 回到自动派生；其它情况使用显式指定色
        string? normalized = FindSwatch(swatchName) != null ? swatchName : null;

        // string.Equals is true for two nulls, so clearing an already automatic dark choice saves
        // nothing and raises no event.
        if (string.Equals(_primaryDarkSwatchName, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _primaryDarkSwatchName = normalized;

        try { _persistence?.SavePrimaryDarkSwatchName(_primaryDarkSwatchName); }
        catch { }

        try
        {
            ApplyThemeSafely();
            _hasPendingApply = false;
        }
        catch
        {
            _hasPendingApply = true;
        }

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetSecondaryDarkSwatch(string swatchName)
    {
        string? normalized = FindSwatch(swatchName) != null ? swatchName : null;

        if (string.Equals(_secondaryDarkSwatchName, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _secondaryDarkSwatchName = normalized;

        try { _persistence?.SaveSecondaryDarkSwatchName(_secondaryDarkSwatchName); }
        catch { }

        try
        {
            ApplyThemeSafely();
            _hasPendingApply = false;
        }
        catch
        {
            _hasPendingApply = true;
        }

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A failed retry is swallowed and leaves the flag set, so this can be called again.
    /// ThemeChanged is raised only after a successful apply.
    /// </summary>
    public void TryApplyPending()
    {
        if (!_hasPendingApply)
            return;

        try
        {
            ApplyThemeSafely();
            _hasPendingApply = false;
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
        }
    }

    private bool AreMaterialDesignResourcesAvailable()
    {
        try
        {
            var app = Application.Current;
            if (app == null)
                return false;

            return app.TryFindResource("MaterialDesignPaper") != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs ApplyTheme synchronously, inline if already on the UI thread, and
    /// rethrows its exceptions to the caller. That is how the setters' catch blocks learn that
    /// applying failed.
    /// </summary>
    private void ApplyThemeSafely()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.Invoke(() => ApplyTheme(_isDarkMode));
            return;
        }
        ApplyTheme(_isDarkMode);
    }

    private void ApplyTheme(bool isDarkMode)
    {
        // PaletteHelper reads the current theme from the application resources. The base theme and
        // both colours are changed on that copy, which is then written back.
        var paletteHelper = new PaletteHelper();
        var theme = paletteHelper.GetTheme();

        theme.SetBaseTheme(isDarkMode ? BaseThemeValue.Dark : BaseThemeValue.Light);
        theme.SetPrimaryColor(_primaryColor);
        theme.SetSecondaryColor(_secondaryColor);

        paletteHelper.SetTheme(theme);

        // These fixed resource keys are written directly into Application.Current.Resources,
        // separately from the MaterialDesign theme.
        SetLegacyBrush("PrimaryBrush", _primaryColor);
        // PrimaryDark 跟主色走（用户自己选）：优先读用户显式指定的暗底色 swatch，
        // 没指定则回退到 ResolveDarkVariant 自动派生。
        SetLegacyBrush("PrimaryDarkBrush", ResolvePrimaryDark());
        SetLegacyBrush("SecondaryBrush", _secondaryColor);
        // 详见 PrimaryDark 同段注释。
        SetLegacyBrush("SecondaryDarkBrush", ResolveSecondaryDark());
    }

    /// <summary>
    /// 暗底主色：用户显式指定的 swatch 颜色
    /// （MaterialDesignColors.Swatch.ExemplarHue.Color），未指定时退回
    /// ResolveDarkVariant 从主色派生的 Primary800 / ×0.75 视觉兜底。
    /// </summary>
    private Color ResolvePrimaryDark()
        => FindSwatch(_primaryDarkSwatchName)?.ExemplarHue.Color
           ?? ResolveDarkVariant(_primarySwatchName);

    /// <summary>
    /// Same rule as ResolvePrimaryDark, applied to the secondary swatch and its optional dark
    /// override.
    /// </summary>
    private Color ResolveSecondaryDark()
        => FindSwatch(_secondaryDarkSwatchName)?.ExemplarHue.Color
           ?? ResolveDarkVariant(_secondarySwatchName);

    private static void SetLegacyBrush(string resourceKey, Color color)
    {
        if (Application.Current == null)
            return;

        var brush = new SolidColorBrush(color);
        // A frozen brush is immutable and can be used from any thread. Replacing the resource
        // entry is what updates DynamicResource users.
        brush.Freeze();
        Application.Current.Resources[resourceKey] = brush;
    }

    private static Color ResolveDarkVariant(string primarySwatchName)
    {
        var swatch = FindSwatch(primarySwatchName);
        if (swatch != null)
        {
            // Prefers the swatch's Primary800 hue. Only swatches without one fall through to
            // scaling the exemplar by 0.75, with the cast truncating: (200, 100, 40) becomes (150,
            // 75, 30).
            var primary800 = swatch.PrimaryHues.FirstOrDefault(h => h.Name == "Primary800");
            if (primary800 != null)
                return primary800.Color;

            var baseColor = swatch.ExemplarHue.Color;
            return Color.FromRgb(
                (byte)(baseColor.R * 0.75),
                (byte)(baseColor.G * 0.75),
                (byte)(baseColor.B * 0.75));
        }

        // Reached only when the name matches no swatch, including null or blank names.
        return Color.FromRgb(21, 101, 192);
    }

    private static Swatch? FindSwatch(string? swatchName)
    {
        if (string.IsNullOrWhiteSpace(swatchName))
            return null;

        // Linear scan over the shared list. The first swatch whose name matches, ignoring case,
        // wins, and blank names return null before the scan.
        return AllSwatches.Value.FirstOrDefault(s
            => string.Equals(s.Name, swatchName, StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<SwatchInfo> BuildSwatchInfos(Type colorEnumType)
    {
        // Enum names from MaterialDesignColors.PrimaryColor or SecondaryColor, in the order
        // Enum.GetNames returns them. "Inherit" and any name without a matching swatch are left
        // out.
        var names = Enum.GetNames(colorEnumType);
        var result = new List<SwatchInfo>();

        foreach (var name in names)
        {
            if (name == "Inherit")
                continue;

            var swatch = FindSwatch(name);
            if (swatch == null)
                continue;

            var displayName = ToDisplayName(name);
            result.Add(new SwatchInfo(
                Name: name,
                DisplayName: displayName,
                Color: swatch.ExemplarHue.Color,
                Foreground: swatch.ExemplarHue.Foreground));
        }

        return result;
    }

    private static string ToDisplayName(string pascalName)
    {
        // Inserts a space before every capital except the first: "DeepPurple" becomes "Deep
        // Purple", and "BlueGrey" becomes "Blue Grey".
        return Regex.Replace(pascalName, "(?<!^)([A-Z])", " $1");
    }
}
