/*
 * Opens one shared help window on the UI thread, reusing it while it is loaded and otherwise
 * building a new one with a view model from the application's service provider, then brings it to
 * the front and optionally scrolls it to an anchor.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Views;
using ZalsaRen.Windows.ViewModels;
using System.Windows;
using System.Windows.Threading;

namespace ZalsaRen.Windows.Services
{
    public class HelpService : IHelpService
    {
        private HelpWindow _window;

        public void OpenTo(string anchor = null)
        {
            // Invoke, not BeginInvoke: callers expect the window to be open when this returns.
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.Invoke(() =>
            {
                if (_window == null || !_window.IsLoaded)
                {
                    var vm = App.Services.GetRequiredService<HelpWindowViewModel>();
                    _window = new HelpWindow(vm);
                    // Clearing the field on close makes the next call build a new window instead
                    // of trying to show a closed one.
                    _window.Closed += (_, _) => _window = null;
                }
                _window.Show();
                _window.Activate();
                if (anchor != null) _window.ScrollToAnchor(anchor);
            });
        }
    }
}
