namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// More time to enter marks for a paper, given to an employee, a class, or everyone.
/// </summary>
public sealed record MarkDeadlineExtension(
    long Id,
    long SchoolId,
    long ExamId,
    long? EmployeeId,
    long? ClassId,
    DateTime ClosesAt,
    string? Reason = null,
    long? GrantedBy = null,
    DateTime? GrantedAt = null)
{
    /// <summary>Does this extension apply to this employee and class? A part left unnamed
    /// matches anything.</summary>
    public bool Covers(long? employeeId, long? classId)
        => (EmployeeId is null || EmployeeId == employeeId)
        && (ClassId is null || ClassId == classId);

    /// <summary>True when nobody in particular was named: everyone sitting the paper.</summary>
    public bool IsEveryone => EmployeeId is null && ClassId is null;
}
