/*
 * The states a mark-entry window can be in for one exam and one writer.
 */
namespace ZalsaRen.Library.Services.Academics;

public enum MarkWindowState
{
    /// <summary>No deadline is set, so entry is open.</summary>
    NoDeadline,
    /// <summary>Before the deadline.</summary>
    Open,
    /// <summary>Past the deadline, within an extension that names this writer or class.</summary>
    OpenOnExtension,
    /// <summary>Past the deadline, open only by the writer's privilege to write late.</summary>
    OpenAsAdministrator,
    /// <summary>Past the deadline.</summary>
    Closed
}
