/*
 * Registers one class-wide Loaded handler for every WPF Window, and it removes the minimize button
 * from each loaded window that is not shown in the taskbar.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ZalsaRen.Windows.Infrastructure;

public static class ModalWindowService
{
    private const int GWL_STYLE = -16;
    private const int WS_MINIMIZEBOX = 0x00020000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Call once at startup, before windows load; windows already loaded are not affected.
    /// </summary>
    public static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window) return;
        
        // Windows shown in the taskbar keep their minimize button
        if (window.ShowInTaskbar) return;

        var handle = new WindowInteropHelper(window).Handle;
        var value = GetWindowLong(handle, GWL_STYLE);
        // ANDing with the complement clears only the minimize bit and keeps every other style bit.
        SetWindowLong(handle, GWL_STYLE, value & ~WS_MINIMIZEBOX);
    }
}
