/*
 * Models the audit trail for mark saves and the fixed set of labels naming where a save came from.
 * Each entry keeps the enrollment's keys, the mark and status before and after, who changed it and
 * when, and a batch id shared by one save. Two computed flags tell whether the mark itself moved
 * and whether an approval was withdrawn. MarkWriteSources reduces any incoming source text to one
 * of its constants, so stored rows only carry those values.
 */
using System;
using System.Linq;

namespace ZalsaRen.Library.Models
{
    /// <summary>
    /// Immutable record of a mark write — who, where from, and what it was before. One row per
    /// changed cell per save: a re-save that changes nothing writes nothing, so the log stays
    /// a log of actual changes rather than of clicks.
    /// </summary>
    public class MarkHistoryEntry
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long EnrollmentId { get; set; }

        public long AcademicYearId { get; set; }

        public long ClassId { get; set; }

        public long SubjectId { get; set; }

        public long ExamId { get; set; }

        public long StudentId { get; set; }

        /// <summary>Null = the mark was blank before.</summary>
        public double? OldMark { get; set; }

        /// <summary>Null = the mark was cleared.</summary>
        public double? NewMark { get; set; }

        /// <summary>Null = the enrollment row did not exist before.</summary>
        public string? OldStatus { get; set; }

        public string NewStatus { get; set; } = "Pending";

        public long? ChangedBy { get; set; }

        /// <summary>
        /// Written by the code that records the change; this class does not set it.
        /// </summary>
        public DateTime ChangedAt { get; set; }

        /// <summary>
        /// One of the <see cref="MarkWriteSources"/> constants. `unknown` means the caller did
        /// not say, and is the only source a record should carry where that can happen.
        /// </summary>
        public string Source { get; set; } = MarkWriteSources.Unknown;

        /// <summary>
        /// Groups every cell a single save changed. Null only on rows written before this
        /// column existed.
        /// </summary>
        public string BatchId { get; set; } = string.Empty;

        /// <summary>
        /// Lifted comparison of nullable doubles: null against null is not a change, null against
        /// 12 is, and 12 against 12 is not.
        /// </summary>
        public bool MarkChanged => OldMark != NewMark;

        /// <summary>
        /// True when this save unapproved the cell. Worth calling out: a status-only change
        /// makes a report card's signatures disappear and none of its marks move.
        /// </summary>
        public bool Unapproved => OldStatus == "Approved" && NewStatus != "Approved";
    }

    /// <summary>
    /// Canonical trims and lower-cases its input before matching, so " Web " becomes "web", while
    /// null, an empty string or "mobile" all fall through to "unknown".
    /// </summary>
    public static class MarkWriteSources
    {
        /// <summary>
        /// Lower-case on purpose: Canonical compares against these constants after calling
        /// ToLowerInvariant, so a mixed-case constant could never match.
        /// </summary>
        public const string Web = "web";
        public const string Desktop = "desktop";
        public const string Sync = "sync";
        public const string Unknown = "unknown";

        /// <summary>Anything unrecognised becomes <see cref="Unknown"/> rather than being trusted.</summary>
        public static string Canonical(string? source) => source?.Trim().ToLowerInvariant() switch
        {
            Web => Web,
            Desktop => Desktop,
            Sync => Sync,
            _ => Unknown
        };
    }
}
