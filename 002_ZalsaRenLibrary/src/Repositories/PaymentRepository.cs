/*
 * Reads and writes expense payment rows for a school, with lists filtered to one academic year.
 * Inserts take a fresh key from the id generator. Every insert, update and delete is followed by a
 * sync-tracker entry whose failure is swallowed, so the database write stands even when logging
 * fails. The reads and writes share the same twelve-column shape, so a new column has to be added
 * to the two SELECTs, the INSERT and the UPDATE.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Repository for the payments table.
/// </summary>
public class PaymentRepository : IPaymentRepository
{
    private readonly IDataAccess  _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public PaymentRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess   = dataAccess   ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator  = idGenerator  ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker  = syncTracker  ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<Payment>> GetPaymentsBySchoolAsync(
        long schoolId, long academicYearId)
    {
        // Newest transactions come first; payments from the same school's other academic years are
        // excluded.
        const string sql = @"SELECT Id, SchoolId, AcademicYearId,
                           CashAccount, ExpenseAccount, TransactionDate,
                           VoucherNumber, AmountPaid, TransactionDetails,
                           EmployeeId, PaymentType, PayrollEntryId
                    FROM payments
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                    ORDER BY TransactionDate DESC;";
        return await _dataAccess.LoadDataAsync<Payment, object>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    public async Task<Payment?> GetPaymentByIdAsync(long schoolId, long id)
    {
        const string sql = @"SELECT Id, SchoolId, AcademicYearId,
                           CashAccount, ExpenseAccount, TransactionDate,
                           VoucherNumber, AmountPaid, TransactionDetails,
                           EmployeeId, PaymentType, PayrollEntryId
                    FROM payments
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        var result = await _dataAccess.LoadDataAsync<Payment, object>(
            sql, new { Id = id, SchoolId = schoolId }, ConnName);
        // Returns null when the id does not exist or belongs to another school.
        return result.FirstOrDefault();
    }

    public async Task<long> InsertPaymentAsync(long schoolId, Payment payment)
    {
        // The schoolId argument overrides the payment's own SchoolId, and any existing Id is
        // always replaced by a generated one; the caller sees both changes afterwards.
        payment.SchoolId = schoolId;
        payment.Id = await _idGenerator.NextIdAsync("payments", schoolId);

        const string sql = @"INSERT INTO payments
                        (Id, SchoolId, AcademicYearId,
                         CashAccount, ExpenseAccount, TransactionDate,
                         VoucherNumber, AmountPaid, TransactionDetails,
                         EmployeeId, PaymentType, PayrollEntryId)
                    VALUES
                        (@Id, @SchoolId, @AcademicYearId,
                         @CashAccount, @ExpenseAccount, @TransactionDate,
                         @VoucherNumber, @AmountPaid, @TransactionDetails,
                         @EmployeeId, @PaymentType, @PayrollEntryId);";
        await _dataAccess.SaveDataAsync(sql, payment, ConnName);
        try { await _syncTracker.LogChangeAsync("payments", "INSERT", schoolId, payment.Id, payment); } catch { }
        return payment.Id;
    }

    public async Task<bool> UpdatePaymentAsync(long schoolId, Payment payment)
    {
        // SchoolId is absent from the SET list, so an update never moves a payment between
        // schools. The WHERE clause binds Id and SchoolId from the payment object, whose SchoolId
        // is set from the schoolId argument first.
        payment.SchoolId = schoolId;
        const string sql = @"UPDATE payments SET
                        AcademicYearId = @AcademicYearId,
                        CashAccount = @CashAccount, ExpenseAccount = @ExpenseAccount,
                        TransactionDate = @TransactionDate, VoucherNumber = @VoucherNumber,
                        AmountPaid = @AmountPaid, TransactionDetails = @TransactionDetails,
                        EmployeeId = @EmployeeId, PaymentType = @PaymentType,
                        PayrollEntryId = @PayrollEntryId
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, payment, ConnName);
        try { await _syncTracker.LogChangeAsync("payments", "UPDATE", schoolId, payment.Id, payment); } catch { }
        return true;
    }

    public async Task<bool> DeletePaymentAsync(long schoolId, long id)
    {
        // Rows are removed outright, unlike pay components, and the sync entry carries only the
        // key.
        const string sql = "DELETE FROM payments WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("payments", "DELETE", schoolId, id); } catch { }
        return true;
    }
}
