/*
 * Gives server-side writes a fixed identity that is always initialized: user id 0 and the server
 * ordinal.
 */
namespace ZalsaRen.Library.Services;

/// <summary>
/// The writer identity for code that is the server acting on its own behalf
/// rather than a signed-in person.
/// </summary>
public sealed class ServerWriterContext : IWriterContext
{
    /// <summary>No person acts here, and 0 is not a real account id.</summary>
    public long CurrentUserId => 0;

    /// <summary>The central server's ordinal.</summary>
    public int CurrentOrdinal => SchoolIdPartition.ServerOrdinal;

    public bool IsInitialized => true;

    /// <summary>
    /// Initialization and clearing do nothing, so the identity never changes, whatever the caller
    /// passes.
    /// </summary>
    public Task InitializeAsync(long schoolId, long userId) => Task.CompletedTask;
    public void Clear() { }
}
