/*
 * Library jobs: a student's class move with its money, fee collection and receipts, expense
 * vouchers and salary advances, fee control, statements and analysis, payroll from generation to
 * payslip, and amounts in words.
 */
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Library.Services.Payroll;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Library.Services.Students;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Checks the money side of the library against a seeded local school with one class, fees and, for
/// payroll, a salary setup. The CollectAsync helper records a tuition payment for Alice in Form 1
/// on the fixed day, and most tests start from that one collection. Assertions compare service
/// results with direct SQL on the collections, discounts, salary advance and payroll tables, so
/// they show what each service writes as well as what it reports. Payroll runs through generation,
/// approval by a second actor, payout and settlement in that order, the order the service needs.
/// </summary>
public class FinanceTests
{
    /// <summary>
    /// A fixed transaction day, so receipts, vouchers and statements do not depend on the real
    /// clock.
    /// </summary>
    private static readonly DateTime Day = new(2026, 10, 5);

    /// <summary>
    /// Saves one tuition line of the given amount for Alice in Form 1, year 3, into the given cash
    /// account. Passing 0 as the cash account triggers the NoCashAccount refusal.
    /// </summary>
    private static Task<FeeCollectionSaveResult> CollectAsync(LocalSchool db, long amount, long cash = Seeded.Cash) =>
        db.Get<IFeeCollectionService>().SaveAsync(1, new FeeCollectionRequest(3, Seeded.Form1, Seeded.Alice, cash, Day, [new(Seeded.Tuition, amount)]));

    [Fact]
    public async Task ClassMove_TakesTheStudentsFeesAndDiscountToTheNewClass()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        db.Execute("INSERT INTO schoolfees (Id, SchoolId, AcademicYearId, ClassId, FeeId, FeeAmount) VALUES (522, 1, 3, 32, 511, 60000)"); // Form 2's tuition
        await CollectAsync(db, 20000);
        var transfers = db.Get<IClassTransferService>();
        var plan = await transfers.PlanAsync(1, 3, Seeded.Alice, Seeded.Form1, Seeded.Form2);

