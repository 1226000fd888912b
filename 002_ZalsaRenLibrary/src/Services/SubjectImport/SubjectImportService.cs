/*
 * Loads the subject catalogue for a school's level and imports the chosen rows into that school.
 * ImportAsync first loads the existing departments, options, categories and subject codes into
 * case-insensitive lookups. It then walks the selections in order: it skips known codes, creates
 * any missing department, option or category on the spot, and caches the new Id so later
 * selections reuse it. All subjects are collected and written in one batch at the end, while the
 * supporting rows are written one by one as they are met.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Services.SubjectImport;

/// <summary>Imports subjects from the bundled sample catalogue workbook.</summary>
public sealed class SubjectImportService : ISubjectImportService
{
    private readonly ISubjectRepository _subjectRepo;
    private readonly IDepartmentRepository _departmentRepo;
    private readonly IOptionRepository _optionRepo;
    private readonly ISubjectCategoryRepository _categoryRepo;
    private readonly ISchoolRepository _schoolRepo;
    private readonly SampleSubjectWorkbookReader _reader = new();

    public SubjectImportService(
        ISubjectRepository subjectRepo,
        IDepartmentRepository departmentRepo,
        IOptionRepository optionRepo,
        ISubjectCategoryRepository categoryRepo,
        ISchoolRepository schoolRepo)
    {
        _subjectRepo    = subjectRepo    ?? throw new ArgumentNullException(nameof(subjectRepo));
        _departmentRepo = departmentRepo ?? throw new ArgumentNullException(nameof(departmentRepo));
        _optionRepo     = optionRepo     ?? throw new ArgumentNullException(nameof(optionRepo));
        _categoryRepo   = categoryRepo   ?? throw new ArgumentNullException(nameof(categoryRepo));
        _schoolRepo     = schoolRepo     ?? throw new ArgumentNullException(nameof(schoolRepo));
    }

    /// <summary>
    /// When no school is found, a null level is passed on to CatalogueWorkbooks.Open.
    /// </summary>
    public async Task<List<SampleSubjectSheet>> LoadCatalogAsync(long schoolId)
    {
        // The catalogue is per school level — pick the workbook for this school's level.
        School? school = await _schoolRepo.GetSchoolByIdAsync(schoolId);
        using Stream stream = CatalogueWorkbooks.Open("subjects", school?.Level);
        return _reader.Read(stream);
    }

    /// <summary>
    /// The case-insensitive set makes "MATH1" and "math1" the same code, both when skipping and
    /// when guarding against repeats.
    /// </summary>
    public async Task<HashSet<string>> GetExistingSubjectCodesAsync(long schoolId)
    {
        var subjects = await _subjectRepo.GetSubjectsAsync(schoolId);
        return subjects.Select(s => s.SubjectCode)
                       .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<SubjectImportResult> ImportAsync(long schoolId, List<SubjectImportSelection> selections)
    {
        // A null or empty selection list returns an empty result without touching any repository.
        if (selections == null || selections.Count == 0) return new SubjectImportResult();

        // Pre-load existing options/departments (code → Id lookup).
        var deptList = (await _departmentRepo.GetDepartmentsAsync(schoolId)).ToList();
        // ToDictionary throws if two existing departments share a code that differs only in case;
        // the same holds for options and category names below.
        var deptIdByCode = deptList.ToDictionary(d => d.DepartmentCode, d => d.Id, StringComparer.OrdinalIgnoreCase);

        var optList = (await _optionRepo.GetOptionsAsync(schoolId)).ToList();
        var optIdByCode = optList.ToDictionary(o => o.OptionCode, o => o.Id, StringComparer.OrdinalIgnoreCase);

        // Pre-load existing categories; the catalogue's CategoryName refers
        // to these, and any not already present are created on the fly.
        var categories = (await _categoryRepo.GetCategoriesAsync(schoolId)).ToList();
        var catIdByName = categories.ToDictionary(c => c.CategoryName, c => c.Id,
                                                  StringComparer.OrdinalIgnoreCase);
        // The new categories continue after the highest existing order, not after the count; e.g.
        // orders 1, 2 and 5 give 6 next, and no categories at all gives 1.
        int nextCatOrder = categories.Count == 0 ? 1 : categories.Max(c => c.CategoryOrder) + 1;
        var existingCodes = await GetExistingSubjectCodesAsync(schoolId);

        var toInsert = new List<Subject>();
        int skipped = 0;

        foreach (SubjectImportSelection sel in selections)
        {
            // Skipped counts both codes already in the school and codes repeated within this
            // selection list.
            if (existingCodes.Contains(sel.Row.SubjectCode))
            {
                skipped++;
                continue;
            }

            // Auto-create missing department.
            if (!deptIdByCode.TryGetValue(sel.DepartmentCode, out long deptId))
            {
                // A department created here is written immediately, ahead of the subject batch at
                // the end.
                deptId = await _departmentRepo.InsertDepartmentAsync(schoolId, new Department
                {
                    DepartmentCode = sel.DepartmentCode,
                    DepartmentName = sel.DepartmentName,
                    IsActive       = true,
                });
                // Caching the new Id means a second selection with the same department code, in
                // any case, reuses it instead of inserting again.
                deptIdByCode[sel.DepartmentCode] = deptId;
            }

            // Auto-create missing option.
            if (!optIdByCode.TryGetValue(sel.OptionCode, out long optionId))
            {
                // A new option is attached to this selection's department; an option that already
                // exists keeps its own department, even if the selection names another.
                optionId = await _optionRepo.InsertOptionAsync(schoolId, new Option
                {
                    DepartmentId = deptId,
                    OptionCode   = sel.OptionCode,
                    OptionName   = sel.OptionName,
                    IsActive     = true,
                });
                optIdByCode[sel.OptionCode] = optionId;
            }

            // Auto-create missing subject category, ordered after the
            // existing ones in the order the selections bring them.
            long? categoryId = null;
            // The name is trimmed before lookup and insert, so " Sciences " and "Sciences" are one
            // category; a blank or null name leaves the subject without a category.
            string? categoryName = sel.CategoryName?.Trim();
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                if (!catIdByName.TryGetValue(categoryName, out long catId))
                {
                    catId = await _categoryRepo.InsertCategoryAsync(schoolId, new SubjectCategory
                    {
                        CategoryName  = categoryName,
                        CategoryOrder = nextCatOrder++,
                    });
                    catIdByName[categoryName] = catId;
                }
                categoryId = catId;
            }

            // The subject is linked only to the option and category; its department is reached
            // through the option.
            toInsert.Add(new Subject
            {
                OptionId      = optionId,
                CategoryId    = categoryId,
                SubjectCode   = sel.Row.SubjectCode,
                SubjectTitle  = sel.Row.SubjectTitle,
                GceCode       = sel.Row.GceCode,
                Coefficient   = sel.Row.Coefficient,
                TotalMark     = sel.Row.TotalMark,
                IsActive      = true,
            });

            // Prevent duplicate insertion if the same code appears in multiple selections.
            existingCodes.Add(sel.Row.SubjectCode);
        }

        // The imported count is whatever the repository reports for the batch, which may differ
        // from toInsert.Count.
        int imported = await _subjectRepo.BatchInsertSubjectsAsync(schoolId, toInsert);

        return new SubjectImportResult { ImportedCount = imported, SkippedCount = skipped };
    }
}
