/*
 * Sizes, shows and animates a loading overlay's named markup parts from code. Public dependency
 * properties feed change callbacks. Those callbacks compute private read-only properties for the
 * markup to bind, then call UpdateBar, which either sizes the determinate fill or starts a sweep
 * storyboard. Loaded starts the ring rotation and paints the bar, and Unloaded stops both
 * storyboards so the next Loaded can rebuild them. The scrim brush is captured at construction so
 * compact mode can clear it and the full layout can put it back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;

namespace ZalsaRen.Windows.Controls;

/// <summary>
/// The ZalsaRen brand loading overlay: a scrim, an emblem with two
/// counter-rotating rings, the bundled school mark (with a vector wordmark as
/// the fallback), an optional message, and a progress bar that shows either a
/// determinate fill from <see cref="Progress"/> or an indeterminate sweep.
/// <see cref="Compact"/> switches to a smaller layout without the chrome, and
/// <see cref="CancelCommand"/> optionally exposes a cancel action.
/// </summary>
public partial class ZalsaRenLoadingOverlay : UserControl
{
    public ZalsaRenLoadingOverlay()
    {
        // This must run first, because named parts such as Scrim exist only after it, and the next
        // line reads Scrim's brush.
        InitializeComponent();
        // Captured once so OnCompactChanged can restore it after compact mode sets the background
        // to null.
        _fullScrim = Scrim.Background;
        UseRealMarkIfPresent();
        // Work starts here rather than in the constructor because Loaded can fire again after
        // Unloaded, and each time the animations must restart.
        Loaded += (_, _) =>
        {
            StartSpinning();
            // Paints the bar once the track has a measured width; OnBarSizeChanged handles later
            // resizes.
            UpdateBar();
            // Keep an embedder-supplied message; localize only the shipped
            // English default.
            if (Message == DefaultMessage &&
                TryFindResource("Loading_Processing") is string localized)
            {
                Message = localized;
            }
        };
        // Both storyboards are cleared so the next Loaded can rebuild them, since StartSpinning
        // skips when _spin is still set.
        Unloaded += (_, _) =>
        {
            StopSpinning();
            StopSweeping();
        };
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    private Brush FullScrimBrush => _fullScrim;

    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    /// <summary>
    /// Chrome presence, driven by Compact: Visible in the full layout,
    /// Collapsed in compact mode.
    /// </summary>
    public Visibility ChromeVisibility
    {
        get => (Visibility)GetValue(ChromeVisibilityProperty);
    }

    /// <summary>
    /// Runs only when Compact actually changes, and every named part is null-checked before use.
    /// Example: true gives an 84×84 emblem and outer ring, a 66×66 inner ring, a 34×34 mark, a
    /// 180-wide bar column and no scrim; false restores 170, 138, 86 and 320.
    /// </summary>
    private static void OnCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var overlay = (ZalsaRenLoadingOverlay)d;
        bool compact = (bool)e.NewValue;
        overlay.SetValue(ChromeVisibilityKey, compact ? Visibility.Collapsed : Visibility.Visible);
        // Compact paints no full-overlay scrim; the full layout restores the
        // scrim brush captured at construction.
        if (overlay.Scrim != null)
        {
            overlay.Scrim.Background = compact ? null : overlay.FullScrimBrush;
        }
        if (overlay.Emblem != null)
        {
            overlay.Emblem.Width = compact ? 84 : 170;
            overlay.Emblem.Height = compact ? 84 : 170;
        }
        if (overlay.OuterRing != null)
        {
            overlay.OuterRing.Width = compact ? 84 : 170;
            overlay.OuterRing.Height = compact ? 84 : 170;
        }
        if (overlay.InnerRing != null)
        {
            overlay.InnerRing.Width = compact ? 66 : 138;
            overlay.InnerRing.Height = compact ? 66 : 138;
        }
        // The progress bar column is narrower in compact mode.
        if (overlay.BarColumn != null)
        {
            overlay.BarColumn.Width = new GridLength(compact ? 180 : 320);
        }
        if (overlay.MarkImage != null)
        {
            overlay.MarkImage.Width = compact ? 34 : 86;
            overlay.MarkImage.Height = compact ? 34 : 86;
        }
        // The disc behind the mark shows only in compact mode with a real mark image.
        if (overlay.MarkDisc != null)
        {
            overlay.MarkDisc.Visibility = !compact || overlay.MarkImage?.Source == null
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        // Runs after MarkDisc is decided, since both depend on whether MarkImage has a Source.
        overlay.ApplyMarkVisibility(compact);
        if (overlay.MessageText != null)
        {
            // The full layout uses FindResource for the control's MessageBrush, which throws if
            // the key is absent. Compact mode uses the theme body brush and falls back to black.
            overlay.MessageText.Foreground = !compact
                ? (overlay.FindResource("MessageBrush") as Brush)
                : overlay.TryFindResource("MaterialDesignBody") as Brush ?? Brushes.Black;
        }
        if (overlay.BarTrack != null)
        {
            // The same split applies here: TrackBrush in the full layout, or the theme divider
            // brush with a Gainsboro fallback in compact mode.
            overlay.BarTrack.Background = !compact
                ? (overlay.FindResource("TrackBrush") as Brush)
                : overlay.TryFindResource("MaterialDesignDivider") as Brush ?? Brushes.Gainsboro;
        }
        // Repaint the bar for the new track size.
        overlay.UpdateBar();
    }

    /// <summary>
    /// Determinate progress, 0–100 (null = indeterminate).
    /// </summary>
    public double? Progress
    {
        get => (double?)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    /// <summary>
    /// Shows the progress bar and, for determinate progress, the percentage
    /// readout. ShowProgress="False" hides both.
    /// </summary>
    public bool ShowProgress
    {
        get => (bool)GetValue(ShowProgressProperty);
        set => SetValue(ShowProgressProperty, value);
    }

    /// <summary>
    /// True while <see cref="Progress"/> is null and the bar shows the
    /// indeterminate sweep.
    /// </summary>
    public bool IsIndeterminate => (bool)GetValue(IsIndeterminateProperty);

    public string PercentText => (string)GetValue(PercentTextProperty);

    public Visibility PercentVisibility => (Visibility)GetValue(PercentVisibilityProperty);

    public Visibility BarVisibility => (Visibility)GetValue(BarVisibilityProperty);

    /// <summary>
    /// Progress and ShowProgress share this callback, so a change to either one recomputes every
    /// derived value from the current values of both.
    /// </summary>
    private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var overlay = (ZalsaRenLoadingOverlay)d;
        double? value = overlay.Progress;
        bool determinate = value != null;
        overlay.SetValue(IsIndeterminateKey, !determinate);
        // Bar visibility depends only on ShowProgress, so with ShowProgress false the bar and
        // readout collapse whether or not Progress is set.
        overlay.SetValue(BarVisibilityKey,
            overlay.ShowProgress ? Visibility.Visible : Visibility.Collapsed);
        if (value is double pct && overlay.ShowProgress)
        {
            // Clamped readout: callers may pass a raw measurement that
            // momentarily overshoots.
            double shown = Math.Clamp(pct, 0.0, 100.0);
            // Example: 42.7 shows as "43%" and 103.6 clamps to "100%". The digits follow the
            // current culture, but the percent sign is always appended literally.
            overlay.SetValue(PercentTextKey,
                shown.ToString("0", CultureInfo.CurrentCulture) + "%");
            overlay.SetValue(PercentVisibilityKey, Visibility.Visible);
        }
        else
        {
            // Both indeterminate progress and hidden progress leave an empty, collapsed readout.
            overlay.SetValue(PercentTextKey, string.Empty);
            overlay.SetValue(PercentVisibilityKey, Visibility.Collapsed);
        }
        // UpdateBar still runs when the bar is hidden, so the fill or sweep state always matches
        // Progress.
        overlay.UpdateBar();
    }

    /// <summary>
    /// On every track resize, the fill stays proportional and the sweep restarts with the new
    /// width.
    /// </summary>
    private void OnBarSizeChanged(object sender, SizeChangedEventArgs e) => UpdateBar();

    /// <summary>
    /// Chooses between fill and sweep from Progress alone; returns early until all three bar parts
    /// exist.
    /// </summary>
    private void UpdateBar()
    {
        if (BarTrack == null || BarFill == null || BarSweep == null)
        {
            return;
        }
        // The inner width excludes the left and right borders. Example: a 322-wide track with
        // 1-pixel borders gives 320, and Progress 25 then gives an 80-wide fill. Before layout,
        // the negative result is held at 0.
        double track = Math.Max(0.0, BarTrack.ActualWidth - BarTrack.BorderThickness.Left - BarTrack.BorderThickness.Right);
        if (Progress is double pct)
        {
            // The sweep is stopped before the fill shows, so only one of the two is ever visible
            // or animating.
            StopSweeping();
            BarSweep.Visibility = Visibility.Collapsed;
            BarFill.Visibility = Visibility.Visible;
            BarFill.Width = track * (Math.Clamp(pct, 0.0, 100.0) / 100.0);
        }
        else
        {
            BarFill.Visibility = Visibility.Collapsed;
            BarSweep.Visibility = Visibility.Visible;
            // Rebuilt on each call because the animation's end point is the current track width.
            StartSweeping(track);
        }
    }

    private void StartSweeping(double trackWidth)
    {
        // Clearing any running sweep first keeps at most one sweep storyboard alive.
        StopSweeping();
        // Reduced motion or a zero-size track: no sweep animation.
        if (trackWidth <= 0.0 || !SystemParameters.ClientAreaAnimation)
        {
            return;
        }
        // Moves from one sweep width left of the track to the track's right edge, so the strip
        // enters and leaves fully outside. Example: a 60-wide sweep on a 320 track runs from -60
        // to 320 every 1.4 seconds.
        var sweep = new DoubleAnimation(
            fromValue: -BarSweep.Width,
            toValue: trackWidth,
            duration: new Duration(TimeSpan.FromSeconds(1.4)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(sweep, BarSweep);
        // This path requires BarSweep's RenderTransform to be a TranslateTransform.
        Storyboard.SetTargetProperty(
            sweep, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
        _sweep = new Storyboard();
        _sweep.Children.Add(sweep);
        _sweep.Begin();
    }

    private void StopSweeping()
    {
        if (_sweep is null)
        {
            return;
        }
        // Stop and Remove release the animated X so it returns to its base value. Nulling the
        // field marks the sweep as not running.
        _sweep.Stop();
        _sweep.Remove();
        _sweep = null;
    }

    /// <summary>
    /// Optional cancel action. The cancel affordance is collapsed unless a
    /// command is supplied.
    /// </summary>
    public ICommand? CancelCommand
    {
        get => (ICommand?)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    public Visibility CancelVisibility => (Visibility)GetValue(CancelVisibilityProperty);

    /// <summary>
    /// Visibility tracks only whether a command is present; CanExecute is not consulted here.
    /// </summary>
    private static void OnCancelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(CancelVisibilityKey,
            ((ZalsaRenLoadingOverlay)d).CancelCommand == null ? Visibility.Collapsed : Visibility.Visible);
    }

    /// <summary>
    /// The image shows whenever it has a Source. In compact mode with no image, neither the image
    /// nor the wordmark shows.
    /// </summary>
    private void ApplyMarkVisibility(bool compact)
    {
        if (MarkImage == null || Mark == null)
        {
            return;
        }
        bool hasImage = MarkImage.Source != null;
        MarkImage.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
        // The vector wordmark shows only in the full layout when no image is loaded.
        Mark.Visibility = !hasImage && !compact ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses the bundled school mark image (Assets/AppImages/ZalsaRenMark.png)
    /// when it can be loaded; otherwise the vector wordmark remains the fallback.
    /// </summary>
    private void UseRealMarkIfPresent()
    {
        if (MarkImage == null || Mark == null)
        {
            return;
        }
        // A Source that is already set is kept, and nothing is loaded.
        if (MarkImage.Source != null)
        {
            return;
        }
        try
        {
            var uri = new Uri(
                "pack://application:,,,/ZalsaRen.Windows;component/Assets/AppImages/ZalsaRenMark.png",
                UriKind.Absolute);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // OnLoad decodes during EndInit, so a missing resource fails inside this try rather
            // than later at render time.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap read-only and usable across threads.
            image.Freeze();
            MarkImage.Source = image;
            // Re-applied now that a Source exists, so the image replaces the wordmark in the
            // current layout.
            ApplyMarkVisibility(Compact);
        }
        catch (Exception)
        {
            // No bundled mark: keep the vector glyph fallback.
        }
    }

    /// <summary>
    /// The outer ring turns 0 to 360 degrees in 3 seconds and the inner ring 0 to -360 in 2
    /// seconds, both forever, so they counter-rotate at different speeds.
    /// </summary>
    private void StartSpinning()
    {
        // Reduced motion (Windows "show animations" off): the rings hold still.
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }
        // A second start is skipped while a storyboard is held, so repeated Loaded events never
        // stack animations.
        if (_spin != null)
        {
            return;
        }
        var outer = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(3)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        var inner = new DoubleAnimation(0, -360, new Duration(TimeSpan.FromSeconds(2)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(outer, OuterRing);
        // Both paths require each ring's RenderTransform to be a RotateTransform.
        Storyboard.SetTargetProperty(outer, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        Storyboard.SetTarget(inner, InnerRing);
        Storyboard.SetTargetProperty(inner, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));

        _spin = new Storyboard();
        _spin.Children.Add(outer);
        _spin.Children.Add(inner);
        _spin.Begin();
    }

    private void StopSpinning()
    {
        if (_spin is null)
        {
            return;
        }
        // Mirrors StopSweeping: releases the animated angles and clears the field so the next
        // StartSpinning builds afresh.
        _spin.Stop();
        _spin.Remove();
        _spin = null;
    }

    /// <summary>
    /// Non-null only between Begin and the matching Stop method; each Stop method resets it to
    /// null.
    /// </summary>
    private Storyboard? _spin;
    /// <summary>
    /// The scrim brush from markup, captured once in the constructor.
    /// </summary>
    private readonly Brush _fullScrim;
    private Storyboard? _sweep;

    /// <summary>The shipped English default message.</summary>
    private const string DefaultMessage = "Processing Your Request...";

    /// <summary>
    /// DefaultMessage is the default value and is also what Loaded compares against. An embedder
    /// that sets this exact English string also gets the localized text.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(DefaultMessage));

    /// <summary>
    /// The callback fires only on an actual change, so the initial false leaves the markup layout
    /// untouched.
    /// </summary>
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(
            nameof(Compact),
            typeof(bool),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(false, OnCompactChanged));

    /// <summary>
    /// Read-only keys stay private so only this class sets the derived values; each public
    /// DependencyProperty beside a key lets markup bind to it.
    /// </summary>
    private static readonly DependencyPropertyKey ChromeVisibilityKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ChromeVisibility),
            typeof(Visibility),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty ChromeVisibilityProperty = ChromeVisibilityKey.DependencyProperty;

    /// <summary>
    /// The null default means indeterminate, which is why IsIndeterminate starts true.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(
            nameof(Progress),
            typeof(double?),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(null, OnProgressChanged));

    /// <summary>
    /// The default true is never reported to the callback, so BarVisibility starts Visible from its
    /// own default.
    /// </summary>
    public static readonly DependencyProperty ShowProgressProperty =
        DependencyProperty.Register(
            nameof(ShowProgress),
            typeof(bool),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(true, OnProgressChanged));

    private static readonly DependencyPropertyKey IsIndeterminateKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsIndeterminate), typeof(bool), typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(true));

    public static readonly DependencyProperty IsIndeterminateProperty = IsIndeterminateKey.DependencyProperty;

    private static readonly DependencyPropertyKey PercentTextKey =
        DependencyProperty.RegisterReadOnly(
            nameof(PercentText), typeof(string), typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PercentTextProperty = PercentTextKey.DependencyProperty;

    private static readonly DependencyPropertyKey PercentVisibilityKey =
        DependencyProperty.RegisterReadOnly(
            nameof(PercentVisibility), typeof(Visibility), typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(Visibility.Collapsed));

    public static readonly DependencyProperty PercentVisibilityProperty = PercentVisibilityKey.DependencyProperty;

    private static readonly DependencyPropertyKey BarVisibilityKey =
        DependencyProperty.RegisterReadOnly(
            nameof(BarVisibility), typeof(Visibility), typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty BarVisibilityProperty = BarVisibilityKey.DependencyProperty;

    /// <summary>
    /// A null default keeps CancelVisibility at its Collapsed default until a command is set.
    /// </summary>
    public static readonly DependencyProperty CancelCommandProperty =
        DependencyProperty.Register(
            nameof(CancelCommand),
            typeof(ICommand),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(null, OnCancelChanged));

    private static readonly DependencyPropertyKey CancelVisibilityKey =
        DependencyProperty.RegisterReadOnly(
            nameof(CancelVisibility),
            typeof(Visibility),
            typeof(ZalsaRenLoadingOverlay),
            new PropertyMetadata(Visibility.Collapsed));

    public static readonly DependencyProperty CancelVisibilityProperty = CancelVisibilityKey.DependencyProperty;
}
