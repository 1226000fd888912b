/*
 * Moves a student's money and service records to another class in two steps, with only the plan
 * object passed between them. PlanAsync runs one query per record kind and counts the student's
 * marked course enrolments. It sorts each row into moves or stays by whether the target class has
 * a matching fee or service registration, and turns the moving rows into edits. MoveAsync takes
 * that plan and reloads the rows its edits name. It then repoints or deletes those rows, sets the
 * registration's class and writes one sync entry per change before committing.
 */
using System.ComponentModel.DataAnnotations;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services.Students;

public sealed class ClassTransferService : IClassTransferService
{
    private readonly IDataAccess _dataAccess;
    private readonly ISyncTracker _syncTracker;

    /// <summary>
    /// Every load, save and the transaction in MoveAsync use this one connection name.
    /// </summary>
    private const string ConnName = "Default";

    public ClassTransferService(IDataAccess dataAccess, ISyncTracker syncTracker)
    {
        // Both dependencies are required, so a null one fails at construction rather than on the
        // first plan or move.
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    // ------------------------------------------------------------------
    // Plan
    // ------------------------------------------------------------------

    public async Task<ClassTransferPlan> PlanAsync(
        long schoolId,
        long academicYearId,
        long studentId,
        long fromClassId,
        long toClassId)
    {
        // A target id of zero or less, or a move to the same class, returns
        // ClassTransferPlan.Nothing without running any query.
        if (toClassId <= 0 || fromClassId == toClassId)
            return ClassTransferPlan.Nothing(schoolId, academicYearId, studentId, fromClassId, toClassId);

        // FromClassId is not passed. Each query takes the student's rows for this school and year
        // in any class other than the target, so rows left in an earlier class are picked up as
        // well.
        var args = new { SchoolId = schoolId, AcademicYearId = academicYearId, StudentId = studentId, ToClassId = toClassId };

        // The four kinds are summed apart on purpose: joining collections, discounts,
        // service payments and the registrations together would count a rand twice the
        // moment a student took a discount and bought a service in the same year.

        var feePayments = await Load(Sql.FeePayments, args);
        // Fee payments (collections with a SchoolFeeId) and discounts find their counterpart as
        // the target class's school fee with the same FeeId in the same year. NewLink stays null
        // when the target class has no such fee.
        var discounts = await Load(Sql.Discounts, args);
        // Service payments match a service registration of the target class with the same
        // ServiceId.
        var servicePayments = await Load(Sql.ServicePayments, args);
        // Sign-ups carry Amount 0, so they add to counts but not to totals. Duplicate is 1 when
        // the target class offers the service and the student already has an enrolment pointing at
        // that registration.
        var signUps = await Load(Sql.ServiceSignUps, args);
        // Unlinked payments have neither a fee nor a service link and a CollectionType other than
        // 'Other', and their class is empty or differs from the target. The query gives every one
        // of them a NULL NewLink.
        var loosePayments = await Load(Sql.LoosePayments, args);
        // Reported in the plan only: no step below touches course enrolments.
        var marksBehind = await _dataAccess.LoadDataAsync<int, object>(Sql.MarksLeftBehind, args, ConnName);

        var moves = new List<ClassTransferLine>();
        var stays = new List<ClassTransferLine>();
        var edits = new List<ClassTransferEdit>();

        // Example: fee payments "Tuition" 500 and "tuition" 300 with a counterpart, and "Books"
        // 200 without one, give a move line (Tuition, 2, 800), a stay line (Books, 1, 200) and two
        // edits.
        void Place(ClassTransferKind kind, string table, List<Candidate> candidates)
        {
            // A row that has a counterpart in the target class moves; a row without one
            // stays behind. Both are reported, grouped by name, but only the moving rows
            // become edits.
            foreach (var part in candidates.GroupBy(r => r.NewLink.HasValue))
            {
                var rows = part.ToList();
                // Names compare without regard to case, and each line takes the spelling of the
                // first row in its group.
                foreach (var line in rows.GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
                {
                    (part.Key ? moves : stays).Add(new ClassTransferLine(
                        kind,
                        line.Key,
                        line.Count(),
                        line.Sum(r => r.Amount)));
                }

                // A duplicate is deleted rather than repointed: the student already holds
                // that registration in the new class, so the transfer just drops this copy.
                if (part.Key)
                {
                    // Each edit holds the row id and the counterpart to repoint to. The fee,
                    // discount and service payment queries return Duplicate 0, so only sign-ups
                    // can become deletions.
                    edits.AddRange(rows.Select(r => new ClassTransferEdit(table, r.Id, r.NewLink, r.Duplicate != 0)));
                }
            }
        }

        async Task<List<Candidate>> Load(string sql, object parameters) =>
            await _dataAccess.LoadDataAsync<Candidate, object>(sql, parameters, ConnName);

        Place(ClassTransferKind.FeePayment, "collections", feePayments);
        Place(ClassTransferKind.Discount, "discounts", discounts);
        // Service payments share the collections table with fee payments. MoveAsync tells them
        // apart by which link the row already holds.
        Place(ClassTransferKind.ServicePayment, "collections", servicePayments);
        Place(ClassTransferKind.ServiceSignUp, "serviceenrollment", signUps);

        // Not classed and not attached to anything, so nothing can say which class they
        // were paid for. Wherever the option is turned off they stay put.
        if (loosePayments.Count > 0)
        {
            // All unlinked payments collapse into one OtherPayment move line with an empty name.
            // Their edits carry no link, so only their class changes.
            moves.Add(new ClassTransferLine(
                ClassTransferKind.OtherPayment,
                string.Empty,
                loosePayments.Count,
                loosePayments.Sum(r => r.Amount)));

            edits.AddRange(loosePayments.Select(r => new ClassTransferEdit("collections", r.Id, null, false)));
        }

        return new ClassTransferPlan
        {
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            StudentId = studentId,
            FromClassId = fromClassId,
            ToClassId = toClassId,
            Moves = Tidy(moves),
            Stays = Tidy(stays),
            MarksStayBehind = marksBehind.FirstOrDefault(),
            Edits = edits,
        };
    }

    /// <summary>
    /// Orders by the Kind enum's order, then by largest amount first, then by name.
    /// </summary>
    private static List<ClassTransferLine> Tidy(List<ClassTransferLine> lines) =>
        lines.OrderBy(l => l.Kind).ThenByDescending(l => l.Amount).ThenBy(l => l.Name).ToList();

/// <summary>
/// Returns the number of edits applied, deletions included, but not the registration update.
/// Example: three edits, one of which names a row no longer found, return 2.
/// </summary>
public async Task<int> MoveAsync(long schoolId, long registrationId, ClassTransferPlan plan, bool moveMoney)
{
    ArgumentNullException.ThrowIfNull(plan);

    // With moveMoney false the edit list is empty, so only the registration's class changes and 0
    // is returned.
    var edits = moveMoney ? (IReadOnlyList<ClassTransferEdit>)plan.Edits : Array.Empty<ClassTransferEdit>();
    var moved = 0;

    async Task<Dictionary<long, T>> LoadRows<T>(string table, IReadOnlyList<ClassTransferEdit> wanted, Func<T, long> id) where T : class
    {
        // Only this table's edits are queried, with repeated ids removed. An empty set skips the
        // query entirely.
        var ids = wanted.Where(e => e.Table == table).Select(e => e.Id).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<long, T>();

        // The table name is one of the three literals passed below. Only rows of this school come
        // back, so an edit naming another school's row finds nothing and is skipped.
        var rows = await _dataAccess.LoadDataAsync<T, object>(
            "SELECT * FROM " + table + " WHERE SchoolId = @SchoolId AND Id IN @Ids;",
            new { SchoolId = schoolId, Ids = ids },
            ConnName);
        return rows.ToDictionary(id);
    }

    Task Save(string sql, object parameters) =>
        _dataAccess.SaveDataAsync<object>(sql, parameters, ConnName);

    // The rows are loaded before the transaction opens.
    var collections = await LoadRows<ZalsaRen.Library.Models.Collection>("collections", edits, r => r.Id);
    var discounts = await LoadRows<ZalsaRen.Library.Models.Discount>("discounts", edits, r => r.Id);
    var signUps = await LoadRows<ZalsaRen.Library.Models.ServiceEnrollment>("serviceenrollment", edits, r => r.Id);

    // A missing registration throws before the transaction opens, so by then no row has been
    // saved.
    var registration =
        (await _dataAccess.LoadDataAsync<ZalsaRen.Library.Models.StudentRegistration, object>(
            "SELECT * FROM studentregistration WHERE Id = @Id AND SchoolId = @SchoolId;",
            new { Id = registrationId, SchoolId = schoolId },
            ConnName)).FirstOrDefault()
        ?? throw new InvalidOperationException($"Registration {registrationId} was not found, so the class was not changed.");

    // Entries are gathered during the saves and written to the sync tracker only after every save
    // has run.
    var logs = new List<(string Table, string Type, long Key, object? Record)>();

    // Disposed when the method ends. If any save or log call throws first, it is disposed without
    // CommitAsync having run.
    await using var tx = _dataAccess.BeginTransaction(ConnName);

    foreach (var edit in edits)
    {
        switch (edit.Table)
        {
            case "collections":
                // A row that was not loaded, for example one removed since the plan was made, is
                // skipped and not counted.
                if (!collections.TryGetValue(edit.Id, out var receipt))
                    continue;

                receipt.ClassId = plan.ToClassId;
                // The link goes to whichever key the receipt already holds. A fee payment gets the
                // target class's fee and a service payment gets its service registration. Unlinked
                // payments have no link, so only ClassId changes.
                if (edit.Link is { } linkToReceipt)
                {
                    if (receipt.SchoolFeeId is not null) receipt.SchoolFeeId = linkToReceipt;
                    else receipt.ServiceRegistrationId = linkToReceipt;
                }

                await Save(
                    @"
            UPDATE collections SET
                ClassId = @ClassId, SchoolFeeId = @SchoolFeeId,
                ServiceRegistrationId = @ServiceRegistrationId
            WHERE Id = @Id AND SchoolId = @SchoolId;",
                    receipt);
                // The logged record is the receipt object after its changes, so it matches what
                // was saved.
                logs.Add(("collections", "UPDATE", receipt.Id, receipt));
                break;

            case "discounts":
                if (!discounts.TryGetValue(edit.Id, out var discount))
                    continue;

                discount.ClassId = plan.ToClassId;
                // A null link keeps the current fee. PlanAsync only emits discount edits that
                // carry a link.
                discount.SchoolFeeId = edit.Link ?? discount.SchoolFeeId;

                await Save(
                    @"
            UPDATE discounts SET ClassId = @ClassId, SchoolFeeId = @SchoolFeeId
            WHERE Id = @Id AND SchoolId = @SchoolId;",
                    discount);
                logs.Add(("discounts", "UPDATE", discount.Id, discount));
                break;

            case "serviceenrollment":
                if (!signUps.TryGetValue(edit.Id, out var signUp))
                    continue;

                // A duplicate is removed outright, and its sync entry has no record because the
                // row no longer exists.
                if (edit.Delete)
                {
                    await Save(
                        "DELETE FROM serviceenrollment WHERE Id = @Id AND SchoolId = @SchoolId;",
                        new { Id = signUp.Id, SchoolId = schoolId });
                    logs.Add(("serviceenrollment", "DELETE", signUp.Id, null));
                }
                else
                {
                    signUp.ClassId = plan.ToClassId;
                    signUp.ServiceRegistrationId = edit.Link ?? signUp.ServiceRegistrationId;

                    await Save(
                        @"
            UPDATE serviceenrollment SET
                ClassId = @ClassId, ServiceRegistrationId = @ServiceRegistrationId
            WHERE Id = @Id AND SchoolId = @SchoolId;",
                        signUp);
                    logs.Add(("serviceenrollment", "UPDATE", signUp.Id, signUp));
                }
                break;

            // An edit for any other table is skipped and not counted.
            default:
                continue;
        }

        moved++;
    }

    // Runs even when there are no edits, so a transfer without money still changes the class.
    // Setting ClassId on the loaded row makes the logged record match the saved one.
    registration.ClassId = plan.ToClassId;
    await Save(
        "UPDATE studentregistration SET ClassId = @ClassId WHERE Id = @Id AND SchoolId = @SchoolId;",
        new { ClassId = plan.ToClassId, Id = registrationId, SchoolId = schoolId });
    logs.Add(("studentregistration", "UPDATE", registrationId, registration));

    // Entries follow the order of the changes, with the registration last. They are written before
    // CommitAsync, so a failing log call leaves the commit unreached.
    foreach (var (table, type, key, record) in logs)
        await _syncTracker.LogChangeAsync(table, type, schoolId, key, record);

    await tx.CommitAsync();
    return moved;
}

    /// <summary>
    /// Row shape for every plan query. Dapper fills it by the column aliases Id, Amount, Name,
    /// NewLink and Duplicate.
    /// </summary>
    private sealed class Candidate
    {
        public long Id { get; set; }
        public long Amount { get; set; }

        // The matching fee or service registration in the target class, if there is one.
        public long? NewLink { get; set; }

        // Non-zero when this student was already registered in the target class -- so
        // this registration must be dropped, not repointed.
        public long Duplicate { get; set; }
        /// <summary>
        /// Empty when the fee or service has no name, through the queries' COALESCE, and for every
        /// unlinked payment.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// The queries behind a class transfer: one per data kind for the plan, and the
    /// updates the move applies.
    /// </summary>
    private static class Sql
    {
        private const string Student = @"
              AND c.SchoolId       = @SchoolId
              AND c.AcademicYearId = @AcademicYearId
              AND c.StudentId      = @StudentId";

        // ----- fees still in the old class (collections) ---------------------------

        public const string FeePayments = @"
            SELECT c.Id                     AS Id,
                   c.AmountReceived         AS Amount,
                   COALESCE(f.FeeName, '')  AS Name,
                   nsf.Id                   AS NewLink,
                   0                        AS Duplicate
            FROM collections c
            JOIN schoolfees sf       ON sf.Id  = c.SchoolFeeId AND sf.SchoolId = c.SchoolId
            LEFT JOIN fees f         ON f.Id   = sf.FeeId      AND f.SchoolId  = sf.SchoolId
            LEFT JOIN schoolfees nsf ON nsf.SchoolId       = c.SchoolId
                                    AND nsf.AcademicYearId = c.AcademicYearId
                                    AND nsf.ClassId        = @ToClassId
                                    AND nsf.FeeId          = sf.FeeId
            WHERE c.SchoolFeeId IS NOT NULL
              AND sf.ClassId <> @ToClassId
              AND c.SchoolId       = @SchoolId
              AND c.AcademicYearId = @AcademicYearId
              AND c.StudentId      = @StudentId;";

        // ----- discounts still in the old class ------------------------------------

        public const string Discounts = @"
            SELECT d.Id                     AS Id,
                   d.DiscountAmount         AS Amount,
                   COALESCE(f.FeeName, '')  AS Name,
                   nsf.Id                   AS NewLink,
                   0                        AS Duplicate
            FROM discounts d
            JOIN schoolfees sf       ON sf.Id  = d.SchoolFeeId AND sf.SchoolId = d.SchoolId
            LEFT JOIN fees f         ON f.Id   = sf.FeeId      AND f.SchoolId  = sf.SchoolId
            LEFT JOIN schoolfees nsf ON nsf.SchoolId       = d.SchoolId
                                    AND nsf.AcademicYearId = d.AcademicYearId
                                    AND nsf.ClassId        = @ToClassId
                                    AND nsf.FeeId          = sf.FeeId
            WHERE d.SchoolId       = @SchoolId
              AND d.AcademicYearId = @AcademicYearId
              AND d.StudentId      = @StudentId
              AND sf.ClassId <> @ToClassId;";

        // ----- service payments ------------------------------------------------------

        public const string ServicePayments = @"
            SELECT c.Id                         AS Id,
                   c.AmountReceived             AS Amount,
                   COALESCE(sv.ServiceName, '') AS Name,
                   nsr.Id                       AS NewLink,
                   0                            AS Duplicate
            FROM collections c
            JOIN serviceregistration sr       ON sr.Id  = c.ServiceRegistrationId AND sr.SchoolId = c.SchoolId
            LEFT JOIN services sv             ON sv.Id  = sr.ServiceId            AND sv.SchoolId = sr.SchoolId
            LEFT JOIN serviceregistration nsr ON nsr.SchoolId       = c.SchoolId
                                             AND nsr.AcademicYearId = c.AcademicYearId
                                             AND nsr.ClassId        = @ToClassId
                                             AND nsr.ServiceId      = sr.ServiceId
            WHERE c.ServiceRegistrationId IS NOT NULL
              AND sr.ClassId <> @ToClassId
              AND c.SchoolId       = @SchoolId
              AND c.AcademicYearId = @AcademicYearId
              AND c.StudentId      = @StudentId;";

        // ----- service sign-ups (non-financial) ---------------------------------------

        public const string ServiceSignUps = @"
            SELECT se.Id                        AS Id,
                   0                            AS Amount,
                   COALESCE(sv.ServiceName, '') AS Name,
                   nsr.Id                       AS NewLink,
                   CASE WHEN nsr.Id IS NOT NULL AND EXISTS (
                            SELECT 1 FROM serviceenrollment x
                            WHERE x.SchoolId              = se.SchoolId
                              AND x.StudentId             = se.StudentId
                              AND x.ServiceRegistrationId = nsr.Id)
                        THEN 1 ELSE 0 END       AS Duplicate
            FROM serviceenrollment se
            JOIN serviceregistration sr       ON sr.Id  = se.ServiceRegistrationId AND sr.SchoolId = se.SchoolId
            LEFT JOIN services sv             ON sv.Id  = sr.ServiceId             AND sv.SchoolId = sr.SchoolId
            LEFT JOIN serviceregistration nsr ON nsr.SchoolId       = se.SchoolId
                                             AND nsr.AcademicYearId = se.AcademicYearId
                                             AND nsr.ClassId        = @ToClassId
                                             AND nsr.ServiceId      = sr.ServiceId
            WHERE se.SchoolId       = @SchoolId
              AND se.AcademicYearId = @AcademicYearId
              AND se.StudentId      = @StudentId
              AND sr.ClassId <> @ToClassId;";

        // ----- payments with nothing to attach to -------------------------------------

        public const string LoosePayments = @"
            SELECT c.Id             AS Id,
                   c.AmountReceived AS Amount,
                   ''               AS Name,
                   NULL             AS NewLink,
                   0                AS Duplicate
            FROM collections c
            WHERE c.SchoolFeeId           IS NULL
              AND c.ServiceRegistrationId IS NULL
              AND c.CollectionType <> 'Other'
              AND (c.ClassId IS NULL OR c.ClassId <> @ToClassId)
              AND c.SchoolId       = @SchoolId
              AND c.AcademicYearId = @AcademicYearId
              AND c.StudentId      = @StudentId;";

        /// <summary>
        /// COUNT(1) returns exactly one row, so FirstOrDefault in PlanAsync reads this count, and a
        /// student with no marked enrolments gets 0.
        /// </summary>
        public const string MarksLeftBehind = @"
            SELECT COUNT(1)
            FROM courseenrollment
            WHERE SchoolId        = @SchoolId
              AND AcademicYearId  = @AcademicYearId
              AND StudentId       = @StudentId
              AND ClassId        <> @ToClassId
              AND StudentMark    IS NOT NULL;";

        /// <summary>
        /// Each of these updates matches on both Id and SchoolId, so a row of another school with
        /// the same Id stays untouched.
        /// </summary>
        public const string UpdateCollection = @"
            UPDATE collections SET
                ClassId = @ClassId, SchoolFeeId = @SchoolFeeId,
                ServiceRegistrationId = @ServiceRegistrationId
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        public const string UpdateDiscount = @"
            UPDATE discounts SET ClassId = @ClassId, SchoolFeeId = @SchoolFeeId
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        public const string UpdateSignUp = @"
            UPDATE serviceenrollment SET
                ClassId = @ClassId, ServiceRegistrationId = @ServiceRegistrationId
            WHERE Id = @Id AND SchoolId = @SchoolId;";
    }
}
