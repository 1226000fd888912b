/*
 * Read shapes of the subject-teacher links: the teachers of one registration, every link of a
 * school, the teachers qualified for a subject in some classes, a teacher's registrations with
 * whether they are assigned, a teacher's assignments and the school-wide overview.
 */
namespace ZalsaRen.Library.Models.DTOs;

public class SubjectTeacherDetailDto
{
    public long Id { get; set; }

    public long EmployeeId { get; set; }

    public bool IsMainTeacher { get; set; }

    public string FullName { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? Telephone { get; set; }
}

public class SubjectTeacherAssignmentDto
{
    public long Id { get; set; }

    public long SubjectRegistrationId { get; set; }

    public long EmployeeId { get; set; }

    public bool IsMainTeacher { get; set; }

    public string TeacherName { get; set; } = string.Empty;
}

public class QualifiedTeacherDto
{
    public long ClassId { get; set; }

    public long EmployeeId { get; set; }

    public bool IsMainTeacher { get; set; }

    public string TeacherName { get; set; } = string.Empty;
}

public class SubjectRegistrationForTeacherDto
{
    public long RegistrationId { get; set; }

    public long ClassId { get; set; }

    public int Coefficient { get; set; }

    public string ClassName { get; set; } = string.Empty;

    public string ClassCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public string SubjectCode { get; set; } = string.Empty;

    /// <summary>Null when this teacher is not assigned to the registration.</summary>
    public long? SubjectTeacherId { get; set; }
}

public class TeachingAssignmentDto
{
    public long ClassId { get; set; }

    public string ClassCode { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public long SubjectId { get; set; }

    public string SubjectCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public int Coefficient { get; set; }

    public bool IsMainTeacher { get; set; }
}

public class TeacherSubjectOverviewDto : TeachingAssignmentDto
{
    public long EmployeeId { get; set; }

    public string TeacherName { get; set; } = string.Empty;
}
