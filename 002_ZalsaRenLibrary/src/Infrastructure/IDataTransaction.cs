/*
 * Declares a transaction handle that commits on request and is disposed asynchronously.
 */
namespace ZalsaRen.Library.Infrastructure;

/// <summary>A unit of work opened by <see cref="IDataAccess.BeginTransaction"/>.
/// Disposing without committing rolls the work back.</summary>
public interface IDataTransaction : IAsyncDisposable
{
    Task CommitAsync(CancellationToken ct = default);
}
