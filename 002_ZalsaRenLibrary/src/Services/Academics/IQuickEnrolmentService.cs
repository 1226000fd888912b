/*
 * Finds the classes whose students lack enrollments for the chosen exams, and fills the gaps.
 */
namespace ZalsaRen.Library.Services.Academics;

public interface IQuickEnrolmentService
{
    Task<QuickEnrolScan> ScanAsync(long schoolId, long academicYearId, TeachingScope scope, CancellationToken ct = default);

    Task<IReadOnlyList<QuickEnrolExam>> ExamsForAsync(long schoolId, IReadOnlyCollection<long> classIds, CancellationToken ct = default);

    Task<IReadOnlyList<QuickEnrolClassResult>> PreviewAsync(QuickEnrolRequest request, TeachingScope scope, CancellationToken ct = default);

    Task<QuickEnrolOutcome> RunAsync(QuickEnrolRequest request, TeachingScope scope, IProgress<QuickEnrolClassResult>? progress = null, CancellationToken ct = default);
}
