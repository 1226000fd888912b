/*
 * Counts, for each kind of structure record, how many an import created and how many it matched to
 * existing ones, and keeps a list of problems for skipped rows; callers fill the counters in as
 * they go.
 */
namespace ZalsaRen.Library.Services.DataTransfer;

/// <summary>What an import did: reused, created, and the rows it had to skip.</summary>
public sealed class StructureImportResult
{
    public int DepartmentsCreated { get; set; }
    public int DepartmentsReused { get; set; }
    public int CategoriesCreated { get; set; }
    public int CategoriesReused { get; set; }
    public int OptionsCreated { get; set; }
    public int OptionsReused { get; set; }
    public int ClassesCreated { get; set; }
    public int ClassesReused { get; set; }
    public int SubjectsCreated { get; set; }
    public int SubjectsReused { get; set; }
    public int RegistrationsCreated { get; set; }
    public int RegistrationsReused { get; set; }

    public List<StructureProblem> Problems { get; } = new();

    /// <summary>
    /// Sums only the created counters, so an import that reused everything totals 0.
    /// </summary>
    public int TotalCreated => DepartmentsCreated + CategoriesCreated + OptionsCreated
        + ClassesCreated + SubjectsCreated + RegistrationsCreated;
}
