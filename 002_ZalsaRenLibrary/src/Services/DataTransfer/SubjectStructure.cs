/*
 * Holds a school's subject setup as six flat lists of records that refer to one another by code or
 * name strings, not object references, and reports whether all the lists are empty.
 */
namespace ZalsaRen.Library.Services.DataTransfer;

public sealed class SubjectStructure
{
    /// <summary>
    /// Each list starts empty, and init allows replacement only during object initialization.
    /// </summary>
    public List<StructureDepartment> Departments { get; init; } = new();
    public List<StructureCategory> Categories { get; init; } = new();
    public List<StructureOption> Options { get; init; } = new();
    public List<StructureClass> Classes { get; init; } = new();
    public List<StructureSubject> Subjects { get; init; } = new();
    public List<StructureRegistration> Registrations { get; init; } = new();

    /// <summary>
    /// True only when all six counts are zero, so one registration alone makes it false.
    /// </summary>
    public bool IsEmpty => Departments.Count == 0 && Categories.Count == 0 && Options.Count == 0 &&
                           Classes.Count == 0 && Subjects.Count == 0 && Registrations.Count == 0;
}

public sealed record StructureDepartment(string Code, string Name, string Details, bool IsActive);
public sealed record StructureCategory(string Name, int Order);
public sealed record StructureOption(string Code, string Name, string DepartmentCode, bool IsActive);
public sealed record StructureClass(string Code, string Name, string OptionCode, bool IsActive);
public sealed record StructureSubject(string Code, string Title, string OptionCode, string CategoryName, string GceCode, int Coefficient, int? TotalMark, bool IsActive);
/// <summary>
/// Repeats category, coefficient and nullable total mark alongside the subject code, so a
/// registration can differ from its subject's values.
/// </summary>
public sealed record StructureRegistration(string ClassCode, string SubjectCode, string CategoryName, int Coefficient, int? TotalMark, bool IsActive);
