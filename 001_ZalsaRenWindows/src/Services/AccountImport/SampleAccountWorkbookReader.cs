/*
 * Turns each worksheet of the accounts workbook into one sheet of account rows, reading top to
 * bottom. A worksheet is kept only when B1 names an account type, row 4 has an AccountCode header
 * and at least one data row passes the filters. Any other worksheet is skipped without raising an
 * error. Sheets are returned in workbook order, and the workbook stays open only while Read runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace ZalsaRen.Windows.Services.AccountImport;

/// <summary>
/// Reads the standard accounts workbook: one sheet per account type, the account type in B1, a note in B2 and a
/// header row 4 (AccountCode / AccountNameEn / AccountNameFr), with data from row 5. Columns are found by their
/// header text rather than by position, so their order in the file is free.
/// </summary>
public sealed class SampleAccountWorkbookReader
{
    /// <summary>
    /// These are one-based row numbers, as ClosedXML uses them, and both the account type and the
    /// note are read from column 2.
    /// </summary>
    private const int AccountTypeRow = 1;
    private const int NoteRow = 2;
    private const int HeaderRow = 4;
    private const int FirstDataRow = 5;

    /// <exception cref="FileNotFoundException">If <paramref name="filePath"/> does not exist.</exception>
    public List<SampleAccountSheet> Read(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Standard accounts workbook not found: " + filePath, filePath);
        }

        // Disposed when Read returns, after every value needed has been copied out as a string.
        using var wb = new XLWorkbook(filePath);
        var sheets = new List<SampleAccountSheet>();

        foreach (IXLWorksheet ws in wb.Worksheets)
        {
            var accountType = ws.Cell(AccountTypeRow, 2).GetString().Trim();
            if (string.IsNullOrWhiteSpace(accountType))
            {
                continue;
            }

            // The header row is matched by name (case-insensitive), so the column order inside the file is free.
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (IXLCell cell in ws.Row(HeaderRow).CellsUsed())
            {
                var title = cell.GetString().Trim();
                if (!string.IsNullOrWhiteSpace(title))
                {
                    // If a header title appears twice, the later cell overwrites the earlier one,
                    // so the rightmost column with that title is used.
                    columns[title] = cell.Address.ColumnNumber;
                }
            }

            if (!columns.TryGetValue("AccountCode", out var codeCol))
            {
                continue; // not an accounts sheet
            }

            // A missing name column leaves its number at 0. The checks below treat 0 as absent,
            // because real column numbers start at 1.
            columns.TryGetValue("AccountNameEn", out var nameEnCol);
            columns.TryGetValue("AccountNameFr", out var nameFrCol);

            var rows = new List<SampleAccountRow>();
            // Scans down until the first blank code cell, so one blank row ends the sheet even if
            // accounts follow it.
            for (var r = FirstDataRow; ; r++)
            {
                var rawCode = ws.Cell(r, codeCol).GetString().Trim();
                if (string.IsNullOrWhiteSpace(rawCode))
                {
                    break;
                }

                if (!int.TryParse(rawCode, out var code))
                {
                    continue; // stray text in the code column (totals, comments) - not an account
                }

                var nameEn = nameEnCol > 0 ? ws.Cell(r, nameEnCol).GetString().Trim() : string.Empty;
                var nameFr = nameFrCol > 0 ? ws.Cell(r, nameFrCol).GetString().Trim() : string.Empty;
                // A row needs a numeric code and at least one name, so for example code 4110 with
                // both name cells blank is dropped.
                if (string.IsNullOrWhiteSpace(nameEn) && string.IsNullOrWhiteSpace(nameFr))
                {
                    continue;
                }

                rows.Add(new SampleAccountRow {AccountCode = code, NameEn = nameEn, NameFr = nameFr});
            }

            // A worksheet whose headers match but which yields no usable rows is left out rather
            // than returned empty.
            if (rows.Count == 0)
            {
                continue;
            }

            sheets.Add(new SampleAccountSheet
            {
                AccountType = accountType,
                Note = ws.Cell(NoteRow, 2).GetString().Trim(),
                Accounts = rows
            });
        }

        return sheets;
    }
}
