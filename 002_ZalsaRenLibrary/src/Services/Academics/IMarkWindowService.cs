/*
 * Tells, for each exam, whether the writer may enter marks now.
 */
namespace ZalsaRen.Library.Services.Academics;

public interface IMarkWindowService
{
    Task<IReadOnlyDictionary<long, MarkWindow>> ForExamsAsync(long schoolId, IReadOnlyList<long> examIds, MarkWriter writer, long? classId = null, CancellationToken ct = default);
}
