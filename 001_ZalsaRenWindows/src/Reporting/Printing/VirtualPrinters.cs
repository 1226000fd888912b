/*
 * Decides whether a printer writes a file by a case-insensitive substring search, trying the
 * driver name against one list and then the queue name against another.
 */
using System;
using System.Linq;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// The printers whose jobs go to a FILE and not to paper, recognised by their
/// driver name or, for those whose driver will not say, by their queue name.
/// </summary>
public static class VirtualPrinters
{
    public static bool WritesAFile(string? driverName, string? queueName) =>
        Matches(driverName, Drivers) || Matches(queueName, Names);

    /// <summary>
    /// Null or empty values never match. Any containment counts, so a queue named "Office Fax"
    /// matches the "Fax" entry whatever its driver.
    /// </summary>
    private static bool Matches(string? value, string[] against) =>
        !string.IsNullOrEmpty(value) && against.Any(a => value.Contains(a, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] Drivers =
    {
        "Microsoft Print To PDF",
        "Microsoft XPS Document Writer",
        "Microsoft Shared Fax Driver",
        "Send To Microsoft OneNote",
        "Microsoft Software Printer Driver",
    };

    private static readonly string[] Names =
    {
        "Microsoft Print to PDF",
        "Microsoft XPS Document Writer",
        "Fax",
        "OneNote",
        "Adobe PDF",
    };
}
