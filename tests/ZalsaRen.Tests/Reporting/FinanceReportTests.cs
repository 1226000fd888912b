/*
 * Report jobs: receipts, fee letters and lists, statements, payslips and payroll lists,
 * from the school's ledger or the rows the finance pages build, through the *Reports facades to PDF.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Library.Services.Payroll;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Tests.Support;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.ViewModels.Reports;

namespace ZalsaRen.Tests.Reporting;

/// <summary>
/// Each test starts its own ReportApp, prints through a report facade or view model, and checks the
/// text read back from the recorded preview's PDF.
/// </summary>
public class FinanceReportTests
{
    [Fact]
    public async Task FeeReceipt_PrintsThePaymentAndBalance_WithAVerifiableCode()
    {
        using var app = new ReportApp();
        app.School.WithFees();
        // Saves a payment of 20 000 against a seeded fee. The receipt number that comes back is
        // what the receipt view model prints.
        var saved = await app.Get<IFeeCollectionService>().SaveAsync(1, new FeeCollectionRequest(3, Seeded.Form1, Seeded.Alice, 501, new DateTime(2026, 10, 5), [new(521, 20000)]));

        await ActivatorUtilities.CreateInstance<ReceiptReportViewModel>(app.Services).PrintAsync(saved.ReceiptNumber);

        var text = (await app.Pdf()).Text;
        Assert.Contains("Alice", text);
        Assert.Contains("Tuition", text);
        Assert.Contains("20 000", text);
        Assert.Contains("25 000", text); // 50,000 less 5,000 off and 20,000 paid
        // The first recorded preview holds the receipt document. Its QR content must verify as
        // Confirmed against the saved payment.
        var receipt = Assert.IsType<FeeReceiptDocument>(app.Previews[0].Run.Documents[0]);
        Assert.Equal(VerificationOutcome.Confirmed, (await app.Get<IDocumentVerificationService>().VerifyAsync(receipt.QrContent!)).Outcome);
    }

    [Fact]
    public async Task FeeRequests_AreWrittenOnlyToFamiliesThatStillOwe()
    {
        using var app = new ReportApp();
        // Builds a letter with one Tuition line and balance 50 000 less paid. Alice therefore owes
        // 30 000, and Bob, having paid in full, owes nothing.
        FeeRequestDocument Letter(string name, long paid) => new()
        {
            StudentName = name, ClassName = "Form 1",
            Lines = [new FeeRequestLine { FeeName = "Tuition", FeeAmount = 50000, AmountPaid = paid, Balance = 50000 - paid }],
        };

        // True means something printed. Bob's letter, with nothing owed, is dropped, so only
        // Alice's balance appears.
        Assert.True(await FeeRequestReports.PreviewAsync(app.Services, [Letter("Alice Abena", 20000), Letter("Bob Bello", 50000)]));

        var text = (await app.Pdf()).Text;
        Assert.Contains("Alice Abena", text);
        Assert.Contains("30 000", text);
        Assert.DoesNotContain("Bob Bello", text);
        // When every family has paid, nothing prints and the facade returns false.
        Assert.False(await FeeRequestReports.PreviewAsync(app.Services, [Letter("Bob Bello", 50000)]));
    }

    [Fact]
    public async Task FeeControlAndSummary_ListEachClassesStudentsWithWhatTheyPaid()
    {
        using var app = new ReportApp();

        await FeeReports.PreviewControlAsync(app.Services,
            [new FeeControlClass { ClassName = "Form 1", Students = [new FeeControlLine { FullName = "Alice Abena", FeeDue = 50000, Paid = 20000, Balance = 30000 }] }]);
        var text = (await app.Pdf()).Text;
        Assert.Contains("Alice Abena", text);
        Assert.Contains("30 000", text);

        await FeeReports.PreviewSummaryAsync(app.Services,
        [
            new FeeSummaryClass
            {
                ClassName = "Form 1", Fees = [new FeeSummaryFee { Code = "TUI", Name = "Tuition", Amount = 50000 }],
                Students = [new FeeSummaryLine { FullName = "Alice Abena", Cells = [new FeeSummaryCell { Paid = 20000 }], FeeDue = 50000, Paid = 20000, Balance = 30000 }],
            },
        ]);
        text = (await app.Pdf()).Text;
        Assert.Contains("TUI", text);
        Assert.Contains("Alice Abena", text);
    }

    [Fact] // the statements page groups the lines the analysis dashboard reads
    public async Task Statements_GroupByMonth_SummariseByDayAndHead_AndBalanceIncomeAgainstSpending()
    {
        using var app = new ReportApp();
        // HeadCode is the head's first three letters, so every head used here must have at least
        // three characters.
        StatementLine Line(int month, int day, string head, decimal amount) => new() { Date = new DateTime(2026, month, day), Head = head, HeadCode = head[..3], Amount = amount };
        // Summarise merges lines that share a day and head. The two Tuition lines of 5 October
        // become one row of 50 000 with a count of 2.
        var lines = StatementReports.Summarise([Line(10, 5, "Tuition", 20000), Line(10, 5, "Tuition", 30000), Line(11, 2, "Uniforms", 5000)]);
        var months = StatementReports.ByMonth(lines, System.Globalization.CultureInfo.InvariantCulture);
        // Months are labelled in the culture passed in and listed in date order.
        Assert.Equal(["October 2026", "November 2026"], months.Select(m => m.MonthLabel));
        Assert.Equal((50000m, 2), (months[0].Rows.Single().Amount, months[0].Rows.Single().Count));

        Assert.True(await StatementReports.PreviewAsync(app.Services, income: true, months, "2026/2027", summarised: true));
        var text = (await app.Pdf()).Text;
        Assert.Contains("Income statement (summary)", text);
        Assert.Contains("November 2026", text);
        // 55 000 is the income total: 50 000 tuition plus 5 000 uniforms.
        Assert.Contains("55 000", text);

        Assert.True(await StatementReports.PreviewCombinedAsync(app.Services,
        [
            new StatementSection { SectionLabel = "Income", IsIncome = true, Rows = [.. lines] },
            new StatementSection { SectionLabel = "Expenditure", Rows = [Line(10, 6, "Chalk", 3000)] },
        ], "2026/2027"));
        // The combined statement balances income against spending: 55 000 less 3 000 for chalk
        // leaves 52 000.
        Assert.Contains("52 000", (await app.Pdf()).Text);
    }

    [Fact]
    public async Task Payslip_ListsTheRunsEarningsAndDeductions()
    {
        using var app = new ReportApp();
        // Every pay profile gets the same bank details, so the payslip can show account 0042.
        app.School.WithPayroll().Execute("UPDATE employeepayprofile SET BankName = 'Afriland', BankAccountNumber = '0042'");
        await app.Get<IPayrollRunService>().GenerateAsync(1, 631, PayrollActor.Desktop(1));
        // Generating the run leaves a single payroll entry. Its stored totals feed the payslip
        // source.
        var entry = app.School.Query<(long Id, long Gross, long Deductions, long Net)>("SELECT Id, GrossEarnings, TotalDeductions, NetSalary FROM payrollentries").Single();
        var runner = app.Get<IReportRunner>();
        // PrepareAsync supplies the school details the mapper puts on the slip. The `!` assumes
        // the Payslip type is available.
        var context = (await runner.PrepareAsync("Payslip"))!;

        var payslip = PayslipMapper.Payslip(new PayslipSource("Tom Teacher", "Science", "Grade 1", entry.Gross, entry.Deductions, entry.Net),
            await app.Get<IPayrollEntryRepository>().GetLinesAsync(1, entry.Id), await app.Get<IEmployeePayProfileRepository>().GetByEmployeeAsync(1, 201),
            context.School, "October 2026", new DateTime(2026, 10, 1), new DateTime(2026, 10, 31));
        PayslipReports.Preview(runner, context, [payslip], "Payslip", "October 2026");

        var text = (await app.Pdf()).Text;
        Assert.Contains("Tom Teacher", text);
        Assert.Contains("Transport", text);
        Assert.Contains("Social security", text);
        Assert.Contains("0042", text);
        Assert.Contains("105 000", text);
    }

    [Fact]
    public async Task PayrollRegisterAndBankTransfer_ListEachPeriodsEmployees()
    {
        using var app = new ReportApp();

        await PayrollListReports.PreviewRegisterAsync(app.Services,
            [new PayrollPeriodGroup { PeriodName = "October 2026", Rows = [new PayrollRegisterLine { EmployeeName = "Tom Teacher", GrossEarnings = 110000, TotalDeductions = 5000, NetSalary = 105000 }] }]);
        var text = (await app.Pdf()).Text;
        Assert.Contains("Tom Teacher", text);
        Assert.Contains("105 000", text);

        await PayrollListReports.PreviewBankTransferAsync(app.Services,
            [new BankTransferPeriod { PeriodName = "October 2026", Rows = [new BankTransferLine { EmployeeName = "Tom Teacher", BankName = "Afriland", BankAccountNumber = "0042", NetSalary = 105000 }] }], excluded: 1);
        // Index 1 is the second preview, since the register before it was index 0.
        var transfer = Assert.IsType<BankTransferDocument>(app.Previews[1].Run.Documents[0]);
        // The reference joins the current year with the upper-cased period name, spaces removed:
        // for "October 2026" it ends in OCTOBER2026.
        Assert.Equal(("October 2026", $"SAL/{DateTime.Today:yyyy}/OCTOBER2026"), (transfer.PeriodLabel, transfer.Reference));
        text = (await app.Pdf()).Text;
        Assert.Contains("Afriland", text);
        Assert.Contains("0042", text);
    }
}
