/*
 * Registers one class-wide Loaded handler for every WPF Window that keeps the window inside the
 * screen's work area: it caps the window's size to the work area and moves it back on screen when
 * it would overflow, so fixed-size dialogs stay usable on small screens.
 */
using System.Windows;

namespace ZalsaRen.Windows.Infrastructure;

public static class WindowSizing
{
    /// <summary>
    /// Call once at startup, before windows load; windows already loaded are not affected.
    /// </summary>
    public static void Install()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || window.WindowState != WindowState.Normal) return;

        Rect area = SystemParameters.WorkArea;
        window.MaxWidth = Math.Min(window.MaxWidth, area.Width);
        window.MaxHeight = Math.Min(window.MaxHeight, area.Height);

        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - window.ActualWidth));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.ActualHeight));
    }
}
