namespace ZalsaRen.Library.Models;

/// Discriminator for a Timetable row. Lives alongside
/// TimetableEntryType in its own file rather than being folded into
/// Timetable.cs — the codebase's established pattern is one public type
/// per file (see TimetableEntryType.cs above).
///
/// Manual rows come from the user typing into the grid (or now into the
/// teacher-courses timetable, which reuses the same Timetables table).
/// Generated rows come from the auto-build pipeline. The two
/// origins are otherwise indistinguishable in storage: once a row exists,
/// both are just an ordinary, editable grid row. The discriminator
/// survives purely for the Generate dialog's "Replace existing?" toggle
/// — with the teacher-courses screen folded into this same table,
/// a Manual row the user typed by hand used to be indistinguishable from
/// one this screen had built, and got wiped on Replace; now the replace
/// operation has a way to preserve Manual rows while still clearing
/// Generated ones.
public enum TimetableEntryOrigin
{
    /// A row the user typed by hand — preserved on Replace.
    Manual = 0,

    /// A row produced by the auto-build pipeline — cleared on Replace.
    Generated = 1
}
