/*
 * Starts busy scopes, optionally cancellable, and reports whether any is active. Suspend returns a
 * handle that pauses the busy count while a window opens.
 */
namespace ZalsaRen.Windows.Services;

public interface IBusyService
{
    bool IsBusy { get; }

    IBusyScope Begin(string message, bool cancellable = false);

    /// <summary>
    /// Counts removed for an action that must open its own window — which IS the busy affordance
    /// and must not read as a leaked scope (print preview: design selection, then preview).
    /// </summary>
    IDisposable Suspend();
}
