using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Generates a per-class student report (<c>ListeEleve</c> / <c>ListeEleveGroupe</c> /
/// <c>ListeElevePresence</c> — one page per class that has students) for a chosen
/// set of classes, handing the concatenated pages to the reports window.
/// </summary>
public interface IClassBatchReportService
{
    /// <summary>
    /// The class-scoped student reports offered by the Class Management grid's
    /// selection window, in display order.
    /// </summary>
    IReadOnlyList<(string Code, string TitleKey, string TitleDefault)> AvailableReports { get; }

    /// <summary>
    /// Builds the selected report for <paramref name="classes"/> and shows the result
    /// in the read-only preview window.
    /// </summary>
    Task PreviewAsync(string reportCode, IReadOnlyList<ClassReportTarget> classes);
}
