/*
 * Declares collection access for one school. Listings come per academic year in several shapes:
 * all rows, student rows, fee rows, service rows and other income. Receipts are built from a
 * header read and a line read, in fee and service forms, each keyed by receipt number and year.
 * New receipts take their number from one of two next-number reads before insert.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Collection data access.
/// </summary>
public interface ICollectionRepository
{
    Task<List<Models.Collection>> GetCollectionsBySchoolAsync(long schoolId, long academicYearId);

    /// <summary>The Student Collection List.</summary>
    Task<List<Models.Collection>> GetStudentCollectionsBySchoolAsync(long schoolId, long academicYearId);

    // Receipt assembly.
    Task<Models.DTOs.ReceiptHeaderDto> GetReceiptHeaderAsync(long schoolId, long receiptNumber, long academicYearId);
    Task<List<Models.DTOs.ReceiptLineDto>> GetReceiptLinesAsync(long schoolId, long receiptNumber, long academicYearId);
    /// <summary>
    /// count sets how many earlier fee payments come back alongside the receipt.
    /// </summary>
    Task<List<Models.DTOs.EarlierFeePaymentDto>> GetEarlierFeePaymentsAsync(long schoolId, long receiptNumber, long academicYearId, int count);
    Task<Models.DTOs.ReceiptHeaderDto> GetServiceReceiptHeaderAsync(long schoolId, long receiptNumber, long academicYearId);
    Task<List<Models.DTOs.ServiceReceiptLineDto>> GetServiceReceiptLinesAsync(long schoolId, long receiptNumber, long academicYearId);

    /// <summary>General income rows (FeeId IS NULL) for the "Other Income" tab.</summary>
    Task<List<Models.Collection>> GetOtherIncomeAsync(long schoolId, long academicYearId);

    /// <summary>Next free anonymous receipt number within a tenant DB.
    /// School-scoped because each tenant has its own numbering sequence.</summary>
    Task<long> GetNextOtherIncomeReceiptNumberAsync(long schoolId);
    Task<List<Models.DTOs.FeeCollectionRowDto>> GetFeeCollectionsBySchoolAsync(long schoolId, long academicYearId);
    Task<List<Models.DTOs.ServiceCollectionDto>> GetServiceCollectionsBySchoolAsync(long schoolId, long academicYearId);
    Task<List<Models.Collection>> GetCollectionsByStudentAsync(long schoolId, long studentId, long academicYearId);
    Task<Models.Collection> GetCollectionByIdAsync(long schoolId, long id);
    /// <summary>
    /// Unlike the receipt assembly reads, this takes no academic year, only the receipt number.
    /// </summary>
    Task<List<Models.Collection>> GetCollectionsByReceiptAsync(long schoolId, long receiptNumber);
    /// <summary>
    /// Fee receipts and other income each have their own next-number read.
    /// </summary>
    Task<long> GetNextReceiptNumberAsync(long schoolId);
    Task<long> InsertCollectionAsync(long schoolId, Models.Collection collection);
    Task<bool> UpdateCollectionAsync(long schoolId, Models.Collection collection);
    Task<bool> DeleteCollectionAsync(long schoolId, long id);
}
