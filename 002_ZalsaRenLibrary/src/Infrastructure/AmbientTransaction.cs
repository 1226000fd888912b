/*
 * Keeps one lazily opened connection and transaction per executing context, keyed by connection
 * name, so every repository call made while a scope is current shares one unit of work. Begin
 * installs a scope, or returns a do-nothing handle when one for the same name is already current.
 * For lets connection code find that scope, and EnlistAsync opens the physical pair on first
 * request. CommitAsync records success, and DisposeAsync restores the previous scope and rolls
 * back anything uncommitted. Callers must commit before disposing the handle Begin returned.
 */
using System.Data.Common;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// One open connection + one open transaction, reachable without having to
/// thread a parameter through the call.
/// </summary>
/// <remarks>
/// <para>
/// The natural shape — <c>Execute(sql, params, IDataTransaction)</c>, with
/// the transaction a *call-site* argument — only works when the caller owns
/// the unit of work. Ordinary writes don't: each service method takes one
/// repository = one <c>Connection()</c>/<c>Transaction()</c> = two independent
/// pool checkouts. Two saves in one settings “Save” would be two transactions
/// on two connections; one commits, the next throws, and the operator's retry
/// <em>re-writes the one that already landed</em>.
/// </para>
/// <para>
/// So the transaction lives on the <i>executing context</i>.
/// <c>Transaction()</c> opens one, stashes it in an
/// <see cref="AsyncLocal{T}"/>, and <c>Connection()</c> enlists
/// <i>every</i> repository and service that asks for one — no signature
/// change, no per-call transaction argument.
/// </para>
/// <para>
/// <b>The wrinkle that needs care:</b> an <c>AsyncLocal</c> write made in
/// <see cref="Begin"/> flows to the caller's executing context and on into
/// its <c>await</c> continuations, so without an explicit restore the scope
/// would leak into ambient state the caller can't see or undo. Hence the
/// previous scope saved in <see cref="Begin"/> and restored in
/// <see cref="DisposeAsync"/>, and <see cref="For"/> requiring the ambient
/// connection name to match so an unrelated query can never ride a foreign
/// transaction.
/// </para>
/// </remarks>
public sealed class AmbientTransaction : IDataTransaction
{
    /// <summary>
    /// Each executing context sees its own value, so concurrent flows never share a scope unless
    /// one was started inside the other.
    /// </summary>
    private static readonly AsyncLocal<AmbientTransaction?> Ambient = new();

    /// <summary>
    /// The scope current when this one began, possibly for another connection name, reinstated on
    /// dispose so scopes unwind like a stack.
    /// </summary>
    private readonly AmbientTransaction? _previous;
    /// <summary>
    /// Connection factory, invoked at most once, on the first EnlistAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _connect;
    private DbConnection?    _connection;
    private DbTransaction?   _transaction;
    /// <summary>
    /// Set by CommitAsync and read by DisposeAsync to decide whether to roll back.
    /// </summary>
    private bool             _committed;
    private bool             _disposed;

    public string ConnectionName { get; }

    private AmbientTransaction(
        string connectionName,
        Func<CancellationToken, Task<DbConnection>> connect,
        AmbientTransaction? previous)
    {
        ConnectionName = connectionName;
        _connect       = connect;
        _previous      = previous;
    }

    /// <summary>
    /// Opens a scope. Nested <c>Transaction()</c> calls on the same database
    /// join the outer unit of work instead of opening another one — nesting
    /// real transactions would silently split what the caller meant to commit
    /// together.
    /// </summary>
    public static IDataTransaction Begin(
        string connectionName,
        Func<CancellationToken, Task<DbConnection>> connect)
    {
        // Only the innermost scope is inspected, not the whole chain of previous scopes.
        var outer = Ambient.Value;
        // Only a matching name joins. A scope for another database is kept as _previous and
        // shadowed, so For on its name returns null until this new scope is disposed.
        if (outer is not null && outer.ConnectionName == connectionName)
            return new NestedScope(outer);

        var scope = new AmbientTransaction(connectionName, connect, outer);
        // Begin is not async, so this write lands in the caller's own context and is seen by
        // everything the caller later awaits. Made inside an async method, it would be discarded
        // when that method returned.
        Ambient.Value = scope;
        return scope;
    }

    /// <summary>
    /// The open scope bound to <paramref name="connectionName"/>, or
    /// <c>null</c>. A disposed scope or one on another database is never
    /// returned.
    /// </summary>
    public static AmbientTransaction? For(string connectionName)
    {
        var scope = Ambient.Value;
        // The disposed check covers work started inside the scope that still holds it after the
        // owning context has restored the previous one.
        return scope is not null && !scope._disposed && scope.ConnectionName == connectionName
            ? scope
            : null;
    }

    /// <summary>
    /// Opens the connection + transaction on first use; every later caller
    /// gets the same pair.
    /// </summary>
    public async Task<(DbConnection Connection, DbTransaction Transaction)> EnlistAsync(
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Opening lazily means a scope nobody enlists never checks out a connection.
        if (_transaction is null)
        {
            _connection ??= await _connect(ct);
            // If this throws, _connection is already set while _transaction stays null;
            // DisposeAsync still disposes the connection.
            _transaction = await _connection.BeginTransactionAsync(ct);
        }
        return (_connection, _transaction!);
    }

    public async Task CommitAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A scope with no enlisted work commits trivially, and its dispose then finds nothing to
        // roll back.
        if (_transaction is null)
        {
            // Nothing was enlisted, so there is nothing to commit.
            _committed = true;
            return;
        }
        // If the commit throws, _committed stays false and DisposeAsync attempts a rollback.
        await _transaction.CommitAsync(ct);
        _committed = true;
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed     = true;
        // Restored before any awaited cleanup, so the ambient state is already back to the outer
        // scope even if rollback or disposal throws.
        Ambient.Value = _previous;   // restore the outer scope
        return DisposeCoreAsync();
    }

    private async ValueTask DisposeCoreAsync()
    {
        try
        {
            // Rollback and disposal run without a cancellation token.
            if (_transaction is not null)
            {
                // Roll back by default: uncommitted work never escapes its scope.
                if (!_committed) await _transaction.RollbackAsync();
                await _transaction.DisposeAsync();
            }
        }
        finally
        {
            // In finally so the connection is disposed even when rollback throws.
            if (_connection is not null) await _connection.DisposeAsync();
        }
    }

    /// <summary>
    /// A nested scope neither owns the connection nor the transaction, so all
    /// it must do is not commit or roll back out from under the outer scope.
    /// </summary>
    private sealed class NestedScope : IDataTransaction
    {
        /// <summary>
        /// The outer scope is not kept; the handle needs nothing from it.
        /// </summary>
        public NestedScope(AmbientTransaction outer) { }
        /// <summary>
        /// Only the outermost handle commits. Inner code that commits, followed by an outer
        /// failure, still has all its work rolled back.
        /// </summary>
        public Task CommitAsync(CancellationToken ct = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
