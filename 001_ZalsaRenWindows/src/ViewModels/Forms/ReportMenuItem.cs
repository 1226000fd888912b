/*
 * Pairs a report code with its display name for a menu.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

public record ReportMenuItem(string Code, string Name);
