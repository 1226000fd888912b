/*
 * Read and write shapes of the employee queries: an employee joined to the user account,
 * department and pay grade, the year's head counts, and one row of a bulk staff import with its
 * login already generated and its password already hashed.
 */
namespace ZalsaRen.Library.Models.DTOs;

public class EmployeeWithUserDto
{
    public long EmployeeId { get; set; }
    public long UserSchoolId { get; set; }
    public long? DepartmentId { get; set; }
    public long? AcademicYearId { get; set; }
    public long? GradeId { get; set; }
    public long? EmploymentTypeId { get; set; }
    /// <summary>As stored, unparsed.</summary>
    public string? DateOfRecruitment { get; set; }
    public long UserId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? Gender { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public string? Username { get; set; }
    public string? ImageUrl { get; set; }
    public string? DepartmentName { get; set; }
    public string? GradeCode { get; set; }
    public string? GradeName { get; set; }

    /// <summary>First and last name; the first name alone when there is no last name.</summary>
    public string FullName => PersonName.Full(FirstName, LastName);

    /// <summary>The first letters of the first and last names, upper-cased.</summary>
    public string Initials => PersonName.Initials(FirstName, LastName);
}

public class EmployeeSummaryStatsDto
{
    public int Total { get; set; }
    public int Male { get; set; }
    public int Female { get; set; }
}

public class EmployeeImportRecord
{
    public string UserName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? Gender { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public long? DepartmentId { get; set; }
    public long? EmploymentTypeId { get; set; }
}
