/*
 * Declares the fee collection service: a student's fee sheet, saving one receipt's entries and
 * deleting a receipt.
 */
namespace ZalsaRen.Library.Services.Finance;

public interface IFeeCollectionService
{
    /// <summary>One line per fee charged to the class, with what the student paid and was discounted;
    /// the rows of a receipt being edited are shown as its amounts.</summary>
    Task<FeeCollectionSheet> GetSheetAsync(long schoolId, long academicYearId, long classId, long studentId,
        long? editReceiptNumber = null, CancellationToken ct = default);

    /// <summary>Writes every entry under one receipt number, or refuses the whole request.</summary>
    Task<FeeCollectionSaveResult> SaveAsync(long schoolId, FeeCollectionRequest request, CancellationToken ct = default);

    /// <summary>Removes every row carrying the receipt number.</summary>
    Task<FeeCollectionDeleteResult> DeleteReceiptAsync(long schoolId, long receiptNumber, CancellationToken ct = default);
}
