/*
 * Holds one read-back template sheet: the constructor stores the name and the three lists as
 * given, and get-only properties expose them.
 */
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.StudentImport;

/// <summary>One sheet of the import template, as read back for the form — column names exactly
/// as written (withheld marks keep their stored name), every data row with its native
/// cells, and the title-block lines the old tab never had.</summary>
public sealed partial class StudentTemplateSheet
{
    public StudentTemplateSheet() { }

    /// <summary>
    /// The lists are kept by reference, not copied, so any later change the caller makes to them
    /// shows through the sheet.
    /// </summary>
    public StudentTemplateSheet(string name, List<string> columns, List<StudentTemplateRow> rows,
        List<string> infoLines)
    {
        Name = name;
        Columns = columns;
        Rows = rows;
        InfoLines = infoLines;
    }

    public string Name { get; }

    /// <summary>Headers in column order, native cells.</summary>
    public List<string> Columns { get; }

    public List<StudentTemplateRow> Rows { get; }

    /// <summary>The writer's title block, in write order, with trailing empty lines dropped.</summary>
    public List<string> InfoLines { get; }
}
