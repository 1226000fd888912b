/*
 * Builds the fee-control view for one school and academic year. It fetches the registered
 * students, fee lines, collections, discounts and class options concurrently from repositories,
 * then passes the year-wide lists to FeeControlCalculator to produce one row per student. A second
 * entry point builds one student's fee breakdown from narrower per-class and per-student reads
 * plus the school's fee catalogue. Repository results that come back null become empty lists
 * before any calculation, and the class list is deduplicated for the filter.
 */
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// Owns the fee-control side of the per-school database (the arrears report).
/// The keyed reads are started together; the payment math stays in
/// <see cref="FeeControlCalculator"/>. Read-only: mutates nothing, so no
/// transaction.
/// </summary>
public sealed class FeeControlService : IFeeControlService
{
    private readonly IStudentRepository _students;
    private readonly ISchoolFeeRepository _schoolFees;
    private readonly ICollectionRepository _collections;
    private readonly IDiscountRepository _discounts;
    private readonly IClassRepository _classes;
    private readonly IFeeRepository _fees;

    /// <summary>
    /// Each dependency is checked here, so a missing repository fails at construction rather than
    /// partway through a query.
    /// </summary>
    public FeeControlService(
        IStudentRepository students,
        ISchoolFeeRepository schoolFees,
        ICollectionRepository collections,
        IDiscountRepository discounts,
        IClassRepository classes,
        IFeeRepository fees)
    {
        _students = students ?? throw new ArgumentNullException(nameof(students));
        _schoolFees = schoolFees ?? throw new ArgumentNullException(nameof(schoolFees));
        _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _discounts = discounts ?? throw new ArgumentNullException(nameof(discounts));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _fees = fees ?? throw new ArgumentNullException(nameof(fees));
    }

    /// <inheritdoc />
    public async Task<FeeControlData> GetAsync(long schoolId, long academicYearId)
    {
        // None of these calls is awaited as it starts, so the five reads run at the same time.
        // Task.WhenAll then waits for all of them, and if any read fails, the await rethrows its
        // exception.
        Task<IEnumerable<StudentWithClassDto>> studentsTask =
            _students.GetRegisteredStudentsWithClassAsync(schoolId, academicYearId);
        Task<List<Models.SchoolFee>> schoolFeesTask =
            _schoolFees.GetAllBySchoolAsync(schoolId, academicYearId);
        Task<List<Models.Collection>> collectionsTask =
            _collections.GetStudentCollectionsBySchoolAsync(schoolId, academicYearId);
        Task<List<Models.Discount>> discountsTask =
            _discounts.GetBySchoolAsync(schoolId, academicYearId);
        Task<List<ClassesWithOptions>> classesTask =
            _classes.GetAllClassesWithOptionsAsync(schoolId);

        await Task.WhenAll(studentsTask, schoolFeesTask, collectionsTask, discountsTask, classesTask);

        // The tasks are already complete at this point, so each await only unwraps a result. A
        // null result becomes an empty sequence, so BuildRows always receives lists. The student
        // sequence is materialised once with ToList.
        var students = (await studentsTask ?? Enumerable.Empty<StudentWithClassDto>()).ToList();
        var schoolFeeLines = await schoolFeesTask ?? [];
        var collections = await collectionsTask ?? [];
        var discounts = await discountsTask ?? [];

        IReadOnlyList<StudentFeeRow> rows = FeeControlCalculator.BuildRows(
            students, schoolFeeLines, collections, discounts);

        // The filter options are collapsed to one entry per class, ordered by code.
        List<ClassesWithOptions> classes = ((await classesTask) ?? [])
            .GroupBy(c => c.ClassId)
            .Select(g => g.First())
            .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The class list comes from a query scoped only by school, so a class with no registered
        // students this year still appears as a filter option.
        return new FeeControlData(rows, classes);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StudentFeeLine>> GetBreakdownAsync(
        long schoolId, long academicYearId, long studentId, long classId)
    {
        // Fee lines are narrowed to the given class, and collections and discounts to the given
        // student and year. The fee catalogue is read for the whole school without a year. All
        // four reads start together, as in GetAsync.
        Task<List<Models.SchoolFee>> schoolFeesTask =
            _schoolFees.GetByClassAsync(schoolId, classId, academicYearId);
        Task<List<Models.Fee>> feesTask = _fees.GetFeesBySchoolAsync(schoolId);
        Task<List<Models.Collection>> collectionsTask =
            _collections.GetCollectionsByStudentAsync(schoolId, studentId, academicYearId);
        Task<List<Models.Discount>> discountsTask =
            _discounts.GetByStudentAsync(schoolId, studentId, academicYearId);

        await Task.WhenAll(schoolFeesTask, feesTask, collectionsTask, discountsTask);

        // Null results are replaced with empty lists, as in GetAsync, so BuildBreakdown never
        // receives null inputs.
        var schoolFeeLines = await schoolFeesTask ?? [];
        var fees = await feesTask ?? [];
        var collections = await collectionsTask ?? [];
        var discounts = await discountsTask ?? [];

        return FeeControlCalculator.BuildBreakdown(
            studentId, classId, schoolFeeLines, fees, collections, discounts);
    }
}
