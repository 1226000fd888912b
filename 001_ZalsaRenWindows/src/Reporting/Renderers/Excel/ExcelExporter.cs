/*
 * Turns a compiled report template into a ClosedXML workbook with one worksheet per document.
 * Export checks that the design has a flow, then WriteSheet lays each sheet out from top to
 * bottom. It reserves three rows for the heading band, then writes each group's optional label,
 * header row, body rows and optional totals row, followed by a blank spacer row. Columns builds
 * static and dynamic columns as SheetColumn closures that are evaluated for each row. List,
 * Evaluate and Render wrap expression evaluation so that a failing binding gives empty output
 * instead of an exception, and SheetName keeps names valid and unique across a set shared by every
 * sheet.
 */
using System.Globalization;
using ClosedXML.Excel;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Renderers.Excel;

/// <summary>
/// An editable spreadsheet copy of a list or a statement report — the same compiled template that drives
/// the printed report and PDF, emitted as a proper table so the file can be filtered, grouped and summed
/// by the user. Only designs with a flow offer this format.
/// <para>
/// Each sheet carries the running title block, the <c>groupBy</c> subheading above each group's columns,
/// the header row, body rows and footer — including dynamic columns — evaluated from the same bindings
/// as the printed report, so every number, every totals row and every currency format matches.
/// </para>
/// One worksheet per document, named from the report title.
/// </summary>
public static class ExcelExporter
{
    /// <summary>True when the design has a table to export.</summary>
    public static bool CanExport(CompiledTemplate template) => template.Template.Flow is not null
        && template.Flow is not null;

