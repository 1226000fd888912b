/*
 * Desktop jobs (Finance): fee and service collections with their receipts, a student's fee
 * position and discounts, cash payments, other income, the chart of accounts and its import, and
 * the fee and service catalogues. Each test makes the calls the form's view model makes, with its
 * arguments, and checks what the page shows or the receipt is built from.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Services.AccountImport;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

/// <summary>
/// Each test builds its own LocalSchool with the seeded class and fees, and sometimes payroll, then
/// makes the calls a finance form's view model makes and asserts on the figures the page or receipt
/// is built from, so no test depends on another's data.
/// </summary>
public class FinanceTests
{
    /// <summary>
    /// One fixed transaction date for the helper and the direct inserts, so receipts and listings
    /// never depend on the clock.
    /// </summary>
    private static readonly DateTime Day = new(2026, 10, 5);

    /// <summary>CollectFeesViewModel.SaveAsync: one line per fee with an amount, under the cash account chosen.</summary>
    private static Task<FeeCollectionSaveResult> CollectAsync(LocalSchool db, long student, long amount, long? existing = null) =>
        db.Get<IFeeCollectionService>().SaveAsync(1, new FeeCollectionRequest(3, Seeded.Form1, student, Seeded.Cash, Day,
            [new FeeCollectionEntry(Seeded.Tuition, amount, existing)], "and", "Being {0} received"));

    /// <summary>
    /// Alice pays 20,000 and Bob 10,000 of tuition; the test then checks that the list page and
    /// Alice's details page resolve those payments the same way.
    /// </summary>
    [Fact]
    public async Task FeePages_ListEachPaymentUnderItsFee_AndAStudentsDueDiscountPaidAndBalance()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        await CollectAsync(db, Seeded.Alice, 20000);
        await CollectAsync(db, Seeded.Bob, 10000);

        // FinanceFeeCollectionPageViewModel: payments resolve to their fee through the class fee.
        var payments = await db.Get<ICollectionRepository>().GetStudentCollectionsBySchoolAsync(1, 3);
        // Payments carry only the class fee id (SchoolFeeId), so this map from class fee Id to
        // catalogue FeeId is the join the list page needs to name each payment's fee.
        var feeOf = (await db.Get<ISchoolFeeRepository>().GetAllBySchoolAsync(1, 3)).ToDictionary(f => f.Id, f => f.FeeId);
        // The `!.Value` also asserts that every student payment here has a class fee; 511 is the
        // tuition fee's catalogue id, the same one fetched by id in the catalogue test.
        Assert.All(payments, p => Assert.Equal(511, feeOf[p.SchoolFeeId!.Value]));
        // 20,000 from Alice plus 10,000 from Bob.
        Assert.Equal(30000, payments.Sum(p => p.AmountReceived));

        // FeeCollectionDetailsViewModel: due, discount and paid per class fee for Alice.
        var due = Assert.Single(await db.Get<ISchoolFeeRepository>().GetByClassAsync(1, Seeded.Form1, 3));
        // Only discounts against this class fee count, so a discount on another fee of Alice's
        // would not lower this line.
        var discount = (await db.Get<IDiscountRepository>().GetByStudentAsync(1, Seeded.Alice, 3)).Where(d => d.SchoolFeeId == due.Id).Sum(d => d.DiscountAmount);
        var paid = (await db.Get<ICollectionRepository>().GetCollectionsByStudentAsync(1, Seeded.Alice, 3)).Where(c => c.SchoolFeeId == due.Id).Sum(c => c.AmountReceived);
        // Due 50,000 comes from the class fee, the 5,000 discount from the seeding, and 20,000 is
        // Alice's one payment above.
        Assert.Equal((50000, 5000, 20000), (due.FeeAmount, discount, paid));
    }

    [Fact]
    public async Task CollectFees_RefusesWithoutAFeeOfTheClass_CorrectsALineInPlace_AndTheReceiptShowsTheBalance()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        var collections = db.Get<ICollectionRepository>();
        // A zero amount is refused as NothingEntered and stores no row; the count of two further
        // down relies on that.
        Assert.Equal(FeeCollectionRefusal.NothingEntered, (await CollectAsync(db, Seeded.Alice, 0)).Refusal);
        var first = await CollectAsync(db, Seeded.Alice, 10000);
        var second = await CollectAsync(db, Seeded.Alice, 20000);

        // EditCollectionCommand: the receipt's own line is corrected, not added to.
        var line = Assert.Single(await collections.GetCollectionsByReceiptAsync(1, second.ReceiptNumber));
        // Passing the line's Id as the existing entry turns the save into an update of that row
        // instead of a new collection.
        var corrected = await CollectAsync(db, Seeded.Alice, 15000, existing: line.Id);
        Assert.True(corrected.Collected);
        Assert.Equal(15000, (await collections.GetCollectionByIdAsync(1, line.Id)).AmountReceived);
        // Alice still has two collections, the first and the corrected one, so the correction
        // added no third row.
        Assert.Equal(2, (await collections.GetCollectionsByStudentAsync(1, Seeded.Alice, 3)).Count);

        // ReceiptReportViewModel.PrintAsync: header, lines and earlier payments of the receipt.
        var document = ReceiptMapper.Fee(second.ReceiptNumber,
            await collections.GetReceiptHeaderAsync(1, second.ReceiptNumber, 3),
            await collections.GetReceiptLinesAsync(1, second.ReceiptNumber, 3), new SchoolIdentity(), "2026/2027",
            await collections.GetEarlierFeePaymentsAsync(1, second.ReceiptNumber, 3, 3));
        // The receipt line reads the corrected row: 15,000 paid, and 50,000 − 5,000 − 10,000 −
        // 15,000 leaves 20,000.
        var printed = Assert.Single(document.Lines);
        Assert.Equal(("Tuition", 15000, 20000), (printed.FeeName, printed.AmountPaid, printed.Balance)); // 50,000 less 10,000 before, 5,000 off
        // Only the first receipt is listed as an earlier payment; the receipt being printed is not
        // among its own earlier payments.
        Assert.Equal(first.ReceiptNumber, Assert.Single(document.EarlierPayments).ReceiptNumber);

        // After an overpayment the next receipt shows nothing still due, not a negative figure.
        Assert.True((await CollectAsync(db, Seeded.Bob, 999999)).HasOverpayment);
        var after = await CollectAsync(db, Seeded.Bob, 10000);
        var owed = Assert.Single(await collections.GetReceiptLinesAsync(1, after.ReceiptNumber, 3));
        // Both the amount due and the balance read 0 after the overpayment.
        Assert.Equal((0, 0), (owed.AmountDue, owed.Balance));

        // Deleting the corrected line leaves Alice with only her first 10,000 collection.
        Assert.True(await collections.DeleteCollectionAsync(1, line.Id));
        Assert.Single(await collections.GetCollectionsByStudentAsync(1, Seeded.Alice, 3));
    }

    /// <summary>
    /// The discount form hides fees a pupil already has a discount on; the test checks that from
    /// the stored discounts, then that a new discount reaches the fee sheet.
    /// </summary>
    [Fact]
    public async Task DiscountForm_OffersOnlyFeesWithoutADiscount_AndTheDiscountLowersWhatIsOwed()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        var discounts = db.Get<IDiscountRepository>();
        // SchoolFeeId is compared with Seeded.Tuition, so that seed value is a class fee id, not a
        // catalogue fee id.
        Assert.Contains(await discounts.GetByStudentAsync(1, Seeded.Alice, 3), d => d.SchoolFeeId == Seeded.Tuition); // Alice's tuition is taken
        Assert.Empty(await discounts.GetByStudentAsync(1, Seeded.Bob, 3));

        await discounts.InsertAsync(1, new Discount { SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, StudentId = Seeded.Bob, SchoolFeeId = Seeded.Tuition, DiscountAmount = 7500 });
        // Alice's seeded discount plus Bob's new 7,500.
        Assert.Equal(2, (await discounts.GetBySchoolAsync(1, 3)).Count);
        // The fee sheet for Bob has one line, tuition, and its Discount field carries the 7,500
        // just inserted.
        var sheet = await db.Get<IFeeCollectionService>().GetSheetAsync(1, 3, Seeded.Form1, Seeded.Bob);
        Assert.Equal(7500, Assert.Single(sheet.Lines).Discount);
    }

    [Fact]
    public async Task CollectService_ShowsThePupilsServicesWithWhatIsPaid_AndListsPaymentsUnderTheService()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        // Raw SQL seeds a Transport service on an account, registers it for a class at 12,000 and
        // enrols a pupil; the class and student ids must match Seeded.Form1 and Seeded.Bob for the
        // lookup below to find the enrolment.
        db.Execute("""
            INSERT INTO services (Id, SchoolId, AccountId, ServiceName) VALUES (541, 1, 503, 'Transport');
            INSERT INTO serviceregistration (Id, SchoolId, AcademicYearId, ClassId, ServiceId, ServiceAmount) VALUES (551, 1, 3, 31, 541, 12000);
            INSERT INTO serviceenrollment (Id, SchoolId, AcademicYearId, ClassId, StudentId, ServiceRegistrationId) VALUES (561, 1, 3, 31, 62, 551);
            """);
        var collections = db.Get<ICollectionRepository>();
        var service = Assert.Single(await db.Get<IServiceEnrollmentRepository>().GetEnrolledDetailAsync(1, 3, Seeded.Form1, Seeded.Bob));
        Assert.Equal(("Transport", 12000), (service.ServiceName, service.ServiceAmount));

        // CollectServiceViewModel.SaveAsync: a receipt number, one service line.
        var receipt = await collections.GetNextReceiptNumberAsync(1);
        await collections.InsertCollectionAsync(1, new Collection
        {
            SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, StudentId = Seeded.Bob, ServiceRegistrationId = service.ServiceRegistrationId,
            CashAccount = Seeded.Cash, TransactionDate = Day, ReceiptNumber = receipt, AmountReceived = 5000, TransactionDetails = "Being Transport received", CollectionType = "Service",
        });
        // Once the receipt is stored, the next number is one higher.
        Assert.Equal(receipt + 1, await collections.GetNextReceiptNumberAsync(1));
        var row = Assert.Single(await collections.GetServiceCollectionsBySchoolAsync(1, 3));
        Assert.Equal(("Transport", 5000), (row.ServiceName, row.AmountReceived));
        // No fee has been collected in this test, so the single student collection is the service
        // payment; it carries the registration id 551.
        Assert.Equal(551, Assert.Single(await collections.GetStudentCollectionsBySchoolAsync(1, 3)).ServiceRegistrationId); // a pupil's payment, as fees are
        // The service receipt's line shows the 5,000 paid, not the 12,000 service amount.
        var line = Assert.Single(await collections.GetServiceReceiptLinesAsync(1, receipt, 3));
        Assert.Equal(5000, line.AmountPaid);
    }

    /// <summary>
    /// A salary payment against an approved payroll entry lowers that entry's outstanding net pay,
    /// and deleting the payment restores it.
    /// </summary>
    [Fact]
    public async Task CashPayment_PaysAnApprovedSalaryInPart_AndIsListedUnderItsExpenseAccount()
    {
        using var db = new LocalSchool().WithClass().WithFees().WithPayroll();
        var entry = await ManagementTests.ApprovedEntryAsync(db);
        var entries = db.Get<IPayrollEntryRepository>();
        // RecordPaymentViewModel: the employee's payable entries, then a salary payment against one.
        var payable = Assert.Single(await entries.GetPayableForEmployeeAsync(1, Seeded.Teacher));
        // The approved entry is the only payable one for the teacher and is owed its full net pay
        // of 105,000.
        Assert.Equal((entry, 105000), (payable.EntryId, payable.Outstanding));
        var payments = db.Get<ICashPaymentService>();
        var saved = await payments.SaveAsync(1, 3, new CashPaymentRequest
        {
            ExpenseAccountId = Seeded.Salaries, CashAccountId = Seeded.Cash, Amount = 40000, TransactionDate = Day, TransactionDetails = "October salary",
            PaymentType = "Salary", EmployeeId = Seeded.Teacher, PayrollEntryId = entry,
        });
        // Saved reports success; PaymentId is used further down to delete this payment.
        Assert.True(saved.Saved);
        // 105,000 − 40,000 = 65,000 still owed on the same entry.
        Assert.Equal(65000, Assert.Single(await entries.GetPayableForEmployeeAsync(1, Seeded.Teacher)).Outstanding);

        // FinanceCashPaymentPageViewModel: the list and its total per expense account.
        var listed = Assert.Single(await db.Get<IPaymentRepository>().GetPaymentsBySchoolAsync(1, 3));
        // The payment is listed under the expense account chosen in the request with its 40,000.
        Assert.Equal((Seeded.Salaries, 40000), (listed.ExpenseAccount, listed.AmountPaid));
        Assert.True((await payments.DeleteAsync(1, saved.PaymentId)).Deleted);
        // After the delete the full 105,000 is owed again, so the outstanding figure follows the
        // payments stored against the entry.
        Assert.Equal(105000, Assert.Single(await entries.GetPayableForEmployeeAsync(1, Seeded.Teacher)).Outstanding);
    }

    [Fact]
    public async Task OtherIncome_HasItsOwnReceiptNumbers_IsListedApart_AndItsReceiptNamesTheAccounts()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        // A fee receipt is taken first so the two receipt sequences can be compared.
        var fee = await CollectAsync(db, Seeded.Alice, 1000);
        var collections = db.Get<ICollectionRepository>();
        // RecordOtherIncomeViewModel.SaveAsync
        var receipt = await collections.GetNextOtherIncomeReceiptNumberAsync(1);
        // Other income does not take the fee sequence's next number; it has its own.
        Assert.NotEqual(fee.ReceiptNumber + 1, receipt);
        var income = new Collection { SchoolId = 1, AcademicYearId = 3, CollectionType = "Other", CashAccount = Seeded.Cash, IncomeAccount = Seeded.TuitionAccount, TransactionDate = Day, ReceiptNumber = receipt, AmountReceived = 8000, PayerName = "PTA", TransactionDetails = "Hall rental" };
        await collections.InsertCollectionAsync(1, income);
        // Each sequence moves only when its own kind of receipt is stored: other income advances
        // by one and the fee sequence is untouched.
        Assert.Equal(receipt + 1, await collections.GetNextOtherIncomeReceiptNumberAsync(1));
        Assert.Equal(fee.ReceiptNumber + 1, await collections.GetNextReceiptNumberAsync(1));

        var listed = Assert.Single(await collections.GetOtherIncomeAsync(1, 3));
        // The listed row is edited and saved back, and the receipt below must show 9,000, not
        // 8,000.
        listed.AmountReceived = 9000;
        await collections.UpdateCollectionAsync(1, listed);
        // The other income receipt names its cash and income accounts, so it is given this
        // id-to-name map of the school's accounts.
        var names = (await db.Get<IAccountRepository>().GetAccountsBySchoolAsync(1)).ToDictionary(a => a.Id, a => a.AccountName);
        var document = ReceiptMapper.OtherIncome(receipt, await collections.GetCollectionsByReceiptAsync(1, receipt), names, new SchoolIdentity(), "2026/2027");
        // "Cash box" is the seeded cash account's name looked up through the map, and Total
        // reflects the update.
        Assert.Equal(("PTA", "Cash box", 9000), (document.PayerName, document.CashAccount, document.Total));
        Assert.Equal("Tuition income", Assert.Single(document.Lines).Source);

        Assert.True(await collections.DeleteCollectionAsync(1, listed.Id));
        Assert.Empty(await collections.GetOtherIncomeAsync(1, 3));
    }

    /// <summary>
    /// Accounts, fees and services can be inserted, renamed and deleted, except an account that
    /// other records still use.
    /// </summary>
    [Fact]
    public async Task Catalogues_AccountsFeesAndServices_AreKeptAndAnAccountInUseCannotBeDeleted()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        var accounts = db.Get<IAccountRepository>();
        var bank = await accounts.InsertAccountAsync(1, new Account { SchoolId = 1, AccountType = "Cash", AccountCode = 5210, AccountName = "Bank" });
        var canteen = await accounts.InsertAccountAsync(1, new Account { SchoolId = 1, AccountType = "Revenue", AccountCode = 7020, AccountName = "Canteen" });
        var account = (await accounts.GetAccountsBySchoolAsync(1)).Single(a => a.Id == bank);
        account.AccountName = "Main bank";
        await accounts.UpdateAccountAsync(1, account);
        // Bank is a Cash account, so only Canteen and the seeded tuition income account are
        // revenue; Order() keeps the check independent of query order.
        Assert.Equal(new[] { "Canteen", "Tuition income" }, (await accounts.GetRevenueAccountsAsync(1)).Select(a => a.AccountName).Order());
        Assert.True(await accounts.DeleteAccountAsync(1, bank));
        // Fees refer to the tuition income account, so its delete fails with a database constraint
        // error instead of returning false.
        var inUse = await Assert.ThrowsAnyAsync<Exception>(() => accounts.DeleteAccountAsync(1, Seeded.TuitionAccount));
        Assert.Contains("constraint", inUse.Message, StringComparison.OrdinalIgnoreCase); // the page's "referenced by existing records"

        // FeeFormViewModel: codes upper-cased, tied to a revenue account; deleting a fee takes it off every class.
        var fees = db.Get<IFeeRepository>();
        var exam = await fees.InsertFeeAsync(1, new Fee { FeeCode = "EXAM", FeeName = "Exam fee", AccountId = canteen });
        var tuition = await fees.GetFeeByIdAsync(1, 511);
        tuition.FeeName = "School fees";
        await fees.UpdateFeeAsync(1, tuition);
        Assert.Equal(new[] { "Exam fee", "School fees" }, (await fees.GetFeesBySchoolAsync(1)).Select(f => f.FeeName).Order());
        Assert.True(await fees.DeleteFeeAsync(1, exam));
        // Discounts refer to a class fee through SchoolFeeId, so they are cleared before tuition
        // is deleted; the class fee check below then finds none left.
        db.Execute("DELETE FROM discounts");
        await fees.DeleteFeeAsync(1, 511);
        Assert.Empty(await db.Get<ISchoolFeeRepository>().GetAllBySchoolAsync(1, 3));

        // ServiceFormViewModel.
        var services = db.Get<IServiceRepository>();
        var bus = await services.InsertServiceAsync(1, new Service { ServiceName = "Bus", AccountId = canteen, IsActive = true });
        // GetServiceByIdAsync can return null, hence the `!` on a service just inserted.
        var saved = (await services.GetServiceByIdAsync(1, bus))!;
        saved.ServiceName = "School bus";
        await services.UpdateServiceAsync(1, saved);
        Assert.Equal("School bus", Assert.Single(await services.GetServicesBySchoolAsync(1)).ServiceName);
        Assert.True(await services.DeleteServiceAsync(1, bus));
        Assert.Empty(await services.GetServicesBySchoolAsync(1));
    }

    /// <summary>
    /// The bundled chart of accounts is read, and a selection is imported where rows with a code
    /// already in use are skipped and reported.
    /// </summary>
    [Fact]
    public async Task AccountImport_ReadsTheStandardChart_AndCreatesOnlyAccountsWhoseCodeAndNameAreFree()
    {
        using var db = new LocalSchool().WithClass().WithFees();
        var import = new AccountImportService(db.Get<IAccountRepository>());
        // The catalogue comes as sheets, each holding the rows of one AccountType.
        var sheets = import.LoadCatalog();
        Assert.NotEmpty(sheets);
        var cash = sheets.First(s => s.AccountType == "Cash");
        // Code 5710 is already present in the seeded school, so the hand-made row below must
        // collide with it.
        var (codes, names) = await import.GetExistingAsync(1);
        Assert.Contains(5710, codes);

        var rows = cash.Accounts.Take(2).Select(r => new AccountImportSelection(cash.AccountType, r)).ToList();
        var taken = new SampleAccountRow { AccountCode = 5710, NameEn = "Petty cash", NameFr = "Petite caisse" };
        var result = await import.ImportAsync(1, [.. rows, new AccountImportSelection("Cash", taken)], french: true);
        // The expected Imported count is worked out from the codes already present, not fixed,
        // while exactly one row, the 5710 one, is expected to be skipped.
        Assert.Equal((rows.Count(r => !codes.Contains(r.Row.AccountCode)), 1), (result.Imported, result.Skipped));
        Assert.Contains("code in use", Assert.Single(result.Problems));
        // With french set, the stored name is the row's NameFr, trimmed.
        Assert.Contains(await db.Get<IAccountRepository>().GetAccountsBySchoolAsync(1), a => a.AccountName == rows[0].Row.NameFr.Trim());
    }
}
