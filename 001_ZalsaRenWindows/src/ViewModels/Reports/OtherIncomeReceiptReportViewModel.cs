/*
 * Prints one other-income receipt for the ambient school. It prepares the report context, reads
 * the receipt's collection lines and the school's accounts together, and maps them into a receipt
 * document. It then attaches verification content and hands the document to the shared receipt
 * preview. The optional verification service and writer context are used only in the verification
 * step.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Reports;

/// <summary>
/// Runs the cash receipt (other income) report: reads one receipt's lines, resolves the account
/// labels, builds the receipt with its verification QR, and previews it. Reuses the
/// <see cref="ReceiptReports"/> preview; uses the current school and year.
/// </summary>
public sealed class OtherIncomeReceiptReportViewModel
{
    private readonly ICollectionRepository _collections;
    private readonly IAccountRepository _accounts;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IReportRunner _runner;
    private readonly IDocumentVerificationService? _verification;
    private readonly IWriterContext? _writer;

    public OtherIncomeReceiptReportViewModel(
        ICollectionRepository collections,
        IAccountRepository accounts,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IReportRunner runner,
        IDocumentVerificationService? verification = null,
        IWriterContext? writer = null)
    {
        _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _verification = verification;
        _writer = writer;
    }

    public async Task PrintAsync(long receiptNumber)
    {
        // A null context throws the ReceiptReports exception before any data is read.
        var context = await _runner.PrepareAsync("OtherIncomeReceipt") ?? throw ReceiptReports.NotAvailable();
        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        // Lines and accounts are independent, so both reads run at once and Result does not block
        // after WhenAll. Unlike the fee receipt, neither read is scoped by academic year.
        var rowsTask = _collections.GetCollectionsByReceiptAsync(schoolId, receiptNumber);
        var accountsTask = _accounts.GetAccountsBySchoolAsync(schoolId);
        await Task.WhenAll(rowsTask, accountsTask);

        // Account id to name, for the mapper to label each line; a repeated account id would make
        // ToDictionary throw.
        var accounts = accountsTask.Result.ToDictionary(a => a.Id, a => a.AccountName);
        var document = ReceiptMapper.OtherIncome(
            receiptNumber, rowsTask.Result, accounts, context.School, _schoolContext.CurrentAcademicYearName);

        // The document has to be mapped first because the verification step receives it; the
        // issuing user is whoever IssuedBy resolves.
        document.QrContent = await PrintVerification.ForReceiptAsync(
            _verification, document, schoolId, yearId, IssuedBy());

        // The last argument is built from the number, so receipt 1042 gives Receipt_1042.
        ReceiptReports.Preview(_runner, context, document, _localization.Translate("OtherIncomeReceipt_Title", "Cash receipt"),
            $"Receipt_{receiptNumber}");
    }

    /// <summary>
    /// Null when no writer context was supplied or it is not yet initialized; otherwise the
    /// signed-in user's id.
    /// </summary>
    private long? IssuedBy() => _writer is { IsInitialized: true } ? _writer.CurrentUserId : null;
}
