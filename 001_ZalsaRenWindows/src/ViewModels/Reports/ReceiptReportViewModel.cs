/*
 * Prints a fee receipt for the current school and year. It prepares the FeeReceipt context and
 * reads the receipt's header, its lines and its earlier fee payments all at once. It maps them
 * into a receipt document, attaches verification content tied to the issuing user, and opens the
 * shared receipt preview.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Reports;

/// <summary>
/// Drives the cash-receipt print flow end to end. The receipt screen hands over only the receipt
/// number it already holds — the tenant, year and issuing user are the ambient context's.
/// </summary>
public sealed class ReceiptReportViewModel
{
    private readonly ICollectionRepository _collections;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IReportRunner _runner;
    private readonly IDocumentVerificationService? _verification;
    private readonly IWriterContext? _writer;

    /// <summary>The receipt shows this many earlier payments.</summary>
    private const int EarlierPaymentsShown = 3;

    public ReceiptReportViewModel(
        ICollectionRepository collections,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IReportRunner runner,
        IDocumentVerificationService? verification = null,
        IWriterContext? writer = null)
    {
        _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _verification = verification;
        _writer = writer;
    }

    public async Task PrintAsync(long receiptNumber)
    {
        // A null context throws before any read is started.
        var context = await _runner.PrepareAsync("FeeReceipt") ?? throw ReceiptReports.NotAvailable();
        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        var headerTask = _collections.GetReceiptHeaderAsync(schoolId, receiptNumber, yearId);
        var linesTask = _collections.GetReceiptLinesAsync(schoolId, receiptNumber, yearId);
        // EarlierPaymentsShown is passed as the count; the constant is used nowhere else in this
        // class.
        var earlierTask = _collections.GetEarlierFeePaymentsAsync(schoolId, receiptNumber, yearId, EarlierPaymentsShown);
        // The three reads are independent and run concurrently; all are scoped by the academic
        // year, so a receipt number is looked up within the current year.
        await Task.WhenAll(headerTask, linesTask, earlierTask);

        // The earlier payments reach the mapper as its last argument, after the year name.
        var document = ReceiptMapper.Fee(
            receiptNumber, headerTask.Result, linesTask.Result, context.School,
            _schoolContext.CurrentAcademicYearName, earlierTask.Result);

        // Verification is computed from the finished document, so it must follow the mapping; a
        // throw here stops the preview.
        document.QrContent = await PrintVerification.ForReceiptAsync(
            _verification, document, schoolId, yearId, IssuedBy());

        // Receipt 1042 gives Receipt_1042, the same pattern the other-income receipt uses.
        ReceiptReports.Preview(_runner, context, document, _localization.Translate("Receipt_Report_Title", "Cash receipt"),
            $"Receipt_{receiptNumber}");
    }

    /// <summary>The print attributed to whoever has signed in; anonymous only before sign-in.</summary>
    private long? IssuedBy() => _writer is { IsInitialized: true } ? _writer.CurrentUserId : null;
}
