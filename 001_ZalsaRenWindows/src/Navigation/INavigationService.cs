/*
 * Shows pages by string name in one content host. SetContentHost supplies the ContentControl the
 * pages are placed in. IsPageRegistered checks a name, ResolvePage returns the page control, and
 * NavigateTo shows a page with an optional parameter. CurrentPageName names the page last shown,
 * which RestoreCurrentPage puts back.
 */
using System.Windows.Controls;

namespace ZalsaRen.Windows.Navigation;

/// <summary>
/// Swaps page content inside a shell's content host. Replaces the
/// SwitchPage / UpdateContentControlButtonClicks string-switch in PrimaryControl.
/// </summary>
public interface INavigationService
{
    void NavigateTo(string pageName, object? parameter = null);

    void SetContentHost(ContentControl contentHost);

    bool IsPageRegistered(string pageName);

    UserControl ResolvePage(string pageName);

    string CurrentPageName { get; }

    /// <summary>
    /// Re-hosts the current page's cached instance AS-IS — no parameter
    /// replay, no OnNavigatedToAsync. For popup windows closing back to
    /// their parent shell: restoring the page the shell last showed worked
    /// differently (host pre-set + shell URI navigation) and was empty
    /// after StudentPage.OpenStudent's early raw host swap (v1.21.0).
    /// </summary>
    void RestoreCurrentPage();
}
