/*
 * Carries the outcome of applying one mark-sheet file. It holds either a refusal reason with row
 * errors and blocked students, or counts of cells written and left unchanged under a shared batch
 * id. Applied is true only when Refusal is None, and Refuse builds the refused form with zero
 * counts and empty lists.
 */
using System;
using System.Collections.Generic;

namespace ZalsaRen.Library.Services.MarkSheets;

/// <summary>
/// What applying a mark-sheet file did.
/// </summary>
/// <param name="Refusal">Why nothing was applied.</param>
/// <param name="Written">Cells that changed.</param>
/// <param name="Unchanged">Cells that already held the file's value.</param>
/// <param name="BatchId">The id this application's cells carry; empty when the file was refused.</param>
/// <param name="RowErrors">Rows the workbook was refused for.</param>
/// <param name="BlockedStudents">Students whose marks could not be written.</param>
public sealed record MarkSheetImportResult(
  // None on a successful application.
  MarkSheetRefusal Refusal,
  // Cells that changed.
  int Written,
  // Cells that already held the file's value.
  int Unchanged,
  // The shared batch id, or empty when refused.
  string? BatchId,
  // Rows the workbook check refused.
  IReadOnlyList<MarkSheetRowError> RowErrors,
  // Students whose marks could not be written.
  IReadOnlyList<string> BlockedStudents,
  // Cells refused by the mark-range guard — 0 when every cell got through.
  int RefusedMarks = 0,
  // The moment the sheet reached Closed, when this application closed it.
  DateTime? ClosedAt = null)
{
  // True when nothing refused the application.
  public bool Applied => Refusal == MarkSheetRefusal.None;

  /// <summary>
  /// Null lists become empty lists, BatchId becomes an empty string, RefusedMarks is 0 and ClosedAt
  /// is null, so callers can enumerate the result without null checks.
  /// </summary>
  public static MarkSheetImportResult Refuse(
    MarkSheetRefusal why,
    IReadOnlyList<MarkSheetRowError>? rows = null,
    IReadOnlyList<string>? blocked = null) => new(why, 0, 0, string.Empty, rows ?? [], blocked ?? []);
}
