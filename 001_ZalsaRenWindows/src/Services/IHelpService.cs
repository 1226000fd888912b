namespace ZalsaRen.Windows.Services;

/// <summary>
/// Opens the application's help window, optionally navigated to a named
/// anchor on a page. Callers ask for a destination ("how to enrol a
/// student") rather than for a particular window instance — the service
/// owns the single-instance question, so opening help while it is already
/// open reuses it rather than stacking windows.
/// </summary>
public interface IHelpService
{
    /// <summary>
    /// Shows the help window and navigates it to <paramref name="anchor"/>,
    /// or to its current page when <paramref name="anchor"/> is null or
    /// empty. Must be called on the UI thread.
    /// </summary>
    void OpenTo(string? anchor = null);
}
