/*
 * Asks the verification service to issue a verification link for a printed receipt or student
 * record, and returns the link's Url or an empty string. For receipts, the concrete receipt type
 * is mapped to a document kind, and the payer or student, class, year, total and lines are copied
 * into a snapshot. Student records arrive with their kind, snapshot and headline already chosen by
 * the caller. A missing service, a non-positive id or any exception all give an empty string.
 */
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Documents.Receipts;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Issues the proof that a printed document is the document it claims to be — the bit of paper
/// a parent and the school have in common, with a code that means nothing to a person looking
/// at it cold and means something to the system.
///
/// <para>Best-effort by construction: a school that never set a public address still wants the
/// receipt today. A failed issue logs (the service does that itself) and the receipt prints
/// without a code it could not mint.</para>
/// </summary>
public static class PrintVerification
{
    /// <summary>Currency of the stored amounts — CFA, printed as FCFA.</summary>
    private const string Currency = "FCFA";

    /// <summary>The address of the receipt to be printed, or empty when it could not be issued.</summary>
    public static async Task<string> ForReceiptAsync(
        IDocumentVerificationService? verification,
        ReceiptDocument receipt,
        long schoolId,
        long academicYearId,
        long? issuedBy)
    {
        // Without a service, a receipt or a positive school id, the service is never called.
        if (verification is null || receipt is null || schoolId <= 0)
        {
            return string.Empty;
        }

        try
        {
            // KindOf and SnapshotOf throw for receipt types they do not know; because they run
            // inside the try, such a receipt also prints without a link.
            var kind = KindOf(receipt);
            // The receipt number takes the slot the student call fills with the student id, and
            // the academic year id fills both the period and year slots. The amount received is
            // the headline figure.
            var issued = await verification.IssueAsync(new DocumentIssueRequest(
                schoolId, kind, receipt.ReceiptNumber, academicYearId, academicYearId, receipt.AmountReceived, SnapshotOf(receipt), issuedBy));
            return issued.Url;
        }
        catch (Exception)
        {
            // Recorded already (the service logs its own faults). Print without the code.
            return string.Empty;
        }
    }

    /// <summary>
    /// The address of a student's record document. Left empty when it could not be issued, so the
    /// document prints without a code it could not mint.
    /// </summary>
    public static async Task<string> ForStudentDocumentAsync(
        IDocumentVerificationService? verification,
        VerifiableDocument kind,
        long schoolId,
        long studentId,
        long periodId,
        long academicYearId,
        long headline,
        object snapshot,
        long? issuedBy)
    {
        // Only the school and student ids are checked here; the period id, year id and snapshot
        // are passed on as given.
        if (verification is null || schoolId <= 0 || studentId <= 0)
        {
            return string.Empty;
        }

        try
        {
            var issued = await verification.IssueAsync(new DocumentIssueRequest(
                schoolId, kind, studentId, periodId, academicYearId, headline, snapshot, issuedBy));
            return issued.Url;
        }
        catch (Exception)
        {
            // Recorded already (the service logs its own faults). Print without the code.
            return string.Empty;
        }
    }

    /// <summary>
    /// Each of the three receipt classes maps to its own kind; any other subtype throws.
    /// </summary>
    private static VerifiableDocument KindOf(ReceiptDocument receipt) => receipt switch
    {
        FeeReceiptDocument => VerifiableDocument.FeeReceipt,
        ServiceReceiptDocument => VerifiableDocument.ServiceReceipt,
        OtherIncomeReceiptDocument => VerifiableDocument.OtherIncomeReceipt,
        _ => throw new ArgumentOutOfRangeException(nameof(receipt), $"No document kind for {receipt.GetType().Name}."),
    };

    /// <summary>
    /// Fee and service receipts record the student and class and leave the payer null; other-income
    /// receipts record only the payer. An other-income line reads "Source — Details", or just
    /// Source when the details are blank. For example, "Donation" with "Parents' association" gives
    /// "Donation — Parents' association".
    /// </summary>
    private static ReceiptSnapshot SnapshotOf(ReceiptDocument receipt) => receipt switch
    {
        FeeReceiptDocument fee => new ReceiptSnapshot(
            Payer: null, Blank(fee.StudentName), Blank(fee.ClassName), fee.AcademicYear, fee.TotalPaid, Currency,
            [.. fee.Lines.Select(l => new SnapshotLine(l.FeeName, l.AmountPaid))]),
        ServiceReceiptDocument service => new ReceiptSnapshot(
            Payer: null, Blank(service.StudentName), Blank(service.ClassName), service.AcademicYear, service.TotalPaid, Currency,
            [.. service.Lines.Select(l => new SnapshotLine(l.ServiceName, l.AmountPaid))]),
        OtherIncomeReceiptDocument other => new ReceiptSnapshot(
            Payer: Blank(other.PayerName), Student: null, Class: null, other.AcademicYear, other.Total, Currency,
            [.. other.Lines.Select(l => new SnapshotLine(string.IsNullOrWhiteSpace(l.Details) ? l.Source : $"{l.Source} — {l.Details}", l.Amount))]),
        _ => throw new ArgumentOutOfRangeException(nameof(receipt)),
    };

    /// <summary>
    /// Empty or whitespace-only text becomes null, so the snapshot never stores blank names.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
