/*
 * Prints a service receipt for the current school and year. It prepares the ServiceReceipt
 * context, reads the receipt's header and lines together, and maps them into a receipt document.
 * It then attaches verification content built with the issuing user and opens the shared receipt
 * preview.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Reports;

/// <summary>
/// Runs the service-receipt report: reads one service receipt's header and lines, builds the
/// receipt with its verification QR, and previews it. Reuses the <see cref="ReceiptReports"/>
/// preview; uses the current school and year.
/// </summary>
public sealed class ServiceReceiptReportViewModel
{
    private readonly ICollectionRepository _collections;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IReportRunner _runner;
    private readonly IDocumentVerificationService? _verification;
    private readonly IWriterContext? _writer;

    public ServiceReceiptReportViewModel(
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
        // Throws the ReceiptReports exception when the context is null, before anything is read.
        var context = await _runner.PrepareAsync("ServiceReceipt") ?? throw ReceiptReports.NotAvailable();
        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        var headerTask = _collections.GetServiceReceiptHeaderAsync(schoolId, receiptNumber, yearId);
        var linesTask = _collections.GetServiceReceiptLinesAsync(schoolId, receiptNumber, yearId);
        // Header and lines are read concurrently, both scoped by the academic year; Result does
        // not block after WhenAll.
        await Task.WhenAll(headerTask, linesTask);

        // Unlike the fee receipt, no earlier payments are passed.
        var document = ReceiptMapper.Service(receiptNumber, headerTask.Result, linesTask.Result,
            context.School, _schoolContext.CurrentAcademicYearName);

        // Must come after mapping, since the verification step receives the document.
        document.QrContent = await PrintVerification.ForReceiptAsync(
            _verification, document, schoolId, yearId, IssuedBy());

        // Receipt 57 gives ServiceReceipt_57, a prefix distinct from the fee and other-income
        // receipts.
        ReceiptReports.Preview(_runner, context, document, _localization.Translate("ServiceReceipt_Report_Title", "Service receipt"),
            $"ServiceReceipt_{receiptNumber}");
    }

    /// <summary>
    /// The signed-in user's id, or null while no writer context is present or it is not
    /// initialized.
    /// </summary>
    private long? IssuedBy() => _writer is { IsInitialized: true } ? _writer.CurrentUserId : null;
}
