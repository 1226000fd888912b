/*
 * Read and write shapes of the course-enrollment (marks) register: a student's enrolled courses,
 * the enrolled students of a year, the mark-entry grid, mark-sheet tallies, the current marks of
 * some enrollments, a mark delta to save and what the save did, and the approval queue with the
 * marks of one group under review.
 */
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Models.DTOs;

/// <summary>One enrollment of a student: a subject and exam of the class, with its session and teacher.</summary>
public class CourseEnrollmentDetailDto
{
    /// <summary>The enrollment id.</summary>
    public long Id { get; set; }

    public long StudentId { get; set; }

    public long SubjectId { get; set; }

    public string SubjectCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public int Coefficient { get; set; }

    public string TeacherName { get; set; } = string.Empty;

    public long ExamId { get; set; }

    public string ExamName { get; set; } = string.Empty;

    public long SessionId { get; set; }

    public string SessionName { get; set; } = string.Empty;
}

/// <summary>A student with at least one enrollment in a class for the year.</summary>
public class EnrolledStudentSummaryDto
{
    public long StudentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public long ClassId { get; set; }

    public string ClassCode { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    /// <summary>Distinct subjects the student is enrolled in.</summary>
    public int SubjectCount { get; set; }
}

/// <summary>One student's row of the mark-entry grid for one class and subject, keyed by exam id.</summary>
public class MarkEntryStudentRowDto
{
    public long StudentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string StudentName { get; set; } = string.Empty;

    public string SubjectCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public Dictionary<long, long> EnrollmentIdsByExamId { get; set; } = new();

    public Dictionary<long, double?> MarksByExamId { get; set; } = new();

    public Dictionary<long, double> TotalMarksByExamId { get; set; } = new();
}

/// <summary>How many exams and pupils one class and subject have enrolled.</summary>
public class MarkSheetTallyDto
{
    public long ClassId { get; set; }

    public long SubjectId { get; set; }

    public int ExamCount { get; set; }

    public int PupilCount { get; set; }
}

/// <summary>The mark an enrollment holds now.</summary>
public class MarkSnapshot
{
    public long EnrollmentId { get; set; }

    public double? StudentMark { get; set; }

    public string MarkStatus { get; set; } = MarkStatuses.Pending;
}

/// <summary>The new mark of one enrollment, with who entered and approved it.</summary>
public class MarkUpdateEntry
{
    public long EnrollmentId { get; set; }

    public double? StudentMark { get; set; }

    public string MarkStatus { get; set; } = MarkStatuses.Pending;

    public long? EnteredBy { get; set; }

    public DateTime? EnteredAt { get; set; }

    /// <summary>Who made this change, where it is not the one who entered the mark.</summary>
    public long? ChangedBy { get; set; }

    public long? ApprovedBy { get; set; }

    public DateTime? ApprovedAt { get; set; }
}

/// <summary>What one save of marks did.</summary>
public class MarkSaveOutcome
{
    /// <summary>Marks that changed, each recorded in the audit trail.</summary>
    public int Written { get; set; }

    /// <summary>Marks that already held the value sent.</summary>
    public int Unchanged { get; set; }

    /// <summary>Shared by every audit row of this save; empty when nothing was written.</summary>
    public string BatchId { get; set; } = string.Empty;

    /// <summary>Enrollments that were not found in the school.</summary>
    public IReadOnlyList<long> Missing { get; set; } = Array.Empty<long>();

    /// <summary>Marks refused because mark entry for their exam has closed, one per exam.</summary>
    public IReadOnlyList<MarkRefusal> Refused { get; set; } = Array.Empty<MarkRefusal>();

    public bool AnyRefused => Refused.Count > 0;

    public int RefusedMarks => Refused.Sum(r => r.Marks);

    public bool EverythingLanded => Missing.Count == 0 && !AnyRefused;
}

/// <summary>One class, subject and exam with marks waiting for approval.</summary>
public class PendingMarkGroupDto
{
    public long ClassId { get; set; }

    public string ClassCode { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public long SubjectId { get; set; }

    public string SubjectCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public long ExamId { get; set; }

    public string ExamName { get; set; } = string.Empty;

    public string SessionName { get; set; } = string.Empty;

    /// <summary>Marks of the group still pending.</summary>
    public int MarkCount { get; set; }

    /// <summary>Who entered the latest pending mark.</summary>
    public long? EnteredBy { get; set; }

    public DateTime? EnteredAt { get; set; }
}

/// <summary>One mark of a group under review.</summary>
public class MarkReviewRowDto
{
    public long EnrollmentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string StudentName { get; set; } = string.Empty;

    public double TotalMark { get; set; }

    public double? StudentMark { get; set; }

    public string MarkStatus { get; set; } = MarkStatuses.Pending;

    public long? EnteredBy { get; set; }

    public DateTime? EnteredAt { get; set; }
}
