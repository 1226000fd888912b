/*
 * Turns payroll period groups into previewable salary-register and bank-transfer documents, and
 * builds sample versions of them for the design settings screen. Each live preview asks the report
 * runner to prepare a context for its type code with no template path. If that gives null, the
 * method returns false; otherwise it fills one document with the context's school and a localised
 * title and hands it to the runner's Preview. The sample path passes an explicit template path and
 * throws instead of returning false, then puts the school's details on a generated sample
 * document. IsPayrollList lets callers send a type code here.
 */
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The two payroll lists that share a pay period's money — the register and the bank-transfer
/// schedule — as the engine's documents. The amounts are built where the live figures are: this
/// only names the types and draws the list.
/// </summary>
public static class PayrollListReports
{
    /// <summary>
    /// These codes go to PrepareAsync, and IsPayrollList matches them exactly, with case counting.
    /// </summary>
    public const string RegisterReportTypeCode = "PayrollRegister";
    public const string BankTransferReportTypeCode = "PayrollBankTransfer";

    /// <summary>
    /// Preview the chosen design of the salary register over the given periods, with the
    /// <paramref name="filter"/> the school had up when it asked. <c>false</c> only when no
    /// usable design is chosen.
    /// </summary>
    public static async Task<bool> PreviewRegisterAsync(
        IServiceProvider services,
        IReadOnlyList<PayrollPeriodGroup> periods,
        string filter = "")
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A null template path leaves the runner to pick the design. A null context is the only
        // reason this method returns false, and it returns before any document is built.
        var context = await runner.PrepareAsync(RegisterReportTypeCode, templatePath: null);
        if (context is null)
        {
            return false;
        }

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_Title_PayrollRegister", "Salary register");
        var document = new PayrollRegisterDocument
        {
            School = context.School,
            Title = title,
            Filter = filter,
            Periods = periods.ToList(),
        };

        // The window title shows EntryCount in brackets. The file name is stamped to the minute,
        // so two previews made in the same minute get the same name.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = $"{title} ({document.EntryCount})",
            FileName = $"SalaryRegister_{DateTime.Now:yyyyMMdd_HHmm}",
        });
        return true;
    }

    /// <summary>The bank-transfer schedule, for the periods the transfer covers. Same fall-back rule.</summary>
    public static async Task<bool> PreviewBankTransferAsync(
        IServiceProvider services,
        IReadOnlyList<BankTransferPeriod> periods,
        int excluded)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(BankTransferReportTypeCode, templatePath: null);
        if (context is null)
        {
            return false;
        }

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_Title_PayrollTransfer", "Bank transfer schedule");
        // The periods are listed once so that ReferenceFor, the count check and PeriodLabel all
        // see the same items; the document gets a further copy.
        var list = periods.ToList();
        // A single period is labelled with its own name; several are shown as a count, so three
        // periods read "3 pay periods" with the fallback text. Missing bank details become an
        // empty string.
        var document = new BankTransferDocument
        {
            School = context.School,
            Title = title,
            BankDetails = context.School.BankDetails ?? string.Empty,
            Periods = list.ToList(),
            Excluded = excluded,
            LetterDate = DateTime.Today,
            Reference = ReferenceFor(list),
            PeriodLabel = list.Count == 1
                ? list[0].PeriodName
                : string.Format(localization.Translate("Report_Transfer_PeriodsCovered", "{0} pay periods"), list.Count),
        };

        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = $"{title} ({document.TransferCount})",
            FileName = $"BankTransfer_{DateTime.Now:yyyyMMdd_HHmm}",
        });
        return true;
    }

    /// <summary>
    /// A single period gives "SAL/" plus the current year plus its slug: a period named "Term 1
    /// pay" gives "SAL/&lt;year&gt;/TERM1PAY". Several periods give today's year, month and day
    /// instead; in a .NET custom format the "/" is the current culture's date separator.
    /// </summary>
    private static string ReferenceFor(IReadOnlyList<BankTransferPeriod> periods) =>
        periods.Count == 1
            ? $"SAL/{DateTime.Today:yyyy}/{Slug(periods[0].PeriodName)}"
            : $"SAL/{DateTime.Today:yyyy/MM/dd}";

    private static string Slug(string periodName)
    {
        // Only letters and digits are kept, cut to 12 and upper-cased. For example, "Term 1 -
        // Primary staff" becomes "Term1Primarystaff" (17 characters), then "TERM1PRIMARY". A name
        // with no letters or digits falls back to today's two-digit month.
        var text = new string([.. periodName.Where(char.IsLetterOrDigit)]);
        return text.Length == 0 ? DateTime.Today.ToString("MM") : text[..Math.Min(text.Length, 12)].ToUpperInvariant();
    }

    /// <summary>Preview a template's sample data for one of the two payroll lists.</summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string reportTypeCode, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // Here a null context means the given file is not a usable design, so it is an error
        // rather than a false result.
        var context = await runner.PrepareAsync(reportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        var photos = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Any code other than the bank-transfer code gets a register sample, and only the first
        // sampled document is used.
        object document = reportTypeCode == BankTransferReportTypeCode
            ? PayrollListSamples.BankTransfer(count: 1, photos).First()
            : PayrollListSamples.Register(count: 1, photos).First();

        // The sample's school is replaced by the context's school. The sample's own bank details
        // stay only when the school has none.
        if (document is BankTransferDocument transfer)
        {
            transfer.School = context.School;
            transfer.BankDetails = context.School.BankDetails ?? transfer.BankDetails;
        }
        else if (document is PayrollRegisterDocument register)
        {
            register.School = context.School;
        }

        var preview = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            TemplatePathOverride = templatePath,
            Title = $"{preview} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }

    internal static bool IsPayrollList(string reportTypeCode) =>
        reportTypeCode is RegisterReportTypeCode or BankTransferReportTypeCode;
}
