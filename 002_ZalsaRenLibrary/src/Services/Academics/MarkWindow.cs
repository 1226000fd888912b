/*
 * Decides whether marks may be entered for one exam at a given instant, and in which state. For
 * checks in a fixed order: no deadline, then the deadline itself, then extensions naming this
 * employee or class, then the writer's late privilege. IsOpen and Remaining only read the result.
 */
namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// What, if anything, stands between a teacher and the keyboard.
///
/// <para>Pure value: built from one deadline, its extensions and the instant they are asked
/// about. Nothing is written.</para>
/// </summary>
public readonly record struct MarkWindow(MarkWindowState State, DateTime? ClosesAt, string? Note)
{
    /// <summary>May marks be entered at all?</summary>
    public bool IsOpen => State is not MarkWindowState.Closed;

    /// <summary>True when a headmaster may nonetheless write, and what they write is recorded
    /// as written late.</summary>
    public bool ByPrivilege => State == MarkWindowState.OpenAsAdministrator;

    /// <summary>How long remain, where the window is open and is one at all. Negative means it
    /// ran out while the page was open; zero and below are "closes now", not an error.</summary>
    public TimeSpan? Remaining(DateTime now)
        => ClosesAt is { } closesAt && State is MarkWindowState.Open or MarkWindowState.OpenOnExtension
            ? closesAt - now
            : null;

    /// <summary>
    /// Works out the window for one paper and one writer.
    ///
    /// <para><paramref name="now"/> is the school's clock, not the client's: a teacher must not
    /// grant themselves five minutes by setting a laptop ahead.</para>
    /// </summary>
    public static MarkWindow For(
        MarkDeadline? deadline,
        IReadOnlyList<MarkDeadlineExtension> extensions,
        DateTime now,
        long? employeeId,
        long? classId,
        bool mayWriteLate)
    {
        if (deadline is null)
            return new(MarkWindowState.NoDeadline, null, null);

        // Inclusive: a save at exactly ClosesAt is still on time. Extensions are consulted only
        // after this has passed.
        if (now <= deadline.ClosesAt)
            return new(MarkWindowState.Open, deadline.ClosesAt, deadline.Note);

        // Past the deadline. Only an extension that names this employee or class reopens it.
        var ours = (extensions ?? Array.Empty<MarkDeadlineExtension>())
            .Where(e => !e.IsEveryone && e.Covers(employeeId, classId))
            .ToList();
        // The filter above drops extensions that name nobody, so an everyone-extension never
        // reopens the window. One naming only a class covers any employee in that class.
        if (ours.Count > 0)
        {
            // The latest matching extension wins even if others have expired: extensions closing
            // 10:00 and 12:00, checked at 11:00, give OpenOnExtension until 12:00.
            var latest = ours.Max(e => e.ClosesAt);
            if (now <= latest)
            {
                // The note is the first non-blank reason among extensions ending at that latest
                // time, or null if they are all blank.
                var why = ours.Where(e => e.ClosesAt == latest).Select(e => e.Reason).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r));
                return new(MarkWindowState.OpenOnExtension, latest, why);
            }
        }

        // Reached when no extension matches or all have expired. Both outcomes keep the original
        // deadline as ClosesAt, so Remaining returns null for them.
        return mayWriteLate
            ? new(MarkWindowState.OpenAsAdministrator, deadline.ClosesAt, deadline.Note)
            : new(MarkWindowState.Closed, deadline.ClosesAt, deadline.Note);
    }
}
