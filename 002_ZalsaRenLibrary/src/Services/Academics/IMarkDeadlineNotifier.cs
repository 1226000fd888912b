/*
 * Announces newly set mark-entry deadlines and reminds teachers of the ones about to close.
 */
namespace ZalsaRen.Library.Services.Academics;

public interface IMarkDeadlineNotifier
{
    Task<MarkDeadlineNoticeResult> SweepAsync(TimeSpan? remindWithin = null, CancellationToken ct = default);
}
