/*
 * Checks the parsed workbook without touching the database. A schools sheet with at least one row
 * must exist, its first row's Id must equal the template's SchoolId, and no sheet with an Id
 * column may repeat an Id. A missing or empty schools sheet stops at the first error, while the
 * other checks collect every error into one ValidationResult.
 */
using System;

namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Pre-flight checks over the parsed workbook. Run BEFORE opening a transaction so failures
/// surface early without writing partial data.
/// </summary>
public sealed class ImportValidationService
{
    public ValidationResult Validate(DemoSchoolTemplate template, IReadOnlyDictionary<string, WorkbookSheet> sheets)
    {
        var result = new ValidationResult();

        if (!sheets.TryGetValue("schools", out WorkbookSheet? schools))
        {
            result.AddError("Workbook is missing the required 'schools' sheet.");
            return result;
        }

        if (schools.Rows.Count == 0)
        {
            result.AddError("'schools' sheet contains no data rows.");
            return result;
        }

        // The Id of the first school row must match the template's SchoolId.
        var firstRow = schools.Rows[0];
        if (!firstRow.TryGetValue("Id", out var rawId) || rawId is null)
        {
            result.AddError("'schools' sheet has no 'Id' column in the first row.");
        }
        else
        {
            // The cell usually arrives as a double, so 101.0 converts to 101 for the comparison.
            long actualId = Convert.ToInt64(rawId);
            if (actualId != template.SchoolId)
            {
                result.AddError(
                    $"Workbook SchoolId={actualId} does not match expected template SchoolId={template.SchoolId}.");
            }
        }

        // Best-effort duplicate detection on each sheet that declares an 'Id' column.
        foreach (var (sheetName, sheet) in sheets)
        {
            if (!sheet.Headers.Any(h => string.Equals(h, "Id", StringComparison.OrdinalIgnoreCase)))
                continue;

            // Ids are compared as text, so a numeric 5 and the string "5" both become the key 5
            // and count as duplicates.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < sheet.Rows.Count; i++)
            {
                if (!sheet.Rows[i].TryGetValue("Id", out var v)) continue;
                // Rows with a blank Id are not checked.
                if (v is null) continue;
                string key = Convert.ToString(v) ?? string.Empty;
                // i + 2 turns the zero-based row index into a worksheet row number, counting the
                // header as row 1.
                if (!seen.Add(key))
                    result.AddError($"Sheet '{sheetName}' contains duplicate primary key Id='{key}' at row {i + 2}.");
            }
        }

        return result;
    }
}
