/*
 * Desktop jobs (Finance reports). The pages hold a WPF dispatcher, so each test reads what
 * the page's view model reads, with its arguments, and checks that the figures it joins on line up
 * and come out as the page shows them; the printed reports are the report jobs' part. The
 * statements read what the analysis dashboard reads and group it as Reporting's statements test does.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Library.Services.Payroll;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

public class FinanceReportTests
{
    private static readonly DateTime Day = new(2026, 10, 5);

    /// <summary>Alice pays 20,000 of Form 1's tuition; 8,000 of other income; 3,000 spent on chalk.</summary>
    private static async Task<LocalSchool> WithMoneyAsync()
    {
        var db = new LocalSchool().WithClass().WithFees();
        await db.Get<IFeeCollectionService>().SaveAsync(1, new FeeCollectionRequest(3, Seeded.Form1, Seeded.Alice, Seeded.Cash, Day, [new FeeCollectionEntry(Seeded.Tuition, 20000)]));
        var collections = db.Get<ICollectionRepository>();
        await collections.InsertCollectionAsync(1, new Collection { SchoolId = 1, AcademicYearId = 3, CollectionType = "Other", CashAccount = Seeded.Cash, IncomeAccount = Seeded.TuitionAccount, TransactionDate = Day.AddDays(30), ReceiptNumber = await collections.GetNextOtherIncomeReceiptNumberAsync(1), AmountReceived = 8000, PayerName = "PTA" });
        await db.Get<ICashPaymentService>().SaveAsync(1, 3, new CashPaymentRequest { ExpenseAccountId = Seeded.Salaries, CashAccountId = Seeded.Cash, Amount = 3000, TransactionDate = Day, TransactionDetails = "Chalk" });
        return db;
    }

    [Fact]
    public async Task AnalysisDashboard_SumsMoneyInAndOut_AndExpectsEachClassFeeTimesItsPupils()
    {
        using var db = await WithMoneyAsync();
        var collections = await db.Get<ICollectionRepository>().GetCollectionsBySchoolAsync(1, 3);
        var payments = await db.Get<IPaymentRepository>().GetPaymentsBySchoolAsync(1, 3);
        Assert.Equal((28000, 3000), (collections.Sum(c => c.AmountReceived), payments.Sum(p => p.AmountPaid)));
        Assert.Equal(20000, collections.Where(c => !c.IsOtherIncome).Sum(c => c.AmountReceived)); // the collection rate leaves other income out

        // Expected fees: the class fee's ClassId → class code → pupils counted under that code.
        var codeOf = (await db.Get<IClassRepository>().GetAllClassesWithOptionsAsync(1)).ToDictionary(c => c.ClassId, c => c.ClassCode);
        var pupils = (await db.Get<IStudentRepository>().GetStudentCountsPerClassAsync(1, 3)).ToDictionary(c => c.ClassCode, c => c.StudentCount);
        var fee = Assert.Single(await db.Get<ISchoolFeeRepository>().GetAllBySchoolAsync(1, 3));
        Assert.Equal(100000, fee.FeeAmount * pupils[codeOf[fee.ClassId]]);
    }

    [Fact]
    public async Task FeeControlAndRequestLetters_FindEachPupilsFeesPaymentsAndDiscountsUnderTheSameKeys()
    {
        using var db = await WithMoneyAsync();
        var pupils = await db.Get<IStudentRepository>().GetRegisteredStudentsWithClassAsync(1, 3);
        var alice = pupils.Single(s => s.StudentId == Seeded.Alice);
        Assert.Equal(("Alice Abena", "Form 1"), (alice.FullName, alice.ClassName)); // the class filter compares names

        // The page looks payments and discounts up by (student, class fee) over the class's fees.
        var classFee = (await db.Get<ISchoolFeeRepository>().GetAllBySchoolAsync(1, 3)).Single(f => f.ClassId == alice.ClassId);
        var paid = (await db.Get<ICollectionRepository>().GetStudentCollectionsBySchoolAsync(1, 3))
            .Where(c => c.StudentId == alice.StudentId && c.SchoolFeeId == classFee.Id).Sum(c => c.AmountReceived);
        var discount = (await db.Get<IDiscountRepository>().GetBySchoolAsync(1, 3))
            .Where(d => d.StudentId == alice.StudentId && d.SchoolFeeId == classFee.Id).Sum(d => d.DiscountAmount);
        Assert.Equal((50000, 20000, 5000), (classFee.FeeAmount, paid, discount));
        Assert.Equal("Tuition", (await db.Get<IFeeRepository>().GetFeesBySchoolAsync(1)).Single(f => f.Id == classFee.FeeId).FeeName);
    }

    [Fact]
    public async Task PersonnelReport_SpansTheSchoolsPeriods_AndListsPayAndWhatIsStillUnpaid()
    {
        using var db = new LocalSchool().WithClass().WithFees().WithPayroll();
        await ManagementTests.ApprovedEntryAsync(db);
        var periods = await db.Get<IPayrollPeriodRepository>().GetBySchoolAsync(1);
        var from = periods.Min(p => p.PeriodYear * 100 + p.PeriodMonth);
        var to = periods.Max(p => p.PeriodYear * 100 + p.PeriodMonth);
        Assert.Equal((202610, 202610), (from, to));

        var entries = db.Get<IPayrollEntryRepository>();
        var row = Assert.Single(await entries.GetPersonnelRowsAsync(1, from, to));
        Assert.Equal(("Tom Teacher", 105000, 2026, 10), (row.EmployeeName, row.NetSalary, row.PeriodYear, row.PeriodMonth));
        var exceptions = await entries.GetExceptionsAsync(1, from, to);
        Assert.Equal((1, 105000, 1), (exceptions.UnpaidEntryCount, exceptions.UnpaidNetTotal, exceptions.EmployeesWithoutBankDetails));

        await db.Get<IPayrollRunService>().PayPeriodAsync(1, 3, Seeded.Period, new PayrollPayoutRequest(Seeded.Cash, Seeded.Salaries, new(2026, 10, 31)), PayrollActor.Desktop(1));
        Assert.Equal(0, (await entries.GetExceptionsAsync(1, from, to)).UnpaidEntryCount);
        Assert.Empty(await entries.GetPersonnelRowsAsync(1, 202611, 202612));
    }
}
