/*
 * Lets a window that has just opened paint before the awaiting code goes on to a query: the
 * continuation is queued on the UI dispatcher below render priority. Off the UI thread, or with
 * no application, there is nothing to wait for.
 */
using System.Windows;
using System.Windows.Threading;

namespace ZalsaRen.Windows.Infrastructure;

public static class UiPause
{
    public static Task LetTheWindowPaintAsync() =>
        Application.Current?.Dispatcher is { } dispatcher && dispatcher.CheckAccess()
            ? dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task
            : Task.CompletedTask;
}
