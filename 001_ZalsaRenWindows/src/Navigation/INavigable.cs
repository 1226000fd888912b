/*
 * Optional lifecycle hooks for a page. One receives the navigation parameter on arrival, the other
 * runs on leaving, and both return tasks.
 */
namespace ZalsaRen.Windows.Navigation;

/// <summary>
/// Implemented by views that react to the navigation lifecycle. If the hosted
/// content is not INavigable, navigation still works -- these hooks are optional.
/// </summary>
public interface INavigable
{
    Task OnNavigatedToAsync(object? parameter);

    Task OnNavigatedFromAsync();
}
