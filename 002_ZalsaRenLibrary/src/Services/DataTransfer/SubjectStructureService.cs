/*
 * Copies a chosen set of classes, with the subjects, options, departments and categories they
 * depend on, from one school's subject structure into another school, and can also produce that
 * structure from a school. Export reads every table for a school and rewrites each id reference as
 * the parent's code or name. Import works out the set of codes the chosen classes need, then
 * creates the missing rows in dependency order. Each stage passes a code-to-id map to the next:
 * departments feed options, options feed classes and subjects, and categories, classes and
 * subjects feed the class–subject links. Existing rows with the same code are reused and never
 * updated, and counts and problems collect in a single StructureImportResult.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.DataTransfer;

/// <summary>
/// Sends a school's subject structure to another school, and receives it there.
///
/// Departments, options, classes, subject categories, subjects and the subject
/// register link every class to every subject that may be taken in it, and the link
/// carries its own coefficient and total mark. The id columns differ in each
/// school's database, so everything is written and matched by its code.
///
/// The import reports the classes it could not make and the links it did not
/// create, rather than swallowing them.
/// </summary>
public sealed class SubjectStructureService : ISubjectStructureService
{
  /// <summary>
  /// One repository per table; the import reads and writes each table only through its own
  /// repository, always scoped by the school id it is given.
  /// </summary>
  private readonly IDepartmentRepository _departments;
  private readonly IOptionRepository _options;
  private readonly IClassRepository _classes;
  private readonly ISubjectRepository _subjects;
  private readonly ISubjectCategoryRepository _categories;
  private readonly ISubjectRegistrationRepository _registrations;

  public SubjectStructureService(IDepartmentRepository departments, IOptionRepository options, IClassRepository classes, ISubjectRepository subjects, ISubjectCategoryRepository categories, ISubjectRegistrationRepository registrations)
  {
    _departments = departments ?? throw new ArgumentNullException(nameof(departments));
    _options = options ?? throw new ArgumentNullException(nameof(options));
    _classes = classes ?? throw new ArgumentNullException(nameof(classes));
    _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
    _categories = categories ?? throw new ArgumentNullException(nameof(categories));
    _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
  }

  /// <summary>
  /// Code matching is ordinal and case-insensitive throughout, so "MATH" and "math" name the same
  /// row both when sorting the export and when matching on import.
  /// </summary>
  private static StringComparer Codes => StringComparer.OrdinalIgnoreCase;

  /// <inheritdoc />
  public async Task<SubjectStructure> ExportAsync(long schoolId)
  {
    // The lists are materialised so that each can be both turned into an id lookup and projected
    // into the result without reading the repository twice.
    var departments = (await _departments.GetDepartmentsAsync(schoolId)).ToList();
    var options = (await _options.GetOptionsAsync(schoolId)).ToList();
    var classes = (await _classes.GetClassesAsync(schoolId)).ToList();
    var subjects = (await _subjects.GetSubjectsAsync(schoolId)).ToList();
    var categories = (await _categories.GetCategoriesAsync(schoolId)).ToList();
    // The links are only filtered and projected, never used for lookups, so they are not copied
    // into a list.
    var allLinks = await _registrations.GetAllDetailAsync(schoolId);

    // A row whose parent or link endpoint is missing cannot be named by code, so it
    // is left behind rather than kept in a form that points at nothing.
    var departmentById = departments.ToDictionary(d => d.Id);
    var optionById = options.ToDictionary(o => o.Id);
    var categoryById = categories.ToDictionary(c => c.Id);
    var classById = classes.ToDictionary(c => c.Id);
    var subjectById = subjects.ToDictionary(s => s.Id);

    // Every list is ordered by code, or categories by their order then name, so two exports of the
    // same data come out in the same sequence.
    return new SubjectStructure
    {
      Departments = departments.OrderBy(d => d.DepartmentCode, Codes).Select(d => new StructureDepartment(d.DepartmentCode, d.DepartmentName, d.Details, d.IsActive)).ToList(),
      Categories = categories.OrderBy(c => c.CategoryOrder).ThenBy(c => c.CategoryName, Codes).Select(c => new StructureCategory(c.CategoryName, c.CategoryOrder)).ToList(),
      Options = options.Where(o => departmentById.ContainsKey(o.DepartmentId)).OrderBy(o => o.OptionCode, Codes).Select(o => new StructureOption(o.OptionCode, o.OptionName, departmentById[o.DepartmentId].DepartmentCode, o.IsActive)).ToList(),
      Classes = classes.Where(c => optionById.ContainsKey(c.OptionId)).OrderBy(c => c.ClassCode, Codes).Select(c => new StructureClass(c.ClassCode, c.ClassName, optionById[c.OptionId].OptionCode, c.IsActive)).ToList(),
      Subjects = subjects.Where(s => optionById.ContainsKey(s.OptionId)).OrderBy(s => s.SubjectCode, Codes).Select(s => new StructureSubject(s.SubjectCode, s.SubjectTitle, optionById[s.OptionId].OptionCode, CategoryName(s.CategoryId), s.GceCode, s.Coefficient, s.TotalMark, s.IsActive)).ToList(),
      Registrations = allLinks
        .Where(r => classById.ContainsKey(r.ClassId) && subjectById.ContainsKey(r.SubjectId))
        .OrderBy(r => classById[r.ClassId].ClassCode, Codes)
        .ThenBy(r => subjectById[r.SubjectId].SubjectCode, Codes)
        .Select(r => new StructureRegistration(classById[r.ClassId].ClassCode, subjectById[r.SubjectId].SubjectCode, CategoryName(r.CategoryId), r.Coefficient, r.TotalMark, r.IsActive)).ToList()
    };

    // Yields null both for a row with no category id and for an id that no exported category has,
    // so a subject or link never names a category that the file lacks.
    string? CategoryName(long? id) => id is not null && categoryById.TryGetValue(id.Value, out var c) ? c.CategoryName : null;
  }

  /// <inheritdoc />
  public async Task<StructureImportResult> ImportAsync(long schoolId, SubjectStructure structure, IReadOnlySet<string> classCodes, IProgress<StructureProgress>? progress = null)
  {
    ArgumentNullException.ThrowIfNull(structure);
    ArgumentNullException.ThrowIfNull(classCodes);

    var result = new StructureImportResult();
    // An empty choice returns an all-zero result with no problems, and nothing is read or written.
    if (classCodes.Count == 0)
    {
      return result;
    }

    // Works out the needed codes before anything is written, so a chosen class missing from the
    // file is reported here and simply never imported.
    var wanted = Wanted(structure, classCodes, result);

    // The step is incremented before each report, so the first stage sends (departments, 1, 6) and
    // the last sends (subject registrations, 6, 6); each report comes as its stage starts, not
    // when it ends.
    const int steps = 6;
    var step = 0;
    void Report(string stage) => progress?.Report(new StructureProgress(stage, ++step, steps));

    Report("departments");
    var departmentIds = await ImportDepartments(schoolId, structure, wanted, result);
    Report("subject categories");
    var categoryIds = await ImportCategories(schoolId, structure, wanted, result);
    Report("options");
    // Options need departmentIds, so departments must already be in place; categories come early
    // because subjects and links both look them up.
    var optionIds = await ImportOptions(schoolId, structure, wanted, departmentIds, result);
    Report("classes");
    // Classes and subjects both need optionIds, and the links then need the ids of both.
    var classIds = await ImportClasses(schoolId, structure, wanted, optionIds, result);
    Report("subjects");
    var subjectIds = await ImportSubjects(schoolId, structure, wanted, optionIds, categoryIds, result);
    Report("subject registrations");
    // The links stage returns no map; its outcome goes only into the result counts and problems.
    await ImportRegistrations(schoolId, structure, wanted, classIds, subjectIds, categoryIds, result);

    return result;
  }

  /// <summary>
  /// Everything the chosen classes need: the subjects taken in them, the categories
  /// those subjects and links name, and the options and departments they lead to.
  /// A chosen class the file does not describe is reported and ignored.
  /// </summary>
  private static WantedCodes Wanted(SubjectStructure structure, IReadOnlySet<string> chosen, StructureImportResult result)
  {
    // The lookups are built from the file's sheets, not from the target school, because this step
    // only decides what the file must supply.
    var wanted = new WantedCodes();
    var classes = ByCode(structure.Classes, c => c.Code);
    var subjects = ByCode(structure.Subjects, s => s.Code);
    var options = ByCode(structure.Options, o => o.Code);

    // Notes the option a class or subject belongs to, or reports it when the
    // options sheet does not describe it.
    void Found(string optionCode, string sheet, string owner)
    {
      if (options.ContainsKey(optionCode))
      {
        wanted.Options.Add(optionCode);
        return;
      }

      // Row number 0 is passed for every problem here; Found runs once per chosen class and once
      // per matched link, so an option missing from the sheet can be reported more than once.
      result.Problems.Add(new StructureProblem(sheet, 0, $"{owner} belongs to option {optionCode}, which is not in the options sheet"));
    }

    foreach (var code in chosen)
    {
      // The chosen codes are matched case-insensitively, so a choice of "f1a" finds a class coded
      // "F1A".
      if (!classes.TryGetValue(code, out var claasses))
      {
        result.Problems.Add(new StructureProblem("4 Classes", 0, $"{code} is not in this file"));
        continue;
      }

      // The class's own spelling from the file is stored, not the caller's.
      wanted.Classes.Add(claasses.Code);
      Found(claasses.OptionCode, "4 Classes", claasses.Code);
    }

    // Only links from chosen classes count, so a subject is imported only when some chosen class
    // takes it.
    foreach (var link in structure.Registrations)
    {
      if (!wanted.Classes.Contains(link.ClassCode))
      {
        continue;
      }

      // A link to a subject the sheet lacks adds nothing to the wanted sets, so neither that
      // subject's option nor its categories are pulled in by that link.
      if (!subjects.TryGetValue(link.SubjectCode, out var subject))
      {
        result.Problems.Add(new StructureProblem("6 Subject registrations", 0, $"{link.ClassCode} takes {link.SubjectCode}, which is not in the subjects sheet"));
        continue;
      }

      wanted.Subjects.Add(subject.Code);
      Found(subject.OptionCode, "5 Subjects", subject.Code);

      // A subject's default category and a link's own category can differ, and both are needed so
      // that either can be resolved later.
      if (subject.CategoryName is not null)
      {
        wanted.Categories.Add(subject.CategoryName);
      }

      if (link.CategoryName is not null)
      {
        wanted.Categories.Add(link.CategoryName);
      }
    }

    // Departments are gathered only through options already found to be wanted; a department code
    // missing from the departments sheet shows up later, when ImportOptions cannot resolve it.
    foreach (var option in structure.Options.Where(o => wanted.Options.Contains(o.Code)))
    {
      wanted.Departments.Add(option.DepartmentCode);
    }

    return wanted;
  }

  private async Task<Dictionary<string, long>> ImportDepartments(long schoolId, SubjectStructure structure, WantedCodes wanted, StructureImportResult result)
  {
    var existing = (await _departments.GetDepartmentsAsync(schoolId)).ToList();
    // The map starts with the school's existing departments, so it can resolve codes that are
    // reused as well as ones created here; two existing rows with the same code in any letter case
    // make ToDictionary throw.
    var ids = existing.ToDictionary(d => d.DepartmentCode, d => d.Id, Codes);

    foreach (var departments in structure.Departments.Where(d => wanted.Departments.Contains(d.Code)))
    {
      if (ids.ContainsKey(departments.Code))
      {
        result.DepartmentsReused++;
        continue;
      }

      // Each insert returns the new id, which goes straight into the map for ImportOptions.
      ids[departments.Code] = await _departments.InsertDepartmentAsync(schoolId, new Department { SchoolId = schoolId, DepartmentCode = departments.Code, DepartmentName = departments.Name, Details = departments.Details, IsActive = departments.IsActive });
      result.DepartmentsCreated++;
    }

    return ids;
  }

  private async Task<Dictionary<string, long>> ImportCategories(long schoolId, SubjectStructure structure, WantedCodes wanted, StructureImportResult result)
  {
    var existing = (await _categories.GetCategoriesAsync(schoolId)).ToList();
    var ids = existing.ToDictionary(c => c.CategoryName, c => c.Id, Codes);

    // Only names that are both wanted and listed in the categories sheet can be created; any other
    // wanted name resolves later only if the school already has it, and otherwise CategoryId gives
    // null.
    foreach (var category in structure.Categories.Where(c => wanted.Categories.Contains(c.Name)))
    {
      if (ids.ContainsKey(category.Name))
      {
        result.CategoriesReused++;
        continue;
      }

      ids[category.Name] = await _categories.InsertCategoryAsync(schoolId, new SubjectCategory { SchoolId = schoolId, CategoryName = category.Name, CategoryOrder = category.Order });
      result.CategoriesCreated++;
    }

    return ids;
  }

  private async Task<Dictionary<string, long>> ImportOptions(long schoolId, SubjectStructure structure, WantedCodes wanted, Dictionary<string, long> departmentIds, StructureImportResult result)
  {
    var existing = (await _options.GetOptionsAsync(schoolId)).ToList();
    var ids = existing.ToDictionary(o => o.OptionCode, o => o.Id, Codes);

    foreach (var option in structure.Options.Where(o => wanted.Options.Contains(o.Code)))
    {
      if (ids.ContainsKey(option.Code))
      {
        result.OptionsReused++;
        continue;
      }

      // An option whose department was neither found nor created is skipped, so its classes and
      // subjects will fail to resolve it later.
      if (!departmentIds.TryGetValue(option.DepartmentCode, out var departmentId))
      {
        result.Problems.Add(new StructureProblem("3 Options", 0, $"{option.Code} names department {option.DepartmentCode}, which is not in the departments sheet"));
        continue;
      }

      ids[option.Code] = await _options.InsertOptionAsync(schoolId, new Option { SchoolId = schoolId, DepartmentId = departmentId, OptionCode = option.Code, OptionName = option.Name, IsActive = option.IsActive });
      result.OptionsCreated++;
    }

    return ids;
  }

  private async Task<Dictionary<string, long>> ImportClasses(long schoolId, SubjectStructure structure, WantedCodes wanted, Dictionary<string, long> optionIds, StructureImportResult result)
  {
    var existing = (await _classes.GetClassesAsync(schoolId)).ToList();
    var ids = existing.ToDictionary(c => c.ClassCode, c => c.Id, Codes);
    // Classes are collected and inserted in one batch rather than one by one.
    var toInsert = new List<Class>();

    foreach (var levels in structure.Classes.Where(c => wanted.Classes.Contains(c.Code)))
    {
      if (ids.ContainsKey(levels.Code))
      {
        result.ClassesReused++;
        continue;
      }

      if (!optionIds.TryGetValue(levels.OptionCode, out var optionId))
      {
        // When the option is not in wanted.Options, the missing option was already reported by
        // Wanted, so it is not reported a second time here.
        if (wanted.Options.Contains(levels.OptionCode))
        {
          result.Problems.Add(new StructureProblem("4 Classes", 0, $"{levels.Code} names option {levels.OptionCode}, which could not be created"));
        }

        continue;
      }

      toInsert.Add(new Class { SchoolId = schoolId, OptionId = optionId, ClassCode = levels.Code, ClassName = levels.Name, IsActive = levels.IsActive });
    }

    if (toInsert.Count > 0)
    {
      result.ClassesCreated += await _classes.BatchInsertClassesAsync(schoolId, toInsert);
      // The batch insert returns only a count, so every class in the school is read again to learn
      // the new ids; this also rewrites ids for classes that already existed, with the same
      // values.
      foreach (var created in await _classes.GetClassesAsync(schoolId))
      {
        ids[created.ClassCode] = created.Id;
      }
    }

    return ids;
  }

  private async Task<Dictionary<string, long>> ImportSubjects(long schoolId, SubjectStructure structure, WantedCodes wanted, Dictionary<string, long> optionIds, Dictionary<string, long> categoryIds, StructureImportResult result)
  {
    var existing = (await _subjects.GetSubjectsAsync(schoolId)).ToList();
    var ids = existing.ToDictionary(s => s.SubjectCode, s => s.Id, Codes);
    var toInsert = new List<Subject>();

    foreach (var subject in structure.Subjects.Where(s => wanted.Subjects.Contains(s.Code)))
    {
      if (ids.ContainsKey(subject.Code))
      {
        result.SubjectsReused++;
        continue;
      }

      if (!optionIds.TryGetValue(subject.OptionCode, out var optionId))
      {
        // Same rule as for classes: a problem is added only when Wanted did not already report the
        // option.
        if (wanted.Options.Contains(subject.OptionCode))
        {
          result.Problems.Add(new StructureProblem("5 Subjects", 0, $"{subject.Code} names option {subject.OptionCode}, which could not be created"));
        }

        continue;
      }

      // The subject's category is looked up by name in the map from ImportCategories; a name not
      // found there leaves CategoryId null.
      toInsert.Add(new Subject { SchoolId = schoolId, OptionId = optionId, CategoryId = CategoryId(subject.CategoryName, categoryIds), SubjectCode = subject.Code, SubjectTitle = subject.Title, GceCode = subject.GceCode, Coefficient = subject.Coefficient, TotalMark = subject.TotalMark, IsActive = subject.IsActive });
    }

    if (toInsert.Count > 0)
    {
      result.SubjectsCreated += await _subjects.BatchInsertSubjectsAsync(schoolId, toInsert);
      // As with classes, the ids come from a fresh read because the batch insert returns only a
      // count.
      foreach (var created in await _subjects.GetSubjectsAsync(schoolId))
      {
        ids[created.SubjectCode] = created.Id;
      }
    }

    return ids;
  }

  private async Task ImportRegistrations(long schoolId, SubjectStructure structure, WantedCodes wanted, Dictionary<string, long> classIds, Dictionary<string, long> subjectIds, Dictionary<string, long> categoryIds, StructureImportResult result)
  {
    var toInsert = new List<SubjectRegistration>();

    // Links are grouped by class code, case-insensitively, so a class that could not be created is
    // reported once and the database is queried once per class.
    foreach (var group in structure.Registrations.Where(r => wanted.Classes.Contains(r.ClassCode)).GroupBy(r => r.ClassCode, Codes))
    {
      if (!classIds.TryGetValue(group.Key, out var classId))
      {
        result.Problems.Add(new StructureProblem("6 Subject registrations", 0, $"{group.Key} could not be created, so its subjects were left out"));
        continue;
      }

      // The subject ids already linked to this class; a link whose subject is already among them
      // is counted as reused and left as it is.
      var registered = await _registrations.GetRegisteredSubjectIdsByClassAsync(schoolId, classId);

      foreach (var link in group)
      {
        if (!subjectIds.TryGetValue(link.SubjectCode, out var subjectId))
        {
          result.Problems.Add(new StructureProblem("6 Subject registrations", 0, $"{link.SubjectCode} could not be created, so {group.Key} does not have it"));
          continue;
        }

        if (registered.Contains(subjectId))
        {
          result.RegistrationsReused++;
          continue;
        }

        toInsert.Add(new SubjectRegistration { SchoolId = schoolId, ClassId = classId, SubjectId = subjectId, CategoryId = CategoryId(link.CategoryName, categoryIds), Coefficient = link.Coefficient, TotalMark = link.TotalMark, IsActive = link.IsActive });
        // The new id is added to the registered set, so a second link in the file for the same
        // class and subject is counted as reused instead of being inserted twice.
        registered.Add(subjectId);
      }
    }

    if (toInsert.Count > 0)
    {
      // All new links go in a single batch, and the count comes from the collection that call
      // returns.
      result.RegistrationsCreated += (await _registrations.BatchInsertAsync(schoolId, toInsert)).Count;
    }
  }

  /// <summary>
  /// Gives null for a missing name and for a name that has no id in the map.
  /// </summary>
  private static long? CategoryId(string? name, Dictionary<string, long> categoryIds) => name is not null && categoryIds.TryGetValue(name, out var id) ? id : null;

  private static Dictionary<string, T> ByCode<T>(IEnumerable<T> rows, Func<T, string> code)
  {
    var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
    foreach (var row in rows)
    {
      // Assignment rather than Add means that when the file repeats a code, in any letter case,
      // the last row wins and no exception is thrown.
      map[code(row)] = row;
    }

    return map;
  }

  /// <summary>
  /// Holds the codes each stage is limited to; every set ignores case, matching the code maps built
  /// from the school's rows.
  /// </summary>
  private sealed class WantedCodes
  {
    public HashSet<string> Classes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Subjects { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Options { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Departments { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Categories { get; init; } = new(StringComparer.OrdinalIgnoreCase);
  }
}