        // Alice paid 20000. The 25000 moving amount equals that plus the 5000 discount that the
        // fee sheet shows for her.
        Assert.Equal((25000, 20000), (plan.MovingAmount, plan.ReceivedAmount));
        Assert.Empty(plan.Stays);
        // Moving to the class the student is already in gives an empty plan.
        Assert.True((await transfers.PlanAsync(1, 3, Seeded.Alice, Seeded.Form1, Seeded.Form1)).IsEmpty);
        await transfers.MoveAsync(1, 71, plan, moveMoney: true);
        // Registration 71 is Alice's. With moveMoney true, her collection is pointed at class 32
        // and Form 2's fee row 522.
        Assert.Equal((32, 522), db.Query<(long, long)>("SELECT ClassId, SchoolFeeId FROM collections").Single());
        // The discount moves to the same class and fee row as the payment.
        Assert.Equal((32, 522), db.Query<(long, long)>("SELECT ClassId, SchoolFeeId FROM discounts").Single());
        Assert.Equal(32, db.Scalar<long>("SELECT ClassId FROM studentregistration WHERE Id = 71"));
    }

    [Fact]
    public async Task FeeCollection_WritesOneReceipt_ReportsOverpayment_AndDeletesIt()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        var fees = db.Get<IFeeCollectionService>();
        var line = Assert.Single((await fees.GetSheetAsync(1, 3, Seeded.Form1, Seeded.Alice)).Lines);
        // The tuition line shows 50000 due, nothing paid yet and a 5000 discount.
        Assert.Equal((50000, 0, 5000), (line.Due, line.Paid, line.Discount));

        Assert.Equal(FeeCollectionRefusal.NoCashAccount, (await CollectAsync(db, 1000, cash: 0)).Refusal);
        var first = await CollectAsync(db, 20000);
        var second = await CollectAsync(db, 30000);
        Assert.Equal((1, 20000), (first.RowsWritten, first.Total));
        // Receipt numbers are consecutive across saves.
        Assert.Equal(first.ReceiptNumber + 1, second.ReceiptNumber);
        // 20000 + 30000 = 50000 paid against 50000 due less the 5000 discount, which is 45000, so
        // tuition is reported as overpaid.
        Assert.Equal("Tuition", Assert.Single(second.Overpaid));
        Assert.Equal(50000, (await fees.GetSheetAsync(1, 3, Seeded.Form1, Seeded.Alice)).TotalPaid);

        Assert.Equal(1, (await fees.DeleteReceiptAsync(1, second.ReceiptNumber)).RowsRemoved);
        // Deleting a receipt that is already gone is refused rather than removing 0 rows quietly.
        Assert.Equal(FeeCollectionRefusal.ReceiptNotFound, (await fees.DeleteReceiptAsync(1, second.ReceiptNumber)).Refusal);
        // Only the first receipt's 20000 remains.
        Assert.Equal(20000, db.Scalar<long>("SELECT SUM(AmountReceived) FROM collections"));
    }

    [Fact]
    public async Task CashPayments_AreNumbered_Checked_AndAnAdvanceIsKeptWithItsVoucher()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        db.Execute(Seeded.MathsTeacherSql);
        var payments = db.Get<ICashPaymentService>();
        var request = new CashPaymentRequest { ExpenseAccountId = Seeded.Salaries, CashAccountId = Seeded.Cash, Amount = 3000, TransactionDate = Day, TransactionDetails = "Chalk" };

        Assert.Equal(1, (await payments.SaveAsync(1, 3, request)).VoucherNumber);
        Assert.Equal(CashPaymentRefusal.AmountInvalid, (await payments.SaveAsync(1, 3, request with { Amount = 0 })).Refusal);
        // The lower-case "advance" is still recognized as an advance and demands an employee, so
        // the payment type is matched without regard to case.
        Assert.Equal(CashPaymentRefusal.EmployeeRequired, (await payments.SaveAsync(1, 3, request with { PaymentType = "advance" })).Refusal);
        // A salary payment also needs a payroll entry, even when the employee is given.
        Assert.Equal(CashPaymentRefusal.PayrollEntryRequired, (await payments.SaveAsync(1, 3, request with { PaymentType = "Salary", EmployeeId = Seeded.Teacher })).Refusal);
        var advance = await payments.SaveAsync(1, 3, request with { PaymentType = "Advance", EmployeeId = Seeded.Teacher, Amount = 20000, Instalments = 2 });
        Assert.Equal(2, advance.VoucherNumber);
        // The voucher after two saved ones is 3, since refused requests used no number.
        Assert.Equal(3, await payments.NextVoucherNumberAsync(1, 3));
        Assert.Equal(20000, db.Scalar<long>("SELECT AmountGranted FROM salaryadvances WHERE PaymentId = @PaymentId", new { advance.PaymentId }));

        db.Execute("UPDATE salaryadvances SET AmountRecovered = 10000");
        // An advance that has been partly recovered blocks deleting its voucher.
        Assert.Equal(CashPaymentRefusal.AdvanceAlreadyRecovered, (await payments.DeleteAsync(1, advance.PaymentId)).Refusal);
        db.Execute("UPDATE salaryadvances SET AmountRecovered = 0");
        Assert.True((await payments.DeleteAsync(1, advance.PaymentId)).Deleted);
        // Deleting the voucher also removes its advance row.
        Assert.Equal(0, db.Scalar<long>("SELECT COUNT(*) FROM salaryadvances"));
    }

    [Fact]
    public async Task FeeControl_GivesEachStudentsDueParDiscountAndBalance()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        await CollectAsync(db, 20000);
        var control = db.Get<IFeeControlService>();
        var rows = (await control.GetAsync(1, 3)).Rows;

        var alice = rows.Single(r => r.StudentId == Seeded.Alice);
        // The balance is 50000 due − 20000 paid − 5000 discount = 25000.
        Assert.Equal((50000, 20000, 5000, 25000), (alice.FeeDue, alice.Paid, alice.Discount, alice.Balance));
        // Bob paid nothing and has no discount, so his balance is the full 50000.
        Assert.Equal(50000, rows.Single(r => r.StudentId == Seeded.Bob).Balance);
        var breakdown = Assert.Single(await control.GetBreakdownAsync(1, 3, Seeded.Alice, Seeded.Form1));
        // PercentPaid is 50, which equals (20000 paid + 5000 discount) / 50000 due.
        Assert.Equal(("Tuition", 25000, 50), (breakdown.FeeName, breakdown.Balance, breakdown.PercentPaid));
    }

    [Fact]
    public async Task Statements_AndAnalysis_SumWhatCameInAndWentOut()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        await CollectAsync(db, 20000);
        await db.Get<ICashPaymentService>().SaveAsync(1, 3, new CashPaymentRequest { ExpenseAccountId = Seeded.Salaries, CashAccountId = Seeded.Cash, Amount = 3000, TransactionDate = Day, TransactionDetails = "Chalk" });

        var statements = await db.Get<IStatementsService>().GetAsync(1, 3);
        Assert.Equal(20000, Assert.Single(statements.Income).Amount);
        Assert.Equal(("Chalk", 3000), (Assert.Single(statements.Expenditure).Details, statements.Expenditure[0].Amount));
        var analysis = await db.Get<IFinanceAnalysisService>().GetAnalysisAsync(1, 3, FinancePeriod.WholeYear);
        // The net is 20000 − 3000 = 17000. Expected fees are 2 students × 50000, with no discount
        // taken off.
        Assert.Equal((20000, 3000, 17000, 100000), (analysis.TotalRevenue, analysis.TotalExpenses, analysis.NetCashFlow, analysis.ExpectedFees));
        // The collection rate is 20000 / 100000 = 0.2.
        Assert.Equal(0.2, analysis.CollectionRate, 3);
        // A period that starts after the collection day holds no revenue.
        Assert.Equal(0, (await db.Get<IFinanceAnalysisService>().GetAnalysisAsync(1, 3, new FinancePeriod(new(2027, 1, 1), null))).TotalRevenue);
    }

    [Fact]
    public async Task Payroll_IsGenerated_ApprovedByAnother_PaidAndShownOnThePayslip()
    {
        using var db = new LocalSchool().WithClass().WithFees().WithPayroll();
        await db.Get<ICashPaymentService>().SaveAsync(1, 3, new CashPaymentRequest
        {
            ExpenseAccountId = Seeded.Salaries, CashAccountId = Seeded.Cash, Amount = 20000, TransactionDate = new(2026, 9, 20), PaymentType = "Advance", EmployeeId = Seeded.Teacher, Instalments = 2,
        });
        var payroll = db.Get<IPayrollRunService>();

        // The run generates one entry and skips or fails none.
        Assert.Equal(new PayrollRunResult(1, 0, 0), await payroll.GenerateAsync(1, Seeded.Period, PayrollActor.Desktop(1)));
        var entry = db.Query<(long Id, long Gross, long Deductions, long Net)>("SELECT Id, GrossEarnings, TotalDeductions, NetSalary FROM payrollentries").Single();
        Assert.Equal((110000, 15000, 95000), (entry.Gross, entry.Deductions, entry.Net)); // 5% of base and half the advance
        // The generating actor, 1, cannot approve its own entry, so the entry is counted as
        // refused.
        Assert.Equal(1, (await payroll.SetEntryStatusAsync(1, Seeded.Period, [entry.Id], "Approved", PayrollActor.Desktop(1))).RefusedSelfApproval);
        // A different actor, 2, moves the same entry to Approved.
        Assert.Equal(1, (await payroll.SetEntryStatusAsync(1, Seeded.Period, [entry.Id], "Approved", PayrollActor.Desktop(2))).Moved);
        var payout = await payroll.PayPeriodAsync(1, 3, Seeded.Period, new PayrollPayoutRequest(Seeded.Cash, Seeded.Salaries, new(2026, 10, 31)), PayrollActor.Desktop(2));
        Assert.Equal((1, 95000), (payout.Paid, payout.Total));
        // Settling the period recovers the advance's first instalment, 20000 / 2 = 10000.
        Assert.True((await payroll.MarkPeriodPaidAsync(1, Seeded.Period)).Settled);
        Assert.Equal(10000, db.Scalar<long>("SELECT AmountRecovered FROM salaryadvances"));

        var report = db.Get<IPersonnelReportService>();
        Assert.Equal(95000, Assert.Single((await report.GetAsync(1)).Rows).NetSalary);
        var payslip = (await report.GetPayslipAsync(1, entry.Id))!;
        Assert.Equal(new[] { "Base Salary", "Transport" }, payslip.Earnings.Select(l => l.ComponentName));
        // The deductions are ordered before the comparison, so their order on the payslip does not
        // matter.
        Assert.Equal(new long[] { 5000, 10000 }, payslip.Deductions.Select(l => l.Amount).Order());
    }

    [Fact]
    public void Amounts_AreWrittenInEnglishAndFrench()
    {
        Assert.Equal("One franc CFA", NumberToWords.Amount(1, "en"));
        // Thousands are hyphenated in English, and the amount takes the plural "francs".
        Assert.Equal("Twenty-five thousand francs CFA", NumberToWords.Amount(25000, "en"));
        // The culture "fr-CM" is treated as French. Amount capitalizes the first word, while
        // Convert leaves it lower case.
        Assert.Equal("Deux mille francs CFA", NumberToWords.Amount(2000, "fr-CM"));
        Assert.Equal("quatre-vingt-dix-sept", NumberToWords.Convert(97, "fr"));
        // English puts "and" before the last part under a hundred, and "million" and "thousand"
        // groups are spelled in turn.
        Assert.Equal("one million two hundred thousand and five", NumberToWords.Convert(1_200_005, "en"));
    }
}
