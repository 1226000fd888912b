/*
 * Reads and writes the collections table for one school at a time, and builds the data behind
 * printed fee and service receipts from those same rows. Plain list queries return Collection
 * rows, while the report queries join in names from the students, classes, fees, accounts and
 * service tables. Receipt numbers are carved out of a per-writer block chosen from the writer
 * context, with fee receipts in the low half and Other Income receipts in the high half. Every
 * write goes to the database first and is then offered to the sync tracker, whose failures are
 * swallowed. Receipt headers first aggregate the receipt's rows, then call the matching line query
 * so the header total balance is the sum of the printed lines' balances.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Every query is scoped by a school id, and most also take an academic year id; all database calls
/// go through the same connection name.
/// </summary>
public class CollectionRepository : ICollectionRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Supplies CurrentOrdinal, which picks the receipt number block this instance writes into.
    /// </summary>
    private readonly IWriterContext _writerContext;
    private const string ConnName = "Default";

    /// <summary>
    /// Width of one writer's receipt number block; with ordinal n the block spans n × 1,000,000 up
    /// to, but not including, (n + 1) × 1,000,000.
    /// </summary>
    private const long ReceiptBlockSize = 1_000_000L;

    // Where "Other Income" receipts sit inside this writer's block: fee receipts
    // use the low half, Other Income receipts the high half.
    private const long OtherIncomeOffset = 500_000L;

    /// <summary>
    /// All four dependencies are required; a null argument throws ArgumentNullException at
    /// construction rather than failing later inside a query.
    /// </summary>
    public CollectionRepository(IDataAccess dataAccess, IIdGenerator idGenerator,
        ISyncTracker syncTracker, IWriterContext writerContext)
    {
        _dataAccess = dataAccess
            ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator
            ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker
            ?? throw new ArgumentNullException(nameof(syncTracker));
        _writerContext = writerContext
            ?? throw new ArgumentNullException(nameof(writerContext));
    }

    /// <summary>
    /// Returns every collection type for the school and year, newest first, with no tie-break for
    /// rows sharing a TransactionDate.
    /// </summary>
    public async Task<List<Collection>> GetCollectionsBySchoolAsync(long schoolId, long academicYearId)
    {
        var sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, StudentId,
                           SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                           ReceiptNumber, AmountReceived, TransactionDetails,
                           CollectionType, IncomeAccount, PayerName
                    FROM collections
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                    ORDER BY TransactionDate DESC;";
        return await _dataAccess.LoadDataAsync<Collection, dynamic>(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }
    /// <summary>
    /// Same columns and ordering as the school-wide list, narrowed to one student in one academic
    /// year.
    /// </summary>
    public async Task<List<Collection>> GetCollectionsByStudentAsync(long schoolId, long studentId, long academicYearId)
    {
        var sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, StudentId,
                           SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                           ReceiptNumber, AmountReceived, TransactionDetails,
                           CollectionType, IncomeAccount, PayerName
                    FROM collections
                    WHERE SchoolId = @SchoolId AND StudentId = @StudentId AND AcademicYearId = @AcademicYearId
                    ORDER BY TransactionDate DESC;";
        return await _dataAccess.LoadDataAsync<Collection, dynamic>(sql, new { SchoolId = schoolId, StudentId = studentId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// Returns null when no row has this Id for this school, so an Id belonging to another school
    /// is treated as not found.
    /// </summary>
    public async Task<Collection?> GetCollectionByIdAsync(long schoolId, long id)
    {
        var sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, StudentId,
                           SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                           ReceiptNumber, AmountReceived, TransactionDetails,
                           CollectionType, IncomeAccount, PayerName
                    FROM collections
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        // The Id and SchoolId pair matches at most one row, so FirstOrDefault just turns an empty
        // list into null.
        var results = await _dataAccess.LoadDataAsync<Collection, dynamic>(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        return results.FirstOrDefault();
    }

    /// <summary>
    /// The lines that make up one printed receipt, in the order they were entered.
    /// Every one of them comes from the <c>collections</c> table, so reprints of the
    /// same receipt show the same rows.
    /// </summary>
    public async Task<List<Collection>> GetCollectionsByReceiptAsync(long schoolId, long receiptNumber)
    {
        // No academic year filter is applied here, so every row of the school carrying this
        // receipt number comes back, whatever year it was recorded in.
        var sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, StudentId,
                           SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                           ReceiptNumber, AmountReceived, TransactionDetails,
                           CollectionType, IncomeAccount, PayerName
                    FROM collections
                    WHERE SchoolId = @SchoolId AND ReceiptNumber = @ReceiptNumber
                    -- Deliberately BY ID, unlike the other list queries. These are
                    -- the lines of a single printed receipt, all written by one
                    -- device in one transaction, so Id order is the order the
                    -- cashier entered them. Sorting by fee or service name instead
                    -- would reorder receipts that have already been issued.
                    ORDER BY Id;";
        return await _dataAccess.LoadDataAsync<Collection, dynamic>(
            sql, new { SchoolId = schoolId, ReceiptNumber = receiptNumber }, ConnName);
    }

    /// <summary>
    /// The next fee receipt number this device may issue.
    ///
    /// It reads the highest receipt this device has written in the low half of its
    /// block - the maximum, not a count of rows, because a count stops matching the
    /// block the day a receipt line is deleted. A device with no receipts yet starts
    /// just above its block's bottom rather than at "1", which would collide with
    /// every other device's opening number.
    /// </summary>
    public Task<long> GetNextReceiptNumberAsync(long schoolId)
    {
        // Example: with CurrentOrdinal 3 the block starts at 3,000,000, so fee receipts live in
        // [3,000,000, 3,500,000).
        var block = _writerContext.CurrentOrdinal * ReceiptBlockSize;
        return NextReceiptInRangeAsync(schoolId, block, block + OtherIncomeOffset);
    }

    /// <summary>
    /// The next Other Income receipt number this device may issue, taken from the
    /// high half of this writer's block.
    /// </summary>
    public Task<long> GetNextOtherIncomeReceiptNumberAsync(long schoolId)
    {
        // Example: with CurrentOrdinal 3 this range is [3,500,000, 4,000,000), so the first Other
        // Income receipt on that device is 3,501,001.
        var block = _writerContext.CurrentOrdinal * ReceiptBlockSize;
        return NextReceiptInRangeAsync(schoolId, block + OtherIncomeOffset, block + ReceiptBlockSize);
    }

    /// <summary>
    /// The lower bound is inclusive and the upper bound exclusive, so the two halves of a block
    /// never share a number. Only rows of the given school inside the range are looked at, whatever
    /// their collection type or academic year.
    /// </summary>
    private async Task<long> NextReceiptInRangeAsync(long schoolId, long low, long high)
    {
        // CAST AS SIGNED makes this read back as a 64-bit integer.
        var sql = @"SELECT CAST(COALESCE(MAX(ReceiptNumber), @Low + 1000) + 1 AS SIGNED)
                    FROM collections
                    WHERE SchoolId = @SchoolId
                      AND ReceiptNumber >= @Low AND ReceiptNumber < @High;";
        // With no rows in range, MAX is NULL and COALESCE substitutes low + 1000, so the query
        // yields low + 1001. Example: low 3,000,000 with stored maximum 3,001,057 yields
        // 3,001,058.
        var results = await _dataAccess.LoadDataAsync<long, dynamic>(sql, new { SchoolId = schoolId, Low = low, High = high }, ConnName);
        // An empty result gives 0 here, which the check below replaces with the range's first
        // number.
        var next = results.FirstOrDefault();
        // Anything not above the range's bottom falls back to the range's first number.
        return next > low ? next : low + 1001;
    }

    /// <summary>
    /// Rows whose CollectionType is NULL are dropped as well, because a comparison with NULL is
    /// never true.
    /// </summary>
    public async Task<List<Collection>> GetStudentCollectionsBySchoolAsync(long schoolId, long academicYearId)
    {
        // All student-paid collections for the year: fees and services are both
        // student payments and share one receipt sequence. Other Income is
        // institutional and deliberately excluded.
        var sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, StudentId,
                           SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                           ReceiptNumber, AmountReceived, TransactionDetails,
                           CollectionType, IncomeAccount, PayerName
                    FROM collections
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                      AND CollectionType <> 'Other'
                    ORDER BY TransactionDate DESC;";
        return await _dataAccess.LoadDataAsync<Collection, dynamic>(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    public async Task<List<Collection>> GetOtherIncomeAsync(long schoolId, long academicYearId)
    {
        // Ties on TransactionDate are broken by Id DESC, so entries made on the same date still
        // come back in a stable order.
        var sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, StudentId,
                           SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                           ReceiptNumber, AmountReceived, TransactionDetails,
                           CollectionType, IncomeAccount, PayerName
                    FROM collections
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                      AND CollectionType = 'Other'
                    ORDER BY TransactionDate DESC, Id DESC;";
        return await _dataAccess.LoadDataAsync<Collection, dynamic>(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// The passed Collection is changed in place: SchoolId is overwritten with the argument and Id
    /// is filled from the generator. The caller's object therefore carries the new Id after the
    /// call.
    /// </summary>
    public async Task<long> InsertCollectionAsync(long schoolId, Collection collection)
    {
        collection.SchoolId = schoolId;
        // The Id is generated per table and school before the INSERT, so the row and the sync log
        // entry share the same key.
        collection.Id = await _idGenerator.NextIdAsync("collections", schoolId);
        var sql = @"INSERT INTO collections
                        (Id, SchoolId, AcademicYearId, ClassId, StudentId,
                         SchoolFeeId, ServiceRegistrationId, CashAccount, TransactionDate,
                         ReceiptNumber, AmountReceived, TransactionDetails,
                         CollectionType, IncomeAccount, PayerName)
                    VALUES
                        (@Id, @SchoolId, @AcademicYearId, @ClassId, @StudentId,
                         @SchoolFeeId, @ServiceRegistrationId, @CashAccount, @TransactionDate,
                         @ReceiptNumber, @AmountReceived, @TransactionDetails,
                         @CollectionType, @IncomeAccount, @PayerName);";
        // The same Collection object supplies the SQL parameters by property name and, below, the
        // sync payload, so both carry the generated Id and the forced SchoolId.
        await _dataAccess.SaveDataAsync(sql, collection, ConnName);

        // Log "receipt" changes so they sync to other PCs.
        try
        {
            // This runs only after the INSERT has been awaited, so a change is logged only for a
            // row that was written.
            await _syncTracker.LogChangeAsync("collections", "INSERT", schoolId, collection.Id, collection);
        }
        catch { /* never break the receipt if logging fails */ }

        // The generated Id is returned to the caller even if the sync log step failed.
        return collection.Id;
    }

    /// <summary>
    /// Every column except Id and SchoolId is rewritten from the object, so the caller must pass a
    /// fully populated Collection; a property left unset overwrites the stored value.
    /// </summary>
    public async Task<bool> UpdateCollectionAsync(long schoolId, Collection collection)
    {
        // As on insert, SchoolId is forced to the argument, so the WHERE clause and the sync log
        // entry both use the school the caller named.
        collection.SchoolId = schoolId;
        var sql = @"UPDATE collections SET
                        AcademicYearId = @AcademicYearId, ClassId = @ClassId, StudentId = @StudentId,
                        SchoolFeeId = @SchoolFeeId, ServiceRegistrationId = @ServiceRegistrationId, CashAccount = @CashAccount,
                        TransactionDate = @TransactionDate, ReceiptNumber = @ReceiptNumber,
                        AmountReceived = @AmountReceived, TransactionDetails = @TransactionDetails,
                        CollectionType = @CollectionType, IncomeAccount = @IncomeAccount,
                        PayerName = @PayerName
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, collection, ConnName);

        // As on insert, a logging failure is swallowed so the saved update still stands.
        try
        {
            await _syncTracker.LogChangeAsync("collections", "UPDATE", schoolId, collection.Id, collection);
        }
        catch { }

        // Always true; the number of rows affected is not checked.
        return true;
    }

    /// <summary>
    /// Fee collections for paid fees report, joining student, class, fee and
    /// cash account info via LEFT JOINs. Only rows where SchoolFeeId is set
    /// are returned.
    /// </summary>
    public async Task<List<FeeCollectionRowDto>> GetFeeCollectionsBySchoolAsync(long schoolId, long academicYearId)
    {
        // Every join is a LEFT JOIN, so a payment still appears when its student, class, fee or
        // account row is missing, with blank text in place of the name. The fee name goes through
        // schoolfees to fees, so both links must exist for FeeName to be filled.
        var sql = @"SELECT
                        c.Id, c.AcademicYearId, c.ClassId, c.StudentId, c.SchoolFeeId,
                        c.CashAccount, c.TransactionDate, c.ReceiptNumber,
                        c.AmountReceived, c.TransactionDetails,
                        -- COALESCE each half: concatenation propagates NULL, so a pupil
                        -- recorded without a last name would have no name at all here.
                        TRIM(COALESCE(st.FirstName, '') || ' ' ||
                             COALESCE(st.LastName, '')) AS StudentName,
                        COALESCE(st.StudentCode, '')    AS StudentCode,
                        COALESCE(cl.ClassName, '')      AS ClassName,
                        COALESCE(f.FeeName, '')         AS FeeName,
                        COALESCE(a.AccountName, '')     AS CashAccountName
                    FROM collections c
                    LEFT JOIN students     st ON st.Id = c.StudentId
                    LEFT JOIN classes      cl ON cl.Id = c.ClassId
                    LEFT JOIN schoolfees   sf ON sf.Id = c.SchoolFeeId
                    LEFT JOIN fees         f  ON f.Id  = sf.FeeId
                    LEFT JOIN accounts     a  ON a.Id  = c.CashAccount
                    WHERE c.SchoolId       = @SchoolId
                      AND c.AcademicYearId = @AcademicYearId
                      AND c.SchoolFeeId IS NOT NULL
                    ORDER BY c.TransactionDate DESC, c.ReceiptNumber DESC, c.Id DESC;";
        // Ties on date fall back to ReceiptNumber DESC and then Id DESC, so lines on the same
        // receipt keep a stable order.
        return await _dataAccess.LoadDataAsync<FeeCollectionRowDto, dynamic>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// Service collections for the service-transactions report. Only rows where
    /// ServiceRegistrationId is set are returned.
    /// Orders by TransactionDate DESC, ReceiptNumber DESC.
    /// </summary>
    public async Task<List<ServiceCollectionDto>> GetServiceCollectionsBySchoolAsync(long schoolId, long academicYearId)
    {
        // The INNER JOINs drop any collection whose service registration or service row no longer
        // exists. ClassName and ServiceName are not wrapped in COALESCE, so ClassName can come
        // back null when the class link is missing.
        var sql = @"SELECT
                        c.Id, c.SchoolId, c.AcademicYearId, c.ClassId, c.StudentId,
                        c.ServiceRegistrationId, c.CashAccount, c.TransactionDate,
                        c.ReceiptNumber, c.AmountReceived, c.TransactionDetails,
                        -- COALESCE each half, as the grouped queries further down this
                        -- file already do: concatenation propagates NULL, so a student
                        -- recorded without a last name would have no name at all here.
                        TRIM(COALESCE(st.FirstName, '') || ' ' ||
                             COALESCE(st.LastName, '')) AS StudentName,
                        cl.ClassName,
                        svc.ServiceName
                    FROM collections c
                    INNER JOIN serviceregistration sr  ON sr.Id  = c.ServiceRegistrationId
                    INNER JOIN services            svc ON svc.Id = sr.ServiceId
                    LEFT  JOIN students            st  ON st.Id  = c.StudentId
                    LEFT  JOIN classes             cl  ON cl.Id  = c.ClassId
                    WHERE c.SchoolId = @SchoolId AND c.AcademicYearId = @AcademicYearId
                      AND c.ServiceRegistrationId IS NOT NULL
                    ORDER BY c.TransactionDate DESC, c.ReceiptNumber DESC;";
        // Rows sharing a date and receipt number have no further tie-break, so their relative
        // order is left to the database.
        return await _dataAccess.LoadDataAsync<ServiceCollectionDto, dynamic>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// The school id in the WHERE clause keeps an Id from another school from deleting anything;
    /// such a call still logs a DELETE and returns true.
    /// </summary>
    public async Task<bool> DeleteCollectionAsync(long schoolId, long id)
    {
        var sql = @"DELETE FROM collections WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);

        try
        {
            // A DELETE log entry carries no payload, only the table, school and Id.
            await _syncTracker.LogChangeAsync("collections", "DELETE", schoolId, id, null);
        }
        catch { }

        return true;
    }

    // --- Receipt print data ---

    public async Task<ReceiptHeaderDto?> GetReceiptHeaderAsync(long schoolId, long receiptNumber, long academicYearId)
    {
        // One row per receipt comes out of the GROUP BY. MIN over the student and class columns
        // picks a single value when the receipt's rows disagree, and the name falls back to '—'
        // when the trimmed first and last name is empty. TotalAmountPaid sums every row of the
        // receipt in this year, whatever its type.
        var sql = @"
            SELECT
                c.ReceiptNumber                                          AS ReceiptNumber,
                MIN(c.TransactionDate)                                   AS TransactionDate,
                COALESCE(MIN(st.StudentCode), '')                        AS StudentCode,
                COALESCE(NULLIF(MIN(TRIM(COALESCE(st.FirstName, '') || ' ' ||
                                         COALESCE(st.LastName, ''))), ''), '—')
                                                                         AS StudentFullName,
                COALESCE(MIN(cl.ClassCode), '')                          AS ClassCode,
                COALESCE(MIN(cl.ClassName), '—')                         AS ClassName,
                COALESCE(MIN(ay.AcademicYear), '')                       AS AcademicYear,
                SUM(c.AmountReceived)                                    AS TotalAmountPaid,
                MAX(c.TransactionDetails)                                AS TransactionDetails
            FROM collections c
            LEFT JOIN students      st ON st.Id = c.StudentId
            LEFT JOIN classes       cl ON cl.Id = c.ClassId
            LEFT JOIN academicyears ay ON ay.Id = c.AcademicYearId
            WHERE c.SchoolId       = @SchoolId
              AND c.ReceiptNumber  = @ReceiptNumber
              AND c.AcademicYearId = @AcademicYearId
            GROUP BY c.ReceiptNumber;";
        var results = await _dataAccess.LoadDataAsync<ReceiptHeaderDto, dynamic>(
            sql, new { SchoolId = schoolId, ReceiptNumber = receiptNumber, AcademicYearId = academicYearId }, ConnName);
        // No row means no collection with this receipt number in this year, and null is returned
        // without running the line query.
        var header = results.FirstOrDefault();
        if (header == null) return null;

        // Recompute TotalBalance from the same line data that drives the printed
        // receipt - keeps the two impossible to diverge.
        var lines = await GetReceiptLinesAsync(schoolId, receiptNumber, academicYearId);
        // Balance is read from each ReceiptLineDto as that type reports it. The total therefore
        // follows whichever line query ran, the student one or the receipt-only one.
        header.TotalBalance = lines.Sum(l => l.Balance);
        return header;
    }

    /// <summary>
    /// Fee receipts are built either from the student's whole fee schedule, when the receipt names
    /// a student, or only from the receipt's own fee rows otherwise.
    /// </summary>
    public async Task<List<ReceiptLineDto>> GetReceiptLinesAsync(long schoolId, long receiptNumber, long academicYearId)
    {
        // The student and class come from the receipt's own rows. A receipt with no
        // student (e.g. Other Income) prints only the lines it holds.
        var receipt = await GetCollectionsByReceiptAsync(schoolId, receiptNumber);
        // Rows arrive in Id order, so the student and class are taken from the earliest entered
        // row that has a student.
        var sample = receipt.FirstOrDefault(r => r.StudentId != null);
        if (sample?.StudentId is not { } studentId)
            return await GetReceiptOnlyLinesAsync(schoolId, receiptNumber, academicYearId);

        // The receipt's date is its earliest row date. It is the cut-off for counting earlier
        // payments and for pulling in fees paid outside the class schedule.
        var transactionDate = receipt.Min(r => r.TransactionDate);

        // Lines are the class's fees for the year plus any fee the student paid on this receipt or
        // on or before its date, so fees from another class still print. Example: fee 1,000,
        // discounts 100, an earlier receipt of 300 dated on or before this one, and 200 on this
        // receipt give Discount 100, AmountPaidBefore 300 and AmountPaid 200. A later-dated
        // receipt is never counted as paid before.
        var sql = @"
            SELECT
                COALESCE(f.FeeCode, '')   AS FeeCode,
                COALESCE(f.FeeName, '—')  AS FeeName,
                sf.FeeAmount              AS FeeAmount,
                COALESCE((SELECT SUM(d.DiscountAmount) FROM discounts d
                          WHERE d.SchoolId       = @SchoolId
                            AND d.AcademicYearId = @AcademicYearId
                            AND d.StudentId      = @StudentId
                            AND d.SchoolFeeId    = sf.Id), 0)          AS Discount,
                COALESCE((SELECT SUM(c.AmountReceived) FROM collections c
                          WHERE c.SchoolId       = @SchoolId
                            AND c.AcademicYearId = @AcademicYearId
                            AND c.StudentId      = @StudentId
                            AND c.SchoolFeeId    = sf.Id
                            AND c.ReceiptNumber <> @ReceiptNumber
                            AND c.TransactionDate <= @ReceiptDate), 0) AS AmountPaidBefore,
                COALESCE((SELECT SUM(c.AmountReceived) FROM collections c
                          WHERE c.SchoolId       = @SchoolId
                            AND c.AcademicYearId = @AcademicYearId
                            AND c.StudentId      = @StudentId
                            AND c.SchoolFeeId    = sf.Id
                            AND c.ReceiptNumber  = @ReceiptNumber), 0) AS AmountPaid
            FROM schoolfees sf
            LEFT JOIN fees f ON f.Id = sf.FeeId
            WHERE sf.SchoolId       = @SchoolId
              AND sf.AcademicYearId = @AcademicYearId
              AND ( sf.ClassId = @ClassId
                    OR sf.Id IN (SELECT c2.SchoolFeeId FROM collections c2
                                 WHERE c2.SchoolId       = @SchoolId
                                   AND c2.AcademicYearId = @AcademicYearId
                                   AND c2.StudentId      = @StudentId
                                   AND (c2.ReceiptNumber = @ReceiptNumber
                                        OR c2.TransactionDate <= @ReceiptDate)
                                   AND c2.SchoolFeeId IS NOT NULL) )
            ORDER BY f.FeeName;";
        // When the sample row has no class, 0 is passed, so the class branch only matches a
        // schoolfee whose ClassId is 0 and the lines come from the student's payments alone.
        return await _dataAccess.LoadDataAsync<ReceiptLineDto, dynamic>(sql, new
        {
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            StudentId = studentId,
            ClassId = sample.ClassId ?? 0,
            ReceiptNumber = receiptNumber,
            ReceiptDate = transactionDate
        }, ConnName);
    }

    /// <summary>
    /// Up to <paramref name="count"/> fee receipts this student paid on or before
    /// this receipt's date, excluding this receipt, oldest first.
    ///
    /// Only rows with a receipt number and a collection type of 'Fee' count.
    /// </summary>
    public async Task<List<EarlierFeePaymentDto>> GetEarlierFeePaymentsAsync(
        long schoolId, long receiptNumber, long academicYearId, int count)
    {
        // A zero or negative count returns an empty list without touching the database.
        if (count <= 0)
            return new List<EarlierFeePaymentDto>();

        // LIMIT takes the newest `count`, and reversing hands them back oldest first.
        // The student is the first non-null StudentId on this receipt.
        //
        // Only receipts that contain at least one fee line count. A service-only
        // transaction (an uniform order, an ID issue) is a collection too and would
        // otherwise appear as a fee payment.
        var sql = @"
            SELECT c.ReceiptNumber                                     AS ReceiptNumber,
                   MIN(c.TransactionDate)                              AS TransactionDate,
                   COALESCE(MIN(NULLIF(c.TransactionDetails, '')), '') AS TransactionDetails,
                   SUM(c.AmountReceived)                               AS Amount
            FROM collections c
            WHERE c.SchoolId        = @SchoolId
              AND c.AcademicYearId  = @AcademicYearId
              AND c.CollectionType  = 'Fee'
              AND c.ReceiptNumber  IS NOT NULL
              AND c.ReceiptNumber  <> @ReceiptNumber
              AND c.TransactionDate <= (SELECT MIN(a.TransactionDate) FROM collections a
                                        WHERE a.SchoolId = @SchoolId AND a.ReceiptNumber = @ReceiptNumber)
              AND c.StudentId       = (SELECT a.StudentId FROM collections a
                                       WHERE a.SchoolId = @SchoolId AND a.ReceiptNumber = @ReceiptNumber
                                         AND a.StudentId IS NOT NULL LIMIT 1)
            GROUP BY c.ReceiptNumber
            ORDER BY MIN(c.TransactionDate) DESC, c.ReceiptNumber DESC
            LIMIT @Count;";
        // Example: count 3 with five earlier fee receipts, the query returns the newest three
        // newest first, and the reverse below gives them oldest first. If the receipt number has
        // no rows, both subqueries yield NULL, the comparisons fail and the list is empty.
        var rows = await _dataAccess.LoadDataAsync<EarlierFeePaymentDto, dynamic>(sql, new
        {
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            ReceiptNumber = receiptNumber,
            Count = count
        }, ConnName);
        // Reverse works in place on the loaded list, which is then returned as is.
        rows.Reverse();
        return rows;
    }

    // For receipts with no student (OtherIncome), the fee name comes only from the linked
    // schoolfee row - there is no discount, balance, or rolling history to compute.
    private async Task<List<ReceiptLineDto>> GetReceiptOnlyLinesAsync(long schoolId, long receiptNumber, long academicYearId)
    {
        // One line per fee row on the receipt, with discount and earlier payments fixed at 0. The
        // LEFT JOINs keep a row whose schoolfee is gone, printing '—' and a fee amount of 0 while
        // still showing what was received.
        var sql = @"
            SELECT
                COALESCE(f.FeeCode, '')             AS FeeCode,
                COALESCE(f.FeeName, '—')            AS FeeName,
                COALESCE(sf.FeeAmount, 0)           AS FeeAmount,
                0                                   AS Discount,
                0                                   AS AmountPaidBefore,
                c.AmountReceived                    AS AmountPaid
            FROM collections c
            LEFT JOIN schoolfees sf ON sf.Id = c.SchoolFeeId
            LEFT JOIN fees       f  ON f.Id  = sf.FeeId
            WHERE c.SchoolId       = @SchoolId
              AND c.ReceiptNumber  = @ReceiptNumber
              AND c.AcademicYearId = @AcademicYearId
              AND c.SchoolFeeId IS NOT NULL
            ORDER BY f.FeeName;";
        // Service rows on the same receipt are excluded by the SchoolFeeId filter and are printed
        // by the service receipt path instead.
        return await _dataAccess.LoadDataAsync<ReceiptLineDto, dynamic>(
            sql, new { SchoolId = schoolId, ReceiptNumber = receiptNumber, AcademicYearId = academicYearId }, ConnName);
    }

    // --- Service receipt print data ---

    public async Task<ReceiptHeaderDto?> GetServiceReceiptHeaderAsync(long schoolId, long receiptNumber, long academicYearId)
    {
        // Same aggregation as the fee header, restricted to rows linked to a service registration.
        // The INNER JOINs drop rows whose registration or service is missing, and if none remain
        // the GROUP BY yields nothing and null is returned. TransactionDetails here lists the
        // distinct service names joined into one string rather than the stored details text.
        var sql = @"
            SELECT
                c.ReceiptNumber                                          AS ReceiptNumber,
                MIN(c.TransactionDate)                                   AS TransactionDate,
                COALESCE(MIN(st.StudentCode), '')                        AS StudentCode,
                COALESCE(NULLIF(MIN(TRIM(COALESCE(st.FirstName, '') || ' ' ||
                                         COALESCE(st.LastName, ''))), ''), '—')
                                                                         AS StudentFullName,
                COALESCE(MIN(cl.ClassCode), '')                          AS ClassCode,
                COALESCE(MIN(cl.ClassName), '—')                         AS ClassName,
                COALESCE(MIN(ay.AcademicYear), '')                       AS AcademicYear,
                SUM(c.AmountReceived)                                    AS TotalAmountPaid,
                group_concat(DISTINCT svc.ServiceName)                   AS TransactionDetails
            FROM collections c
            INNER JOIN serviceregistration sr  ON sr.Id  = c.ServiceRegistrationId
            INNER JOIN services            svc ON svc.Id = sr.ServiceId
            LEFT  JOIN students      st ON st.Id = c.StudentId
            LEFT  JOIN classes       cl ON cl.Id = c.ClassId
            LEFT  JOIN academicyears ay ON ay.Id = c.AcademicYearId
            WHERE c.SchoolId       = @SchoolId
              AND c.ReceiptNumber  = @ReceiptNumber
              AND c.AcademicYearId = @AcademicYearId
              AND c.ServiceRegistrationId IS NOT NULL
            GROUP BY c.ReceiptNumber;";
        var results = await _dataAccess.LoadDataAsync<ReceiptHeaderDto, dynamic>(
            sql, new { SchoolId = schoolId, ReceiptNumber = receiptNumber, AcademicYearId = academicYearId }, ConnName);
        var header = results.FirstOrDefault();
        if (header == null) return null;

        // Recompute TotalBalance from the same line data that drives the printed
        // receipt - keeps the two impossible to diverge.
        var lines = await GetServiceReceiptLinesAsync(schoolId, receiptNumber, academicYearId);
        // As for fee receipts, the total is the sum of the Balance of the very lines that will
        // print.
        header.TotalBalance = lines.Sum(l => l.Balance);
        return header;
    }

    /// <summary>
    /// Service lines come from the student's enrollments plus any registrations they paid for, or
    /// only from the receipt's own service rows when no student is found.
    /// </summary>
    public async Task<List<ServiceReceiptLineDto>> GetServiceReceiptLinesAsync(long schoolId, long receiptNumber, long academicYearId)
    {
        // As for fee receipts, the student comes from the receipt's own rows:
        // the first row that names both a student and a service registration.
        var receipt = await GetCollectionsByReceiptAsync(schoolId, receiptNumber);
        // Only a row naming both a student and a service registration qualifies, so a fee line
        // that names a student does not switch a receipt onto the student path.
        var studentId = receipt.FirstOrDefault(r =>
            r.StudentId != null && r.ServiceRegistrationId != null)?.StudentId;
        if (studentId is not { } sid)
            // Receipt with no student (e.g. an OtherIncome) - there is no
            // student-service context, so print only the lines the receipt itself holds.
            return await GetServiceReceiptOnlyLinesAsync(schoolId, receiptNumber, academicYearId);

        // The receipt holds at least the qualifying row here, so Min has rows to work on and gives
        // the cut-off date for earlier payments.
        var transactionDate = receipt.Min(r => r.TransactionDate);

        // A service line appears when the student is enrolled in the registration or has paid
        // against it on this receipt or on or before its date. There is no discount column for
        // services. Example: service amount 500, 150 paid on earlier receipts and 100 on this one
        // give AmountPaidBefore 150 and AmountPaid 100. The INNER JOIN to services drops
        // registrations whose service row is gone.
        var sql = @"
            SELECT
                COALESCE(svc.ServiceName, '—') AS ServiceName,
                sr.ServiceAmount               AS ServiceAmount,
                COALESCE((SELECT SUM(c.AmountReceived) FROM collections c
                          WHERE c.SchoolId              = @SchoolId
                            AND c.AcademicYearId        = @AcademicYearId
                            AND c.StudentId             = @StudentId
                            AND c.ServiceRegistrationId = sr.Id
                            AND c.ReceiptNumber       <> @ReceiptNumber
                            AND c.TransactionDate     <= @ReceiptDate), 0) AS AmountPaidBefore,
                COALESCE((SELECT SUM(c.AmountReceived) FROM collections c
                          WHERE c.SchoolId              = @SchoolId
                            AND c.AcademicYearId        = @AcademicYearId
                            AND c.StudentId             = @StudentId
                            AND c.ServiceRegistrationId = sr.Id
                            AND c.ReceiptNumber         = @ReceiptNumber), 0) AS AmountPaid
            FROM serviceregistration sr
            INNER JOIN services svc ON svc.Id = sr.ServiceId
            WHERE sr.SchoolId       = @SchoolId
              AND sr.AcademicYearId = @AcademicYearId
              AND ( sr.Id IN (SELECT se.ServiceRegistrationId FROM serviceenrollment se
                              WHERE se.SchoolId       = @SchoolId
                                AND se.AcademicYearId = @AcademicYearId
                                AND se.StudentId      = @StudentId)
                    OR sr.Id IN (SELECT c2.ServiceRegistrationId FROM collections c2
                                 WHERE c2.SchoolId       = @SchoolId
                                   AND c2.AcademicYearId = @AcademicYearId
                                   AND c2.StudentId      = @StudentId
                                   AND (c2.ReceiptNumber = @ReceiptNumber
                                        OR c2.TransactionDate <= @ReceiptDate)
                                   AND c2.ServiceRegistrationId IS NOT NULL) )
            ORDER BY svc.ServiceName;";
        // Unlike the fee query there is no class filter, so only enrollments and payments decide
        // which services appear.
        return await _dataAccess.LoadDataAsync<ServiceReceiptLineDto, dynamic>(sql, new
        {
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            StudentId = sid,
            ReceiptNumber = receiptNumber,
            ReceiptDate = transactionDate
        }, ConnName);
    }

    // For receipts with no student (OtherIncome), build service lines from the
    // collection rows' stored amounts only - there is no enrollment to compute from.
    private async Task<List<ServiceReceiptLineDto>> GetServiceReceiptOnlyLinesAsync(long schoolId, long receiptNumber, long academicYearId)
    {
        // One line per service row on the receipt with nothing paid before. The LEFT JOINs keep a
        // row whose registration or service is missing, printing '—' and an amount of 0 beside the
        // stored amount received.
        var sql = @"
            SELECT
                COALESCE(svc.ServiceName, '—')  AS ServiceName,
                COALESCE(sr.ServiceAmount, 0)   AS ServiceAmount,
                0                               AS AmountPaidBefore,
                c.AmountReceived                AS AmountPaid
            FROM collections c
            LEFT JOIN serviceregistration sr  ON sr.Id  = c.ServiceRegistrationId
            LEFT JOIN services            svc ON svc.Id = sr.ServiceId
            WHERE c.SchoolId       = @SchoolId
              AND c.ReceiptNumber  = @ReceiptNumber
              AND c.AcademicYearId = @AcademicYearId
              AND c.ServiceRegistrationId IS NOT NULL
            ORDER BY svc.ServiceName;";
        // Fee rows on the same receipt are excluded by the ServiceRegistrationId filter.
        return await _dataAccess.LoadDataAsync<ServiceReceiptLineDto, dynamic>(
            sql, new { SchoolId = schoolId, ReceiptNumber = receiptNumber, AcademicYearId = academicYearId }, ConnName);
    }
}