    /// <summary>
    /// Writes <paramref name="documents"/> — one per entity the report was opened for — to the workbook
    /// at <paramref name="path"/>. Throws for designs without a table.
    /// </summary>
    public static void Export(CompiledTemplate template, IReadOnlyList<object> documents,
        ReportContext context, string path)
    {
        // Both the design's flow and its compiled bindings must exist, because WriteSheet
        // dereferences each of them with the null-forgiving operator.
        if (!CanExport(template))
        {
            throw new InvalidOperationException("Only lists and statements can be exported to a spreadsheet.");
        }

        using var workbook = new XLWorkbook();
        // One set is shared by every WriteSheet call so that sheet names stay unique across the
        // workbook; the case-insensitive comparer treats "Fees" and "fees" as the same name.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var theme = ReportTheme.Resolve(template.Template.Theme, context.SchoolTheme);
        foreach (var document in documents)
        {
            WriteSheet(workbook, template, document, context, theme, names);
        }
        // An empty document list would otherwise leave a workbook with no sheets, so a bare
        // "Report" sheet is added to make sure a file is still written.
        if (workbook.Worksheets.Count == 0)
        {
            workbook.Worksheets.Add("Report");
        }

        // Creates the target folder first, so saving to a folder that does not exist yet still
        // works; GetFullPath lets a relative path resolve to a real directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// A materialised column. Everything about a column — its header, cell text, optional value,
    /// optional footer, number format and alignment — lives on this single record so the cell-writing
    /// loop can read it directly.
    /// </summary>
    /// <remarks>
    /// Every column carries a <see cref="Text"/> closure; a column with a <see cref="Value"/> closure
    /// writes the typed value instead. <see cref="NumberFormat"/> blank means "leave the cell's format
    /// alone" — numeric writes don't auto-format, so this is the only thing keeping a number from
    /// rendering as General.
    /// </remarks>
    private sealed record SheetColumn(
        string Header,
        Func<ValueScope, string>? Text,
        Func<ValueScope, object?>? Value,
        string NumberFormat,
        HorizontalAlign Align,
        Func<string>? Footer);

    private static void WriteSheet(XLWorkbook workbook, CompiledTemplate template, object document,
        ReportContext context, ReportTheme theme, HashSet<string> names)
    {
        var flow = template.Template.Flow!;
        var bindings = template.Flow!;
        var table = flow.Table;
        var tableBindings = template.BindingsFor(table);
        var evaluator = new ExpressionEvaluator(context);
        // A spreadsheet has no pages or copies, so these names are fixed to a blank copy and page
        // 1 of 1; templates that refer to them still get a value.
        var documentScope = new ValueScope(ValueScope.ForDocument(document, context.Info))
            .Define("Copy", string.Empty).Define("PageNumber", 1).Define("PageCount", 1);
        var school = Render(bindings.RunningSchool, documentScope, evaluator);
        var runningTitle = Render(bindings.RunningTitle, documentScope, evaluator);

        // Falls back to the template's own name when the running title renders empty, for example
        // when its binding is missing or fails.
        var title = runningTitle.Length > 0 ? runningTitle : template.Template.Name;
        var sheet = workbook.Worksheets.Add(SheetName(title, names));

        var headerColor = Hex(theme.Color("@primary", SKColors.SteelBlue));
        var keepTogetherColor = Hex(theme.Color("@primary-light", SKColors.LightSteelBlue));
        var groups = List(bindings.Groups, documentScope, evaluator);
        // Starts as the static column count, at least 1, and grows below when dynamic columns make
        // a group wider; the heading band and column sizing use the final value.
        var width = Math.Max(1, table.Columns.Count);
        const int metadata = 3;

        // Rows 1 to 3 are only reserved here and filled after the loop, because the merged heading
        // width is known only once every group's columns have been built.
        var row = 1;
        var bandRow = row;
        row += metadata;
        int? headerRow = null;
        int? lastBodyRow = null;
        var groupsWithRows = 0;
        // Each group gets its own columns, because headers and dynamic columns can depend on the
        // group value that is bound into the scope.
        for (var index = 0; index < groups.Count; index++)
        {
            var scope = new ValueScope(documentScope)
                .Define(flow.GroupName, groups[index])
                .Define("Continued", false)
                .Define("GroupNumber", index + 1)
                .Define("GroupCount", groups.Count);
            var columns = Columns(table, tableBindings, scope, evaluator);
            width = Math.Max(width, columns.Count);
            // Counts every group processed, so the freeze-and-filter step below runs only when
            // there is exactly one group.
            groupsWithRows++;

            if (bindings.GroupLabel is not null)
            {
                var label = sheet.Range(row, 1, row, Math.Max(1, columns.Count));
                label.Merge();
                label.FirstCell().Value = Render(bindings.GroupLabel, scope, evaluator);
                label.Style.Font.Bold = true;
                label.Style.Font.FontSize = 11;
                label.Style.Fill.BackgroundColor = XLColor.FromHtml(keepTogetherColor);
                row++;
            }

            // Only the first group's header row is remembered; it is the row frozen when the sheet
            // has a single group.
            headerRow ??= row;
            for (var index2 = 0; index2 < columns.Count; index2++)
            {
                var cell = sheet.Cell(row, index2 + 1);
                cell.Value = columns[index2].Header;
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(headerColor);
                cell.Style.Alignment.Horizontal = Align(columns[index2].Align);
                cell.Style.Alignment.WrapText = true;
            }
            row++;

            var rows = List(tableBindings.Expression, scope, evaluator);
            for (var r = 0; r < rows.Count; r++)
            {
                var rowScope = new ValueScope(scope).Define(table.ItemName, rows[r])
                    .Define("RowNumber", r + 1);
                for (var c = 0; c < columns.Count; c++)
                {
                    var cell = sheet.Cell(row, c + 1);
                    var column = columns[c];
                    // A column with a typed value writes a number, date or boolean that sorts and
                    // sums. A column without one writes its rendered text and never gets a number
                    // format.
                    if (column.Value is { } valueEval)
                    {
                        SetValue(cell, valueEval(rowScope));
                        if (column.NumberFormat is { Length: > 0 } numberFormat)
                        {
                            cell.Style.NumberFormat.Format = numberFormat;
                        }
                    }
                    else
                    {
                        cell.Value = column.Text!(rowScope);
                    }
                    cell.Style.Alignment.Horizontal = Align(column.Align);
                }
                lastBodyRow = row;
                row++;
            }

            // The totals row appears only if at least one column has a footer. Every cell in that
            // row is bolded and given a top border, including cells of columns without a footer.
            if (columns.Any(c => c.Footer is not null))
            {
                for (var c = 0; c < columns.Count; c++)
                {
                    var cell = sheet.Cell(row, c + 1);
                    if (columns[c].Footer is { } footerEval)
                    {
                        var text = footerEval();
                        // Example: a footer that renders "1,234.50" is stored as the number 1234.5
                        // with the column's format. A footer such as "Total" stays text.
                        if (TryNumber(text, out var number))
                        {
                            cell.Value = number;
                            // The column's own format, so a totals row shows the same currency as
                            // the body rows above it.
                            if (columns[c].NumberFormat is { Length: > 0 } footerFormat)
                            {
                                cell.Style.NumberFormat.Format = footerFormat;
                            }
                        }
                        else
                        {
                            cell.Value = text;
                        }
                    }
                    cell.Style.Font.Bold = true;
                    cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                    cell.Style.Alignment.Horizontal = Align(columns[c].Align);
                }
                row++;
            }
            // Leaves one blank row between groups.
            row++;
        }

        var info = context.Info;
        Heading(sheet, bandRow, width, school, size: 14, bold: true, color: headerColor);
        Heading(sheet, bandRow + 1, width, runningTitle, size: 12, bold: true, color: null);
        // The Footer_PrintedOn and Footer_By strings are looked up in the report's language; the
        // "by" part is left out when PrintedBy is blank.
        Heading(sheet, bandRow + 2, width,
            $"{context.Strings.Get("Footer_PrintedOn", info.Language)} {info.PrintedOn:dd/MM/yyyy HH:mm}"
            + (string.IsNullOrWhiteSpace(info.PrintedBy) ? string.Empty
                : " " + context.Strings.Get("Footer_By", info.Language) + " " + info.PrintedBy),
            size: 9, bold: false, color: "#64748B");

        // Freeze the column header and filter the body only when there is a single table to freeze
        // against; a grouped flow has several, each with its own.
        if (groupsWithRows == 1 && headerRow is { } freeze)
        {
            sheet.SheetView.FreezeRows(freeze);
            // The filter needs at least one body row below the header. Example: header on row 5
            // and body on rows 6 to 7 gives a filter over rows 5 to 7 and freezes rows 1 to 5.
            if (lastBodyRow is { } last && last > freeze)
            {
                sheet.Range(freeze, 1, last, width).SetAutoFilter();
            }
        }

        sheet.Columns(1, width).AdjustToContents(5, 60);
    }

    private static List<SheetColumn> Columns(TableElement table, CompiledTemplate.Bindings bindings,
        ValueScope groupScope, ExpressionEvaluator evaluator)
    {
        var result = new List<SheetColumn>();
        var columnBindings = bindings.Columns ?? new List<CompiledTemplate.ColumnBindings>();
        // Layout columns and their compiled bindings are paired by position, and any extra entries
        // in the longer list are ignored.
        for (var position = 0; position < table.Columns.Count && position < columnBindings.Count; position++)
        {
            var column = table.Columns[position];
            var binding = columnBindings[position];
            // Header and footer render against the group scope, while cell and value closures
            // receive each row's scope when they are called. The footer closure runs only when the
            // totals row is written.
            result.Add(new SheetColumn(
                Render(binding.Header, groupScope, evaluator),
                rowScope => Render(binding.Cell, rowScope, evaluator),
                binding.Value is { } value ? rowScope => Evaluate(value, rowScope, evaluator) : null,
                column.NumberFormat,
                column.Align,
                binding.Footer is { } footer ? () => Render(footer, groupScope, evaluator) : null));
        }

        // Without both a dynamic definition and its bindings, only the static columns are
        // returned.
        if (table.Dynamic is not { } definition || bindings.Dynamic is not { } dynamic)
        {
            return result;
        }

        // The dynamic source is evaluated once per group, and each item it yields becomes one
        // column.
        var dynamicItems = List(dynamic.Source, groupScope, evaluator);
        var dynamicColumns = new List<SheetColumn>(dynamicItems.Count);
        for (var index = 0; index < dynamicItems.Count; index++)
        {
            var item = dynamicItems[index];
            var cellIndex = index;
            // Cell adds the current dynamic item to a scope. Metric also evaluates the cells list
            // again for every row and binds one entry under the cell name, or null when the list
            // is too short.
            ValueScope Cell(ValueScope parent) => new ValueScope(parent).Define(definition.ItemName, item);
            ValueScope Metric(ValueScope rowScope)
            {
                var cells = List(dynamic.Cells, rowScope, evaluator);
                return Cell(rowScope).Define(definition.CellName,
                    cellIndex < cells.Count ? cells[cellIndex] : null);
            }
            dynamicColumns.Add(new SheetColumn(
                Render(dynamic.Header, Cell(groupScope), evaluator),
                rowScope => Render(dynamic.Cell, Metric(rowScope), evaluator),
                dynamic.Value is { } value ? rowScope => Evaluate(value, Metric(rowScope), evaluator) : null,
                definition.NumberFormat,
                definition.Align,
                dynamic.Footer is { } footer ? () => Render(footer, Cell(groupScope), evaluator) : null));
        }

        // The insertion point is clamped to the static columns. With 5 static columns, InsertAfter
        // 2 places the dynamic columns after the second column, -1 places them first and 9 places
        // them last.
        result.InsertRange(Math.Clamp(definition.InsertAfter, 0, result.Count), dynamicColumns);
        return result;
    }

    private static void Heading(IXLWorksheet sheet, int row, int width, string text, double size, bool bold, string? color)
    {
        // Merges across the sheet's full width and writes into the first cell, which is the cell a
        // merged range displays.
        var range = sheet.Range(row, 1, row, Math.Max(1, width));
        range.Merge();
        range.FirstCell().Value = text;
        range.Style.Font.FontSize = size;
        range.Style.Font.Bold = bold;
        if (color is not null)
        {
            range.Style.Font.FontColor = XLColor.FromHtml(color);
        }
    }

    /// <summary>Numbers and booleans keep their type so the file sorts and sums; everything else is text.</summary>
    private static void SetValue(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                cell.Value = Blank.Value;
                break;
            case decimal number:
                // Spreadsheet numbers are doubles, so a decimal is converted and may lose digits
                // beyond double precision.
                cell.Value = (double)number;
                break;
            case double number:
                cell.Value = number;
                break;
            case float number:
                cell.Value = number;
                break;
            case int number:
                cell.Value = number;
                break;
            case long number:
                cell.Value = number;
                break;
            case DateTime date:
                cell.Value = date;
                break;
            case bool flag:
                cell.Value = flag;
                break;
            default:
                // Any other type is written as text using the invariant culture, so the result
                // does not depend on the machine's regional settings.
                cell.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// A footer is rendered as text, so a totals amount reaches the sheet as a string. This reads it back
    /// as a number so the totals row sums and sorts. Whitespace, including no-break spaces, is ignored;
    /// digits, separators and a minus sign are the only characters accepted, so nothing else in a footer
    /// is ever mistaken for an amount.
    /// </summary>
    internal static bool TryNumber(string text, out double number)
    {
        var compact = new string(text.Where(ch => !char.IsWhiteSpace(ch)
            && ch is not (char)8239 && ch is not (char)160).ToArray());
        if (compact.Length > 0 && compact.All(ch => char.IsDigit(ch) || ch is ',' or '.' or '-'))
        {
            // Amounts are whole or carry two decimals. Grouped text uses commas, so a separator
            // followed by one or two digits and ending the text is the decimal point.
            var decimalPoint = compact.LastIndexOfAny([',', '.']);
            // -1 means no separator. Example: in "1,234.56" the last separator is at index 5 of 8
            // characters, so there are 2 decimals and the text becomes "1234.56".
            var decimals = decimalPoint < 0 ? -1 : compact.Length - decimalPoint - 1;
            // With 3 trailing digits the separator is taken as grouping. "1.234" becomes "1234",
            // "-12,5" becomes "-12.5", and a lone "-" passes the character check but then fails to
            // parse.
            var normalised = decimals is 1 or 2
                ? compact[..decimalPoint].Replace(",", "").Replace(".", "") + "." + compact[(decimalPoint + 1)..]
                : compact.Replace(",", "").Replace(".", "");
            return double.TryParse(normalised, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
        number = 0;
        return false;
    }

    private static IReadOnlyList<object> List(CompiledExpression? expression, ValueScope scope,
        ExpressionEvaluator evaluator)
    {
        if (expression is null)
        {
            return Array.Empty<object>();
        }
        try
        {
            var value = expression.Evaluate(scope, evaluator);
            // A string is enumerable but is excluded, so a text value gives an empty list instead
            // of one item per character. Any other non-list value also gives an empty list.
            return value is System.Collections.IEnumerable items and not string
                ? items.Cast<object>().ToList()
                : new List<object>();
        }
        catch (ExpressionException)
        {
            // A failing binding gives no items, so a broken expression produces a sheet with no
            // rows instead of stopping the export.
            return Array.Empty<object>();
        }
    }

    private static object? Evaluate(CompiledExpression expression, ValueScope scope, ExpressionEvaluator evaluator)
    {
        try
        {
            return expression.Evaluate(scope, evaluator);
        }
        catch (ExpressionException)
        {
            // A null result is written as a blank cell by SetValue.
            return null;
        }
    }

    private static string Render(TextTemplate? text, ValueScope scope, ExpressionEvaluator evaluator)
    {
        if (text is null)
        {
            return string.Empty;
        }
        try
        {
            return text.Render(scope, evaluator);
        }
        catch (ExpressionException)
        {
            // A failing template renders as empty text, which leaves the cell blank.
            return string.Empty;
        }
    }

    private static XLAlignmentHorizontalValues Align(HorizontalAlign align) => align switch
    {
        HorizontalAlign.Center => XLAlignmentHorizontalValues.Center,
        HorizontalAlign.Right => XLAlignmentHorizontalValues.Right,
        _ => XLAlignmentHorizontalValues.Left
    };

    /// <summary>
    /// Alpha is dropped, giving the #RRGGBB form that XLColor.FromHtml reads.
    /// </summary>
    private static string Hex(SKColor color) => $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    /// <summary>Worksheet names are limited to 31 characters and forbid a handful of characters.</summary>
    internal static string SheetName(string title, HashSet<string> used)
    {
        // Removes the characters a worksheet name cannot contain, plus leading and trailing
        // apostrophes, which are also rejected at the ends of a name.
        var safe = new string(title.Where(ch => ch is not ('*' or '?' or ':' or '\\' or '/' or '[' or ']')).ToArray()).Trim().Trim('\'');
        if (safe.Length == 0)
        {
            safe = "Report";
        }
        if (safe.Length > 31)
        {
            safe = safe[..31].TrimEnd();
        }
        var candidate = safe;
        var suffix = 2;
        while (!used.Add(candidate))
        {
            var marker = $" ({suffix})";
            // The base is shortened so that the name with its suffix still fits in 31 characters.
            // A 31-character duplicate becomes its first 27 characters plus " (2)", then " (3)",
            // and so on until the name is unused.
            candidate = (safe.Length + marker.Length <= 31 ? safe : safe[..(31 - marker.Length)]) + marker;
            suffix++;
        }
        return candidate;
    }
}
