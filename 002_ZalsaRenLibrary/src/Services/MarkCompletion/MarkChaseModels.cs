/*
 * Input and outcome records for chasing a teacher: who, what message, and how delivery went.
 */
namespace ZalsaRen.Library.Services.MarkCompletion;

public sealed record MarkChaseRequest(long EmployeeId, string Title, string Message);

public sealed record MarkChaseResult(int Sent, IReadOnlyList<long> Unreachable)
{
    public int UnreachableCount => Unreachable.Count;
}
