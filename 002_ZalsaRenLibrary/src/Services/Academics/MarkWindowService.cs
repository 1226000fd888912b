/*
 * Builds the windows for a batch of exams from stored deadlines and extensions, judged at the
 * school clock's time. ForExamsAsync makes two repository reads for the whole batch, then calls
 * MarkWindow.For once per exam. ForExamAsync wraps it for a single exam.
 */
namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// Reads the windows that teachers experience on screen. Nothing here writes.
/// </summary>
public sealed class MarkWindowService : IMarkWindowService
{
    private readonly Repositories.Interfaces.IMarkDeadlineRepository _deadlines;
    private readonly ISchoolClock _clock;

    /// <summary>Creates the service.</summary>
    /// <exception cref="ArgumentNullException">A parameter is <see langword="null"/>.</exception>
    public MarkWindowService(Repositories.Interfaces.IMarkDeadlineRepository deadlines, ISchoolClock clock)
    {
        _deadlines = deadlines ?? throw new ArgumentNullException(nameof(deadlines));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyDictionary<long, MarkWindow>> ForExamsAsync(
        long schoolId, IReadOnlyList<long> examIds, MarkWriter writer,
        long? classId = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Null or empty input returns an empty map without touching the repository.
        if (examIds is null || examIds.Count == 0)
            return new Dictionary<long, MarkWindow>();

        // Duplicate ids are collapsed so each exam is fetched and answered once.
        var wanted = examIds.Distinct().ToList();

        var deadlines = await _deadlines.GetDeadlinesAsync(schoolId, wanted);
        // Assumes at most one deadline per exam; a repeated ExamId makes ToDictionary throw.
        var byExam = deadlines.ToDictionary(d => d.ExamId);

        var found = deadlines.Select(d => d.ExamId).ToList();
        // Extensions are fetched only for exams that have a deadline, since For ignores them
        // otherwise. When no deadline is found, the second read is skipped.
        var extensions = found.Count == 0
            ? (IReadOnlyList<MarkDeadlineExtension>)Array.Empty<MarkDeadlineExtension>()
            : await _deadlines.GetExtensionsAsync(schoolId, found);

        // The clock is read once, so every exam in the batch is judged at the same instant.
        var now = _clock.Now;
        var result = new Dictionary<long, MarkWindow>(wanted.Count);

        foreach (var examId in wanted)
        {
            // An exam with no stored deadline leaves deadline null, which For turns into
            // NoDeadline.
            byExam.TryGetValue(examId, out var deadline);

            result[examId] = MarkWindow.For(
                deadline,
                extensions.Where(e => e.ExamId == examId).ToList(),
                now,
                writer.EmployeeId,
                classId,
                writer.MayWriteLate);
        }

        return result;
    }

    /// <inheritdoc/>
    public async Task<MarkWindow> ForExamAsync(long schoolId, long examId, MarkWriter writer,
        long? classId = null, CancellationToken ct = default)
    {
        var windows = await this.ForExamsAsync(schoolId, new[] { examId }, writer, classId, ct);
        // The fallback mirrors the no-deadline result, though ForExamsAsync always includes every
        // requested id.
        return windows.TryGetValue(examId, out var w) ? w : new MarkWindow(MarkWindowState.NoDeadline, null, null);
    }
}
