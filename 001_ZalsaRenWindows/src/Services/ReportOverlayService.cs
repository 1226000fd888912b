/*
 * Drives a bindable overlay for report building. The first Show opens a busy scope from the
 * injected service and makes the overlay visible. Later Show calls only re-describe that same
 * scope. Hide disposes the scope and hides the overlay. Every change runs through the UI
 * dispatcher when one exists, so bindings receive the PropertyChanged notifications on the UI
 * thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZalsaRen.Windows.Services;

public sealed class ReportOverlayService : IReportOverlayService, INotifyPropertyChanged
{
    private readonly IBusyService _busy;
    /// <summary>
    /// Non-null exactly while the overlay is shown. Show uses it to choose between starting a scope
    /// and re-describing the open one, so repeated Show calls never stack scopes.
    /// </summary>
    private IBusyScope? _scope;
    private bool _isVisible;
    private string _message = string.Empty;

    public ReportOverlayService(IBusyService busy)
    {
        _busy = busy;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsVisible
    {
        get => _isVisible;
        private set { _isVisible = value; Notify(); }
    }

    public string Message
    {
        get => _message;
        private set { _message = value; Notify(); }
    }

    public void Show(string message)
    {
        Dispatch(() =>
        {
            Message = message;
            if (_scope != null)
            {
                _scope.Describe(message);
            }
            else
            {
                _scope = _busy.Begin(message, false);
                IsVisible = true;
            }
        });
    }

    public void Hide()
    {
        Dispatch(() =>
        {
            // Hide is harmless when nothing is shown: the null-conditional skips the dispose and
            // the flags are simply reset.
            _scope?.Dispose();
            _scope = null;
            IsVisible = false;
        });
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs the action inline when no application exists or when the caller is already on the
        // UI thread. Otherwise Invoke blocks the caller until the action has run on the
        // dispatcher.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
