/*
 * A disposable busy scope that carries progress, a message and a cancellation token.
 */
namespace ZalsaRen.Windows.Services;

public interface IBusyScope : IDisposable
{
    CancellationToken Token { get; }

    void Report(double percent, string? message = null);

    void Describe(string message);
}
