/*
 * Wraps an asynchronous delegate as a WPF command that turns itself off while it runs. Execute
 * sets a busy flag, asks WPF to requery, awaits the delegate, then clears the flag in a finally
 * block. Because of the finally block, a run that throws also re-enables the command.
 */
namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// An awaitable <see cref="System.Windows.Input.ICommand"/> that cannot be
/// executed again while a previous execution is still running.
/// </summary>
public class AsyncRelayCommand : System.Windows.Input.ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Subscribers are attached to CommandManager.RequerySuggested, so WPF rechecks CanExecute on
    /// its own input cues as well as after RaiseCanExecuteChanged.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => System.Windows.Input.CommandManager.RequerySuggested += value;
        remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        if (_isExecuting)
        {
            return false;
        }

        return _canExecute?.Invoke(parameter) ?? true;
    }

    /// <summary>
    /// Because this is async void, an exception from the delegate is raised on the calling
    /// synchronization context after the finally block has cleared the flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Checked again here because Execute can be called directly, not only by a control that
        // honours CanExecute.
        if (!CanExecute(parameter))
        {
            return;
        }

        _isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() =>
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
}
