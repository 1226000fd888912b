/*
 * Library jobs L46-L53: a student's class move with its money, fee collection and receipts, expense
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

public class FinanceTests
{
    private const long Cash = 501, Salaries = 502, Tuition = 521, TuitionForm2 = 522, Teacher = 201, Period = 631;
    private static readonly DateTime Day = new(2026, 10, 5);

    /// <summary>Accounts, a 50,000 tuition fee in Form 1 (60,000 in Form 2) and a 5,000 discount for Alice.</summary>
    private static LocalSchool WithFees()
    {
        var db = new LocalSchool().WithClass();
        db.Execute("""
            INSERT INTO accounts (Id, SchoolId, AccountType, AccountCode, AccountName) VALUES (501, 1, 'Asset', 5710, 'Cash'), (502, 1, 'Expense', 6610, 'Salaries'), (503, 1, 'Revenue', 7010, 'Tuition');
            INSERT INTO fees (Id, SchoolId, AccountId, FeeCode, FeeName) VALUES (511, 1, 503, 'TUI', 'Tuition');
            INSERT INTO schoolfees (Id, SchoolId, AcademicYearId, ClassId, FeeId, FeeAmount) VALUES (521, 1, 3, 31, 511, 50000), (522, 1, 3, 32, 511, 60000);
            INSERT INTO discounts (Id, SchoolId, AcademicYearId, ClassId, StudentId, SchoolFeeId, DiscountAmount) VALUES (531, 1, 3, 31, 61, 521, 5000);
            """);
        return db;
    }

    private const string TeacherSql = """
        INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName, IsActive) VALUES (2, 'teach', 'x', 'y', 'Tom', 'Teacher', 1);
        INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool) VALUES (2, 2, 1, 3, 1, 1);
        INSERT INTO employees (Id, SchoolId, UserSchoolId, AcademicYearId, IsActive) VALUES (201, 1, 2, 3, 1);
        """;

    private static Task<FeeCollectionSaveResult> CollectAsync(LocalSchool db, long amount, long cash = Cash) =>
        db.Get<IFeeCollectionService>().SaveAsync(1, new FeeCollectionRequest(3, Seeded.Form1, Seeded.Alice, cash, Day, [new(Tuition, amount)]));

    [Fact] // L46
    public async Task ClassMove_TakesTheStudentsFeesAndDiscountToTheNewClass()
    {
        using var db = WithFees();
        await CollectAsync(db, 20000);
        var transfers = db.Get<IClassTransferService>();
        var plan = await transfers.PlanAsync(1, 3, Seeded.Alice, Seeded.Form1, Seeded.Form2);

        Assert.Equal((25000, 20000), (plan.MovingAmount, plan.ReceivedAmount));
        Assert.Empty(plan.Stays);
        Assert.True((await transfers.PlanAsync(1, 3, Seeded.Alice, Seeded.Form1, Seeded.Form1)).IsEmpty);
        await transfers.MoveAsync(1, 71, plan, moveMoney: true);
        Assert.Equal((32, 522), db.Query<(long, long)>("SELECT ClassId, SchoolFeeId FROM collections").Single());
        Assert.Equal((32, 522), db.Query<(long, long)>("SELECT ClassId, SchoolFeeId FROM discounts").Single());
        Assert.Equal(32, db.Scalar<long>("SELECT ClassId FROM studentregistration WHERE Id = 71"));
    }

    [Fact] // L47
    public async Task FeeCollection_WritesOneReceipt_ReportsOverpayment_AndDeletesIt()
    {
        using var db = WithFees();
        var fees = db.Get<IFeeCollectionService>();
        var line = Assert.Single((await fees.GetSheetAsync(1, 3, Seeded.Form1, Seeded.Alice)).Lines);
        Assert.Equal((50000, 0, 5000), (line.Due, line.Paid, line.Discount));

        Assert.Equal(FeeCollectionRefusal.NoCashAccount, (await CollectAsync(db, 1000, cash: 0)).Refusal);
        var first = await CollectAsync(db, 20000);
        var second = await CollectAsync(db, 30000);
        Assert.Equal((1, 20000), (first.RowsWritten, first.Total));
        Assert.Equal(first.ReceiptNumber + 1, second.ReceiptNumber);
        Assert.Equal("Tuition", Assert.Single(second.Overpaid));
        Assert.Equal(50000, (await fees.GetSheetAsync(1, 3, Seeded.Form1, Seeded.Alice)).TotalPaid);

        Assert.Equal(1, (await fees.DeleteReceiptAsync(1, second.ReceiptNumber)).RowsRemoved);
        Assert.Equal(FeeCollectionRefusal.ReceiptNotFound, (await fees.DeleteReceiptAsync(1, second.ReceiptNumber)).Refusal);
        Assert.Equal(20000, db.Scalar<long>("SELECT SUM(AmountReceived) FROM collections"));
    }

    [Fact] // L48
    public async Task CashPayments_AreNumbered_Checked_AndAnAdvanceIsKeptWithItsVoucher()
    {
        using var db = WithFees();
        db.Execute(TeacherSql);
        var payments = db.Get<ICashPaymentService>();
        var request = new CashPaymentRequest { ExpenseAccountId = Salaries, CashAccountId = Cash, Amount = 3000, TransactionDate = Day, TransactionDetails = "Chalk" };

        Assert.Equal(1, (await payments.SaveAsync(1, 3, request)).VoucherNumber);
        Assert.Equal(CashPaymentRefusal.AmountInvalid, (await payments.SaveAsync(1, 3, request with { Amount = 0 })).Refusal);
        Assert.Equal(CashPaymentRefusal.EmployeeRequired, (await payments.SaveAsync(1, 3, request with { PaymentType = "advance" })).Refusal);
        Assert.Equal(CashPaymentRefusal.PayrollEntryRequired, (await payments.SaveAsync(1, 3, request with { PaymentType = "Salary", EmployeeId = Teacher })).Refusal);
        var advance = await payments.SaveAsync(1, 3, request with { PaymentType = "Advance", EmployeeId = Teacher, Amount = 20000, Instalments = 2 });
        Assert.Equal(2, advance.VoucherNumber);
        Assert.Equal(3, await payments.NextVoucherNumberAsync(1, 3));
        Assert.Equal(20000, db.Scalar<long>("SELECT AmountGranted FROM salaryadvances WHERE PaymentId = @PaymentId", new { advance.PaymentId }));

        db.Execute("UPDATE salaryadvances SET AmountRecovered = 10000");
        Assert.Equal(CashPaymentRefusal.AdvanceAlreadyRecovered, (await payments.DeleteAsync(1, advance.PaymentId)).Refusal);
        db.Execute("UPDATE salaryadvances SET AmountRecovered = 0");
        Assert.True((await payments.DeleteAsync(1, advance.PaymentId)).Deleted);
        Assert.Equal(0, db.Scalar<long>("SELECT COUNT(*) FROM salaryadvances"));
    }

    [Fact] // L49
    public async Task FeeControl_GivesEachStudentsDueParDiscountAndBalance()
    {
        using var db = WithFees();
        await CollectAsync(db, 20000);
        var control = db.Get<IFeeControlService>();
        var rows = (await control.GetAsync(1, 3)).Rows;

        var alice = rows.Single(r => r.StudentId == Seeded.Alice);
        Assert.Equal((50000, 20000, 5000, 25000), (alice.FeeDue, alice.Paid, alice.Discount, alice.Balance));
        Assert.Equal(50000, rows.Single(r => r.StudentId == Seeded.Bob).Balance);
        var breakdown = Assert.Single(await control.GetBreakdownAsync(1, 3, Seeded.Alice, Seeded.Form1));
        Assert.Equal(("Tuition", 25000, 50), (breakdown.FeeName, breakdown.Balance, breakdown.PercentPaid));
    }

    [Fact] // L50
    public async Task Statements_AndAnalysis_SumWhatCameInAndWentOut()
    {
        using var db = WithFees();
        await CollectAsync(db, 20000);
        await db.Get<ICashPaymentService>().SaveAsync(1, 3, new CashPaymentRequest { ExpenseAccountId = Salaries, CashAccountId = Cash, Amount = 3000, TransactionDate = Day, TransactionDetails = "Chalk" });

        var statements = await db.Get<IStatementsService>().GetAsync(1, 3);
        Assert.Equal(20000, Assert.Single(statements.Income).Amount);
        Assert.Equal(("Chalk", 3000), (Assert.Single(statements.Expenditure).Details, statements.Expenditure[0].Amount));
        var analysis = await db.Get<IFinanceAnalysisService>().GetAnalysisAsync(1, 3, FinancePeriod.WholeYear);
        Assert.Equal((20000, 3000, 17000, 100000), (analysis.TotalRevenue, analysis.TotalExpenses, analysis.NetCashFlow, analysis.ExpectedFees));
        Assert.Equal(0.2, analysis.CollectionRate, 3);
        Assert.Equal(0, (await db.Get<IFinanceAnalysisService>().GetAnalysisAsync(1, 3, new FinancePeriod(new(2027, 1, 1), null))).TotalRevenue);
    }

    [Fact] // L51, L52
    public async Task Payroll_IsGenerated_ApprovedByAnother_PaidAndShownOnThePayslip()
    {
        using var db = WithFees();
        db.Execute(TeacherSql + """
            INSERT INTO payrollgrades (Id, SchoolId, GradeCode, GradeName, BaseSalary) VALUES (601, 1, 'G1', 'Grade 1', 100000);
            INSERT INTO paycomponents (Id, SchoolId, ComponentCode, ComponentName, ComponentType, CalculationMethod, DefaultValue, SortOrder) VALUES
                (611, 1, 'TRN', 'Transport', 'Earning', 'Fixed', 10000, 1), (612, 1, 'SS', 'Social security', 'Deduction', 'PercentOfBase', 5, 2);
            INSERT INTO employeepayprofile (Id, SchoolId, EmployeeId, GradeId, EffectiveFrom) VALUES (621, 1, 201, 601, '2026-09-01');
            INSERT INTO payrollperiods (Id, SchoolId, PeriodYear, PeriodMonth, PeriodName, StartDate, EndDate) VALUES (631, 1, 2026, 10, 'October 2026', '2026-10-01', '2026-10-31');
            """);
        await db.Get<ICashPaymentService>().SaveAsync(1, 3, new CashPaymentRequest
        {
            ExpenseAccountId = Salaries, CashAccountId = Cash, Amount = 20000, TransactionDate = new(2026, 9, 20), PaymentType = "Advance", EmployeeId = Teacher, Instalments = 2,
        });
        var payroll = db.Get<IPayrollRunService>();

        Assert.Equal(new PayrollRunResult(1, 0, 0), await payroll.GenerateAsync(1, Period, PayrollActor.Desktop(1)));
        var entry = db.Query<(long Id, long Gross, long Deductions, long Net)>("SELECT Id, GrossEarnings, TotalDeductions, NetSalary FROM payrollentries").Single();
        Assert.Equal((110000, 15000, 95000), (entry.Gross, entry.Deductions, entry.Net)); // 5% of base and half the advance
        Assert.Equal(1, (await payroll.SetEntryStatusAsync(1, Period, [entry.Id], "Approved", PayrollActor.Desktop(1))).RefusedSelfApproval);
        Assert.Equal(1, (await payroll.SetEntryStatusAsync(1, Period, [entry.Id], "Approved", PayrollActor.Desktop(2))).Moved);
        var payout = await payroll.PayPeriodAsync(1, 3, Period, new PayrollPayoutRequest(Cash, Salaries, new(2026, 10, 31)), PayrollActor.Desktop(2));
        Assert.Equal((1, 95000), (payout.Paid, payout.Total));
        Assert.True((await payroll.MarkPeriodPaidAsync(1, Period)).Settled);
        Assert.Equal(10000, db.Scalar<long>("SELECT AmountRecovered FROM salaryadvances"));

        var report = db.Get<IPersonnelReportService>();
        Assert.Equal(95000, Assert.Single((await report.GetAsync(1)).Rows).NetSalary);
        var payslip = (await report.GetPayslipAsync(1, entry.Id))!;
        Assert.Equal(new[] { "Base Salary", "Transport" }, payslip.Earnings.Select(l => l.ComponentName));
        Assert.Equal(new long[] { 5000, 10000 }, payslip.Deductions.Select(l => l.Amount).Order());
    }

    [Fact] // L53
    public void Amounts_AreWrittenInEnglishAndFrench()
    {
        Assert.Equal("One franc CFA", NumberToWords.Amount(1, "en"));
        Assert.Equal("Twenty-five thousand francs CFA", NumberToWords.Amount(25000, "en"));
        Assert.Equal("Deux mille francs CFA", NumberToWords.Amount(2000, "fr-CM"));
        Assert.Equal("quatre-vingt-dix-sept", NumberToWords.Convert(97, "fr"));
        Assert.Equal("one million two hundred thousand and five", NumberToWords.Convert(1_200_005, "en"));
    }
}
