/*
 * Wraps a scope's open connection and transaction as an IDbConnection, so code written against
 * plain connections runs inside the shared transaction unchanged. Every command it creates is
 * bound to that transaction. Begin-transaction calls return the same transaction, and open, close
 * and dispose do nothing, leaving lifetime to the scope that owns the pair. A using block around
 * it therefore ends nothing.
 */
using System.Data;
using System.Data.Common;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// The connection handle repositories and services see once a transaction is
/// open: same query text, different physical channel. Every command it creates
/// has its <c>Transaction</c> set, so each write is a statement inside the
/// enlisted transaction instead of its own auto-committed transaction on a
/// pooled connection.
/// </summary>
/// <remarks>
/// Besides <see cref="CreateCommand"/>, only the transaction and lifetime
/// members differ from the wrapped connection.
/// <c>BeginTransaction</c> returns the ambient transaction rather than throwing,
/// so a handler that reaches for one is still enlisted rather than broken.
/// </remarks>
public sealed class EnlistedConnection : IDbConnection
{
    private readonly DbConnection  _connection;
    private readonly DbTransaction _transaction;

    public EnlistedConnection(DbConnection connection, DbTransaction transaction)
    {
        _connection  = connection;
        _transaction = transaction;
    }

    /// <summary>The underlying provider connection (for provider checks).</summary>
    public DbConnection Inner => _connection;

    public IDbCommand CreateCommand()
    {
        var command = _connection.CreateCommand();
        // Without this the command would not be attached to the open transaction.
        command.Transaction = _transaction;
        return command;
    }

    public string ConnectionString
    {
        get => _connection.ConnectionString;
        set => _connection.ConnectionString = value;
    }

    public int ConnectionTimeout => _connection.ConnectionTimeout;
    public string Database       => _connection.Database;
    public ConnectionState State => _connection.State;

    /// <summary>
    /// Returns the live shared transaction, so Commit or Rollback called on it acts on the whole
    /// unit of work, not on a nested piece.
    /// </summary>
    public IDbTransaction BeginTransaction() => _transaction;
    /// <summary>
    /// The isolation level argument is ignored; the existing transaction's level applies.
    /// </summary>
    public IDbTransaction BeginTransaction(IsolationLevel il) => _transaction;

    /// <summary>
    /// Passes through to the live connection, so it affects every later statement in the scope.
    /// </summary>
    public void ChangeDatabase(string databaseName) => _connection.ChangeDatabase(databaseName);

    // Deliberate no-ops: the enlisted connection is owned by its
    // AmbientTransaction, which opens it and disposes it exactly once.
    // Closing or disposing it here would end the connection mid-unit-of-work.
    public void Close()   { }
    /// <summary>
    /// Empty, so disposing this handle leaves the scope's connection open.
    /// </summary>
    public void Dispose() { }
    public void Open()    { }
}
