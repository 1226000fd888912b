/*
 * Bundles one term's classified income and expenditure rows with the session list and a committed
 * payroll total that defaults to zero, so a statement is calculated from one snapshot.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// The reviewable material behind a statements report — the classified
/// <see cref="StatementEntry"/> rows for one reporting term, plus the
/// committed-payroll figure that carries back-pay forward — gathered in one
/// shot so a statement can be calculated from a consistent snapshot.
/// </summary>
#pragma warning disable MA0048 // File name must match type name
public sealed record StatementsData(
    IReadOnlyList<StatementEntry> Income,
    IReadOnlyList<StatementEntry> Expenditure,
    IReadOnlyList<Session> Terms,
    long CommittedPayroll = 0L)
#pragma warning restore MA0048
{
    public static readonly StatementsData Empty = new(
        Array.Empty<StatementEntry>(),
        Array.Empty<StatementEntry>(),
        Array.Empty<Session>());

    /// <summary>
    /// True when neither income nor expenditure has rows; Terms and CommittedPayroll are ignored,
    /// so a snapshot with sessions but no entries still counts as empty.
    /// </summary>
    public bool IsEmpty => Income.Count == 0 && Expenditure.Count == 0;
}
