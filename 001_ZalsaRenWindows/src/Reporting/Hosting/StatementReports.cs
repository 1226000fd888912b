/*
 * Previews the income, expenditure and combined statements through the report engine, and shapes
 * raw lines for them: ByMonth groups lines into calendar months, and Summarise totals them per day
 * and account head for the summary version. Each preview method first asks the IReportRunner to
 * prepare the report type. It stops with false when nothing comes back. Otherwise it builds one
 * document carrying the prepared school, a localized title, the academic year and the period, and
 * hands it to Preview. PreviewSampleAsync follows the same path with sample data and a chosen
 * design file, but throws instead of returning false.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>Printing the income &amp; expenditure statements from the report engine.</summary>
public static class StatementReports
{
    /// <summary>The report type codes of the statements.</summary>
    public const string IncomeReportTypeCode = "IncomeStatement";
    public const string ExpenditureReportTypeCode = "ExpenditureStatement";

    /// <summary>The combined income and expenditure statement – both sections in the one document.</summary>
    public const string CombinedReportTypeCode = "IncomeExpenditureStatement";

    /// <summary>Whether <paramref name="reportTypeCode" /> is one of ours.</summary>
    internal static bool IsStatement(string? reportTypeCode) => reportTypeCode is IncomeReportTypeCode or ExpenditureReportTypeCode or CombinedReportTypeCode;

    /// <summary>
    /// Previews the income or expenditure statement for the period; false when the report could not be prepared.
    /// </summary>
    public static async Task<bool> PreviewAsync(
        IServiceProvider services,
        bool income,
        IReadOnlyList<StatementMonth> months,
        string period,
        bool summarised = false)
    {
        // The type code chosen here decides which design the runner prepares, so income and
        // expenditure each get their own report.
        var reportTypeCode = income ? IncomeReportTypeCode : ExpenditureReportTypeCode;
        var runner = services.GetRequiredService<IReportRunner>();

        var context = await runner.PrepareAsync(reportTypeCode);
        // A null context means the report could not be prepared; nothing is previewed and the
        // caller gets false.
        if (context is null)
        {
            return false;
        }

        var loc = services.GetRequiredService<ILocalizationService>();
        var statement = income ? loc.Translate("FinStatement_Title_Income", "Income statement") : loc.Translate("FinStatement_Title_Expenditure", "Expenditure statement");

        // With the summary text "{0} (summary)", the title becomes "Income statement (summary)".
        // The placeholder is swapped with Replace, not string.Format. ToList copies the months, so
        // later changes to the caller's list do not reach the document.
        var document = new FinanceStatementDocument
        {
            School = context.School,
            Title = summarised ? loc.Translate("FinStatement_Title_Summarised", "{0} (summary)").Replace("{0}", statement) : statement,
            AcademicYear = ClassListReports.AcademicYear(services),
            Period = period,
            IsSummary = summarised,
            Months = months.ToList(),
        };

        // The file name is stamped with local time to the minute, so two previews in the same
        // minute get the same name.
        runner.Preview(
            context,
            new ReportRun
            {
                Documents = [document],
                Title = $"{statement} – {period}",
                FileName = $"{(income ? "Income" : "Expenditure")}_{DateTime.Now:yyyyMMdd_HHmm}",
            });

        // True only means the run was handed to the runner, not that anything was printed or
        // saved.
        return true;
    }

    /// <summary>
    /// Previews the combined income and expenditure statement for the period; false when the report could not be prepared.
    /// </summary>
    public static async Task<bool> PreviewCombinedAsync(
        IServiceProvider services,
        IReadOnlyList<StatementSection> sections,
        string period,
        bool summarised = false)
    {
        var runner = services.GetRequiredService<IReportRunner>();

        // Same steps as PreviewAsync, but one document holds all the sections, so one prepared
        // context serves both income and expenditure.
        var context = await runner.PrepareAsync(CombinedReportTypeCode);
        if (context is null)
        {
            return false;
        }

        var loc = services.GetRequiredService<ILocalizationService>();
        var statement = loc.Translate("FinStatement_Title_IncomeExpenditure", "Income and expenditure statement");

        var document = new IncomeExpenditureDocument
        {
            School = context.School,
            Title = summarised ? loc.Translate("FinStatement_Title_Summarised", "{0} (summary)").Replace("{0}", statement) : statement,
            AcademicYear = ClassListReports.AcademicYear(services),
            Period = period,
            IsSummary = summarised,
            Sections = sections.ToList(),
        };

        runner.Preview(
            context,
            new ReportRun
            {
                Documents = [document],
                Title = $"{statement} – {period}",
                FileName = $"IncomeExpenditure_{DateTime.Now:yyyyMMdd_HHmm}",
            });

        return true;
    }

    /// <summary>Previews a statement design with sample data.</summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string reportTypeCode, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // Unlike the statement previews, a design the runner cannot prepare is an error here,
        // reported with the design path.
        var context = await runner.PrepareAsync(reportTypeCode, templatePath) ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // The sample factories take this folder of app images under the install directory.
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        object sample;
        // Only the combined code gets the combined sample; every other code gets the income
        // sample, unless it is the expenditure code.
        if (reportTypeCode == CombinedReportTypeCode)
        {
            // One sample is asked for and the first taken; its School is replaced with the
            // prepared one so the design shows the real school heading.
            var combined = FinanceSamples.IncomeExpenditure(1, assets).First();
            combined.School = context.School;
            sample = combined;
        }
        else
        {
            var single = reportTypeCode == ExpenditureReportTypeCode ? FinanceSamples.ExpenditureStatement(1, assets).First() : FinanceSamples.IncomeStatement(1, assets).First();
            single.School = context.School;
            sample = single;
        }

        var localization = services.GetRequiredService<ILocalizationService>();

        // TemplatePathOverride makes the run use the design being previewed rather than the one
        // configured for the report type.
        runner.Preview(
            context,
            new ReportRun
            {
                Documents = [sample],
                TemplatePathOverride = templatePath,
                Title = $"{localization.Translate("Settings_ReportDesigns_Preview", "Preview")} – {designName}",
                FileName = $"Sample_{designName}",
            });
    }

    /// <summary>Groups the lines by calendar month, months and lines in date order.</summary>
    public static List<StatementMonth> ByMonth(IEnumerable<StatementLine> rows, IFormatProvider culture) =>
        [.. rows.GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1)).OrderBy(g => g.Key).Select(g => new StatementMonth { MonthLabel = g.Key.ToString("MMMM yyyy", culture), Rows = [.. g.OrderBy(r => r.Date)] })];

    /// <summary>
    /// Adds up the lines per day and account head, the largest total first within a day,
    /// for the "summary" version of a statement.
    /// </summary>
    public static List<StatementLine> Summarise(IEnumerable<StatementLine> rows) =>
        [
            .. rows.GroupBy(r => (r.Date.Date, r.Head, r.HeadCode))
            .OrderBy(g => g.Key.Date)
            .ThenByDescending(g => g.Sum(r => r.Amount))
            .Select(g => new StatementLine { Date = g.Key.Date, Head = g.Key.Head, HeadCode = g.Key.HeadCode, Amount = g.Sum(r => r.Amount), Count = g.Sum(r => r.Count) }),
        ];
}
