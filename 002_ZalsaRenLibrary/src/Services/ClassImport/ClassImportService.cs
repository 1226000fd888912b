/*
 * Loads the class catalogue for a school's level and imports the chosen rows into that school.
 * Known class codes are skipped; a missing department or option is created on the spot and its Id
 * reused by later selections; the classes are written in one batch at the end.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Services.ClassImport;

/// <summary>Imports classes from the bundled sample catalogue workbook.</summary>
public sealed class ClassImportService : IClassImportService
{
    private readonly IClassRepository _classRepo;
    private readonly IDepartmentRepository _departmentRepo;
    private readonly IOptionRepository _optionRepo;
    private readonly ISchoolRepository _schoolRepo;
    /// <summary>
    /// Read keeps no state between calls, so one reader serves every LoadCatalogAsync.
    /// </summary>
    private readonly SampleClassWorkbookReader _reader = new();

    public ClassImportService(
        IClassRepository classRepo,
        IDepartmentRepository departmentRepo,
        IOptionRepository optionRepo,
        ISchoolRepository schoolRepo)
    {
        _classRepo      = classRepo      ?? throw new ArgumentNullException(nameof(classRepo));
        _departmentRepo = departmentRepo ?? throw new ArgumentNullException(nameof(departmentRepo));
        _optionRepo     = optionRepo     ?? throw new ArgumentNullException(nameof(optionRepo));
        _schoolRepo     = schoolRepo     ?? throw new ArgumentNullException(nameof(schoolRepo));
    }

    public async Task<List<SampleClassSheet>> LoadCatalogAsync(long schoolId)
    {
        // When no school is found, a null level goes to CatalogueWorkbooks.Open.
        School? school = await _schoolRepo.GetSchoolByIdAsync(schoolId);
        using Stream stream = CatalogueWorkbooks.Open("classes", school?.Level);
        return _reader.Read(stream);
    }

    public async Task<HashSet<string>> GetExistingClassCodesAsync(long schoolId)
    {
        var classes = await _classRepo.GetClassesAsync(schoolId);
        // Codes compare ignoring case, so 7A and 7a count as one.
        return classes.Select(c => c.ClassCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<ClassImportResult> ImportAsync(long schoolId, List<ClassImportSelection> selections)
    {
        // Null or empty selections return zero counts without reading any repository.
        if (selections == null || selections.Count == 0) return new ClassImportResult();

        // Both maps are keyed case-insensitively; ToDictionary throws if two departments, or two
        // options, share a code in that sense.
        var deptIdByCode = (await _departmentRepo.GetDepartmentsAsync(schoolId))
            .ToDictionary(d => d.DepartmentCode, d => d.Id, StringComparer.OrdinalIgnoreCase);
        var optIdByCode = (await _optionRepo.GetOptionsAsync(schoolId))
            .ToDictionary(o => o.OptionCode, o => o.Id, StringComparer.OrdinalIgnoreCase);
        // This set also records the codes queued in this run, so it grows as the loop goes.
        var existingCodes = await GetExistingClassCodesAsync(schoolId);

        var toInsert = new List<Class>();
        int skipped = 0;
        foreach (ClassImportSelection sel in selections)
        {
            // Add fails for a code the school has or one queued earlier in the same list; with 8B
            // stored, selections 7A, 7a, 8B queue only 7A and count 2 skipped.
            if (!existingCodes.Add(sel.Row.ClassCode))
            {
                skipped++;
                continue;
            }

            if (!deptIdByCode.TryGetValue(sel.DepartmentCode, out long deptId))
            {
                // A department is inserted at once, before any class, and its new id is cached so
                // later selections with the same code reuse it.
                deptId = await _departmentRepo.InsertDepartmentAsync(schoolId, new Department
                {
                    DepartmentCode = sel.DepartmentCode,
                    DepartmentName = sel.DepartmentName,
                    IsActive       = true,
                });
                deptIdByCode[sel.DepartmentCode] = deptId;
            }

            // Options are matched by code alone: a found option is used as stored, whatever
            // department the selection names, and deptId only matters when a new option is
            // inserted.
            if (!optIdByCode.TryGetValue(sel.OptionCode, out long optionId))
            {
                optionId = await _optionRepo.InsertOptionAsync(schoolId, new Option
                {
                    DepartmentId = deptId,
                    OptionCode   = sel.OptionCode,
                    OptionName   = sel.OptionName,
                    IsActive     = true,
                });
                optIdByCode[sel.OptionCode] = optionId;
            }

            // Only the option id is set here, no department id.
            toInsert.Add(new Class
            {
                OptionId  = optionId,
                ClassCode = sel.Row.ClassCode,
                ClassName = sel.Row.ClassName,
                IsActive  = true,
            });
        }

        // ImportedCount is what the batch insert reports, not toInsert.Count; the skipped count
        // covers only code clashes.
        int imported = await _classRepo.BatchInsertClassesAsync(schoolId, toInsert);
        return new ClassImportResult { ImportedCount = imported, SkippedCount = skipped };
    }
}
