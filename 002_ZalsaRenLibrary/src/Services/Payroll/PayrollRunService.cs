/*
 * Drives a school's monthly pay run through its stages. GenerateAsync builds one entry per
 * employee who has a pay summary. SetEntryStatusAsync moves entries between Pending and Approved,
 * PayPeriodAsync pays approved balances as separate cash payments, and MarkPeriodPaidAsync checks
 * whether anything is still owed. The period's status is never set directly: each stage ends by
 * calling SyncPeriodStatusAsync, which recomputes it from the entries through DeriveStatus.
 * RecordAsync gives every audit row written by one call the same batch id and stamps it with the
 * acting user and source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Finance;

namespace ZalsaRen.Library.Services.Payroll;

public sealed class PayrollRunService : IPayrollRunService
{
  readonly IPayrollPeriodRepository _periods;
  readonly IPayrollEntryRepository _entries;
  readonly IEmployeePayProfileRepository _profiles;
  readonly IEmployeeRepository _employees;
  readonly ISalaryAdvanceRepository _advances;
  readonly IPayrollHistoryRepository _history;
  readonly ICashPaymentService _payments;

  public PayrollRunService(IPayrollPeriodRepository periods, IPayrollEntryRepository entries,
    IEmployeePayProfileRepository profiles, IEmployeeRepository employees,
    ISalaryAdvanceRepository advances, IPayrollHistoryRepository history,
    ICashPaymentService payments)
  {
    // Each dependency is checked once here, so the methods below use the repositories without null
    // checks.
    _periods = periods ?? throw new ArgumentNullException(nameof(periods));
    _entries = entries ?? throw new ArgumentNullException(nameof(entries));
    _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
    _employees = employees ?? throw new ArgumentNullException(nameof(employees));
    _advances = advances ?? throw new ArgumentNullException(nameof(advances));
    _history = history ?? throw new ArgumentNullException(nameof(history));
    _payments = payments ?? throw new ArgumentNullException(nameof(payments));
  }

  // Build (or rebuild) a period's entries from the master data.
  public async Task<PayrollRunResult> GenerateAsync(long schoolId, long periodId, PayrollActor actor,
    IProgress<PayrollRunProgress>? progress = null, CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(actor);
    // One id for the whole run, so pressing Generate twice can be told apart from two edits.
    string batchId = Guid.NewGuid().ToString();
    // The try covers everything after the batch id, so the advance refresh in the finally runs
    // whether generation returns, throws or is cancelled.
    try
    {
      // Clear the unpaid entries; the ones already paid against are kept.
      int keptPaid;
      (_, keptPaid) = await _entries.DeleteUnpaidByPeriodAsync(schoolId, periodId);

      // Anyone already on the period is left strictly alone.
      var existing = (await _entries.GetByPeriodAsync(schoolId, periodId)).Select(e => e.EmployeeId).ToHashSet();

      // Unpaid entries were deleted first, so the existing set holds only entries that survived
      // deletion. A second Generate therefore rebuilds everyone else and never duplicates a kept
      // entry.
      var employees = await _employees.GetBySchoolAsync(schoolId);
      // Advances bulk-read once per run so the per-entry lookup below is an in-memory dict hit,
      // not a database round trip.
      var advancesByEmployee = await _advances.GetOutstandingBySchoolAsync(schoolId);
      // These counters feed the result and the history note. If the delete reports 2 kept and 3
      // employees lack a profile among 10 with no kept entries, generated ends at 5 and the note
      // reads "5 generated, 2 kept (already paid against), 3 skipped with no pay profile".
      int generated = 0, noProfile = 0;
      for (int i = 0; i < employees.Count; i++)
      {
        // Cancellation is checked before each employee's writes. Entries inserted for earlier
        // employees stay in place, and the finally still refreshes advances.
        ct.ThrowIfCancellationRequested();
        var employee = employees[i];
        // Progress is reported before the skip checks, so kept and unprofiled employees are
        // counted too. The third of 40 employees reports (3, 40), and the last reports (40, 40).
        progress?.Report(new PayrollRunProgress(i + 1, employees.Count));
        if (existing.Contains(employee.Id)) continue;
        // The pay summary is read per employee, one round trip each, unlike the advances read once
        // above.
        var summary = await _profiles.GetPaySummaryAsync(schoolId, employee.Id);
        // No structure means nothing to pay, rather than a zero entry that would be approved by accident.
        if (summary is null || !summary.HasProfile)
        {
          noProfile++;
          continue;
        }
        // When the employee has no outstanding advances, TryGetValue leaves empAdvances at its
        // default value, and that is what the calculator receives.
        advancesByEmployee.TryGetValue(employee.Id, out var empAdvances);
        // All arithmetic lives in PayrollCalculator, so this service is reduced to "gather the inputs,
        // call it, and write the result".
        var computed = PayrollCalculator.Compute(summary, periodId, schoolId, employee.Id, empAdvances);
        // CreatedBy is stamped after the calculator runs. SetEntryStatusAsync compares against it
        // to refuse self-approval.
        computed.Entry.CreatedBy = actor.UserId;
        // Each employee's entry and lines are written by their own call, so a failure partway
        // through leaves the earlier employees' entries written.
        await _entries.InsertWithLinesAsync(schoolId, computed.Entry, computed.Lines);
        generated++;
      }

      // The status is re-derived from the rebuilt entries, so a regenerated period can move back
      // to Draft if any new entry is Pending.
      await SyncPeriodStatusAsync(schoolId, periodId, ct);
      await RecordAsync(schoolId, batchId, actor, new PayrollHistoryEntry
      {
        EventType = "RunGenerated",
        PayrollPeriodId = periodId,
        NewValue = generated.ToString(),
        Notes = $"{generated} generated, {keptPaid} kept (already paid against), {noProfile} skipped with no pay profile",
      });
      return new PayrollRunResult(generated, keptPaid, noProfile);
    }
    finally
    {
      // Always settle the advances, even when generation throws or is cancelled. Best-effort: a
      // settling failure must never mask the error from generation itself.
      try { await _advances.RefreshRecoveryStateAsync(schoolId); } catch { /* swallowed deliberately */ }
    }
  }

  // Review step between generate and pay: move entries Pending <-> Approved. Cancelling is
  // deliberately not reachable from here.
  public async Task<PayrollApprovalResult> SetEntryStatusAsync(long schoolId, long periodId,
    IReadOnlyCollection<long> entryIds, string status, PayrollActor actor,
    CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(entryIds);
    ArgumentNullException.ThrowIfNull(actor);
    // String equality here is ordinal and case-sensitive, so "approved" is refused along with any
    // other value.
    if (status != "Pending" && status != "Approved")
      throw new ArgumentException($"'{status}' is not a payroll entry status.", nameof(status));

    // An empty request returns before any read, so no batch, history or status sync happens.
    if (entryIds.Count == 0) return PayrollApprovalResult.Nothing;
    // The period's entries are read once, so an id that does not belong to this period is not
    // found and counts as skipped.
    var byId = (await _entries.GetByPeriodAsync(schoolId, periodId)).ToDictionary(e => e.EntryId);
    string batchId = Guid.NewGuid().ToString();
    var history = new List<PayrollHistoryEntry>();
    int moved = 0, selfRefused = 0, skipped = 0;
    foreach (var id in entryIds)
    {
      ct.ThrowIfCancellationRequested();
      if (!byId.TryGetValue(id, out var entry)) { skipped++; continue; }
      // Whether the move is allowed comes from the entry's own CanApprove or CanDisapprove flag as
      // loaded, not from a check made here.
      bool allowed = status == "Approved" ? entry.CanApprove : entry.CanDisapprove;
      if (!allowed) { skipped++; continue; }
      // Only approval by the creator is refused, and only when the actor has a user id. Actor 7
      // approving an entry with CreatedBy 7 adds to selfRefused, but disapproving it is allowed.
      if (status == "Approved" && actor.UserId is { } me && entry.CreatedBy == me)
      {
        selfRefused++;
        continue;
      }
      // The old status and net are captured before the update so the history row can show them.
      string before = entry.Status;
      long netBefore = entry.NetSalary;
      // A false return counts as skipped and writes no history row for that entry.
      if (!await _entries.UpdateStatusAsync(schoolId, id, status, null, null, actor.UserId)) { skipped++; continue; }
      history.Add(new PayrollHistoryEntry
      {
        EventType = status == "Approved" ? "EntryApproved" : "EntryDisapproved",
        EmployeeId = entry.EmployeeId,
        PayrollPeriodId = periodId,
        PayrollEntryId = id,
        Field = "Status",
        OldValue = before,
        NewValue = status,
        // The take itself, so the review trail shows what was being let through — or rescinded —
        // without a join back to the entry.
        Notes = $"Net {netBefore}",
      });
      moved++;
    }
    // All rows share this call's batch id and go out in one append.
    if (history.Count > 0) await RecordAsync(schoolId, batchId, actor, [.. history]);
    // The period status follows its entries; when nothing moved there is nothing to re-derive and
    // we do not write the period back needlessly.
    if (moved > 0) await SyncPeriodStatusAsync(schoolId, periodId, ct);
    // For example, five ids where three move, one was created by the actor and one is unknown give
    // (3, 1, 1).
    return new PayrollApprovalResult(moved, selfRefused, skipped);
  }

  // Stamp who is acting on every row, record the batch, then write. History is diagnostic — a failed
  // audit write must never undo the payroll change it describes.
  async Task RecordAsync(long schoolId, string batchId, PayrollActor actor,
    params PayrollHistoryEntry[] entries)
  {
    foreach (var e in entries)
    {
      // Stamping overwrites whatever the caller set on these fields. ChangedAt is read per row, so
      // rows in one batch can differ slightly in time.
      e.ChangedBy = actor.UserId;
      e.Source = actor.Source;
      e.BatchId = batchId;
      e.ChangedAt = DateTime.UtcNow;
    }
    try
    {
      await _history.AppendAsync(schoolId, entries);
    }
    catch
    {
      // The audit trail is best-effort only, so a failed history write is swallowed here. This
      // means the audit trail can have GAPS.
    }
  }

  // Re-derives a period's status from a freshly read copy of its entries rather than taking a
  // requested value.
  //   * Archived is final and never moved.
  //   * An unchanged status is not written back.
  public async Task<string?> SyncPeriodStatusAsync(long schoolId, long periodId,
    CancellationToken ct = default)
  {
    var period = await _periods.GetByIdAsync(schoolId, periodId);
    // Null tells callers the period is missing or Archived. Every other path returns the derived
    // status.
    if (period is null || period.Status == "Archived") return null;
    var entries = (await _entries.GetByPeriodAsync(schoolId, periodId)).ToList();
    var status = DeriveStatus(entries);
    // When the derived status matches the stored one, it is returned without an update.
    if (period.Status == status) return status;
    period.Status = status;
    // ApprovedAt is set once, the first time the period reaches Approved.
    if (status == "Approved")
      period.ApprovedAt ??= DateTime.UtcNow;
    // The whole period object is written back, with ApprovedAt carried along.
    await _periods.UpdateAsync(schoolId, period);
    return status;
  }

  // The whole rule in one place, deliberately a pure function so it can be checked without a
  // database. No entries is Draft rather than anything grander, so an empty period cannot be
  // approved.
  public static string DeriveStatus(IReadOnlyCollection<PayrollEntryDetailDto> entries)
  {
    if (entries.Count == 0) return "Draft";
    // A single Pending entry keeps the whole period at Draft.
    if (entries.Any(e => e.Status == "Pending")) return "Draft";
    // Fully settled means NOTHING still owes anyone — checking outstanding rather than a flag.
    if (entries.All(e => e.Outstanding <= 0)) return "Paid";
    return "Approved";
  }

  // Pay the run out through the finance module, one voucher per employee.
  /// <remarks>
  /// Deliberately NOT one bulk journal. Each entry goes through
  /// <see cref="ICashPaymentService.SaveAsync"/>, so each gets its own voucher linked to its entry.
  /// </remarks>
  public async Task<PayrollPayoutResult> PayPeriodAsync(
    long schoolId, long academicYearId, long periodId, PayrollPayoutRequest request,
    PayrollActor actor, IProgress<PayrollRunProgress>? progress = null,
    CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    var entries = (await _entries.GetByPeriodAsync(schoolId, periodId)).ToList();

    // Approved-but-not-fully-paid entries. Pending is withheld until the review step has
    // been done; an already-paid entry is never paid twice.
    var wanted = request.EntryIds;
    // A null EntryIds means every entry. Of four entries (Pending; Approved owing 0; Approved
    // owing 300; Approved owing 1200), only the last two are paid.
    var payable = entries.Where(e =>
      e.Status == "Approved" &&
      e.Outstanding > 0 &&
      (wanted is null || wanted.Contains(e.EntryId))).ToList();

    var problems = new List<PayrollPayoutProblem>();
    int paid = 0;
    long total = 0;
    int done = 0;
    foreach (var entry in payable)
    {
      // If cancelled between payments, earlier saved payments stay in place and the status sync at
      // the end does not run.
      ct.ThrowIfCancellationRequested();
      var result = await _payments.SaveAsync(schoolId, academicYearId, new CashPaymentRequest
      {
        ExpenseAccountId = request.ExpenseAccountId,
        CashAccountId = request.CashAccountId,
        // Paying the OUTSTANDING amount rather than NetSalary is what lets one entry be
        // paid across several vouchers: each pays the balance left after the ones before it.
        Amount = entry.Outstanding,
        TransactionDate = request.TransactionDate,
        TransactionDetails = request.TransactionDetails,
        PaymentType = "Salary",
        EmployeeId = entry.EmployeeId,
        PayrollEntryId = entry.EntryId,
      }, ct);

      // Total adds the Outstanding read before the loop. A refused payment is recorded with its
      // reason and does not stop the remaining entries.
      if (result.Saved) { paid++; total += entry.Outstanding; }
      else problems.Add(new PayrollPayoutProblem(entry.EntryId, entry.EmployeeName, entry.Outstanding,
        result.Refusal));

      // Progress counts refused entries as well as paid ones.
      progress?.Report(new PayrollRunProgress(++done, payable.Count));
    }

    // Folded into the period rather than left to the caller to remember: the status is derived
    // from the entries, and a derived value nothing re-reads is just wrong.
    string? status = await SyncPeriodStatusAsync(schoolId, periodId, ct);
    return new PayrollPayoutResult(paid, total, problems, status);
  }

  // Settle a period from the vouchers actually linked to its entries.
  /// <remarks>
  /// <b>Partial payouts settle correctly.</b> The test is outstanding balance, not the existence of a
  /// voucher, so a run paid in tranches stays open until the last entry is fully paid.
  /// </remarks>
  public async Task<PayrollSettlementResult> MarkPeriodPaidAsync(long schoolId, long periodId,
    CancellationToken ct = default)
  {
    // This first read is used only for the entry ids to refresh.
    var entries = (await _entries.GetByPeriodAsync(schoolId, periodId)).ToList();

    // Re-derive every entry's payment state before reading, so the outstanding figures are current.
    foreach (var e in entries)
    {
      ct.ThrowIfCancellationRequested();
      // Entries are refreshed one at a time, each with its own call.
      await _entries.RefreshPaymentStateAsync(schoolId, e.EntryId);
    }
    // The period is read again so Outstanding reflects the refreshed payment state.
    var refreshed = (await _entries.GetByPeriodAsync(schoolId, periodId)).ToList();

    // By BALANCE, not count: an entry half paid after a tranche is still owed, and settling it here
    // would stop the next tranche ever being offered.
    var unsettled = refreshed.Where(e => e.Outstanding > 0).ToList();
    // For three entries owing 0, 400 and 100, this returns (false, 2, 3, 500) with the two owing
    // entries, and the period status is left untouched.
    if (unsettled.Count > 0)
      return new PayrollSettlementResult(false, unsettled.Count, refreshed.Count,
        unsettled.Sum(e => e.Outstanding), unsettled);

    // Fully settled. SyncPeriodStatusAsync derives Paid from the same outstanding test rather than
    // writing it.
    await SyncPeriodStatusAsync(schoolId, periodId, ct);
    return new PayrollSettlementResult(true, 0, refreshed.Count, 0, Array.Empty<PayrollEntryDetailDto>());
  }
}
