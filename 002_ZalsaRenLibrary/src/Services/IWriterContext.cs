/*
 * Who is writing on this computer: the signed-in user and the writer ordinal whose id range new
 * rows take. The server has its own fixed writer.
 */
namespace ZalsaRen.Library.Services;

public interface IWriterContext
{
    /// <summary>True once a user and ordinal have been loaded.</summary>
    bool IsInitialized { get; }

    /// <summary>The user whose writes these are.</summary>
    long CurrentUserId { get; }

    /// <summary>The ordinal that picks this writer's id range.</summary>
    int CurrentOrdinal { get; }

    /// <summary>Loads the user's ordinal for the school.</summary>
    Task InitializeAsync(long schoolId, long userId);

    /// <summary>Forgets the writer, as on logout.</summary>
    void Clear();
}
