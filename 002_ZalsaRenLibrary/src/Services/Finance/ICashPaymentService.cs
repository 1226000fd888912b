/*
 * Declares the cash payment service: voucher numbering, and saving or deleting an expense voucher
 * with its salary advance and the payroll entry it pays.
 */
namespace ZalsaRen.Library.Services.Finance;

public interface ICashPaymentService
{
    /// <summary>The next voucher number of the school year, one above the highest in use.</summary>
    Task<long> NextVoucherNumberAsync(long schoolId, long academicYearId, CancellationToken ct = default);

    /// <summary>Saves a new or edited voucher, or refuses it with the figure the refusal names.</summary>
    Task<CashPaymentSaveResult> SaveAsync(long schoolId, long academicYearId, CashPaymentRequest request,
        CancellationToken ct = default);

    /// <summary>Deletes a voucher and its advance, unless the advance has been partly recovered.</summary>
    Task<CashPaymentDeleteResult> DeleteAsync(long schoolId, long paymentId, CancellationToken ct = default);
}
