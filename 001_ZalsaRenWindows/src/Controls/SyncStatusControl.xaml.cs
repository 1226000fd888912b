/*
 * Shows the sync service's status as a coloured pill. Bind stores the service and subscribes to
 * StatusChanged, and each change is passed to the UI thread, where UpdateUI rereads the message,
 * mode, syncing flag, progress and state from the service and repaints the named XAML elements.
 * The service reference is the only state the control keeps, and until Bind runs UpdateUI does
 * nothing. Each state sets its own icon and three new brushes: one for the dot, one for the badge
 * background and one for the mode text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Windows.Controls;

/// <summary>
/// A self-contained status pill: a coloured dot, an icon, a message, a mode badge and a
/// progress bar while syncing. Call <see cref="Bind"/> once with the service; it then keeps
/// itself up to date.
/// </summary>
public partial class SyncStatusControl : UserControl
{
    /// <summary>
    /// Null until Bind is called; UpdateUI checks it, so a repaint before binding is a no-op.
    /// </summary>
    private ISyncStatusService? _service;

    public SyncStatusControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the service, subscribes, then paints once straight away, so the control shows the
    /// current status without waiting for the first change event.
    /// </summary>
    public void Bind(ISyncStatusService service)
    {
        _service = service;
        _service.StatusChanged += OnStatusChanged;
        UpdateUI();
    }

    /// <summary>
    /// Dispatcher.Invoke runs UpdateUI synchronously on the control's own thread, so the named
    /// elements are only touched there whatever thread raises the event; the raiser waits until the
    /// repaint finishes.
    /// </summary>
    private void OnStatusChanged(object? sender, EventArgs e)
        => Dispatcher.Invoke(UpdateUI);

    /// <summary>
    /// Reads every value fresh from the service and nothing from the event arguments, so one call
    /// reflects the whole current status.
    /// </summary>
    private void UpdateUI()
    {
        if (_service is null)
        {
            return;
        }

        StatusText.Text = _service.StatusMessage;
        // The mode name is upper-cased with the invariant culture, so a mode named "Online" shows
        // as ONLINE.
        ModeText.Text = _service.ModeName.ToUpperInvariant();

        // Collapsed takes no layout space while idle; the value is still written, so the bar is
        // already current when it reappears.
        SyncProgress.Visibility = _service.IsSyncing ? Visibility.Visible : Visibility.Collapsed;
        SyncProgress.Value = _service.Progress;

        // Colour theme keyed to the state.
        switch (_service.State)
        {
            // Every case sets the same four properties, so moving between states fully replaces
            // the previous look; a state with no case here keeps the colours and icon from the
            // last update.
            case SyncStatusState.Idle:
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)); // green
                StatusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CloudCheck;
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xE8, 0xF5, 0xE9));
                ModeText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
                break;

            case SyncStatusState.Offline:
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x9E, 0x9E, 0x9E)); // grey
                StatusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CloudOff;
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xEE, 0xEE, 0xEE));
                ModeText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x61, 0x61, 0x61));
                break;

            case SyncStatusState.Disabled:
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xC1, 0x07)); // amber
                // Disabled uses a Wi-Fi-off icon, which keeps it visually distinct from the
                // CloudOff icon of the Offline state.
                StatusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WifiOff;
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xF8, 0xE1));
                ModeText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF5, 0x7F, 0x17));
                break;

            case SyncStatusState.Syncing:
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x21, 0x96, 0xF3)); // blue
                StatusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CloudSync;
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xE3, 0xF2, 0xFD));
                ModeText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0));
                break;

            case SyncStatusState.Error:
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36)); // red
                StatusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CloudAlert;
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xEB, 0xEE));
                ModeText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
                break;
        }
    }
}
