/*
 * Builds spreadsheet mark sheets for the class and subject pairs a teaching scope can reach, and
 * applies filled sheets back as one batch of mark updates keyed by enrolment id.
 * GetAvailableSheetsAsync narrows classes and subjects by scope and keeps only pairs that have
 * enrolment tallies. GetSheetDataAsync repeats that check for each requested key, picks the exams
 * the pair is enrolled in, and loads the pupil rows, which BuildWorkbookAsync hands to
 * MarkSheetWorkbook.Write. On the way back, Read turns any parse failure into an empty result.
 * ApplyAsync then runs its refusals in a fixed order before sending every mark to the repository
 * in a single call.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.MarkSheets;

/// <summary>
/// Puts the chosen class/subject mark sheets into a workbook (<see cref="BuildWorkbookAsync"/>) and reads a
/// filled workbook back, applying its marks (<see cref="ApplyAsync"/>). One service for both directions.
/// </summary>
/// <remarks>
/// Applying a sheet is ONE batch: the whole sheet is written together and reported under one BatchId.
///
/// Applying stamps the acting user. Approving here is the SAVING teacher approving their own sheet in the
/// same write, not a second approval step.
/// Enrolment-keyed, never name-keyed. A sheet with any bad row is refused whole.
/// </remarks>
public sealed class MarkSheetService : IMarkSheetService
{
    private readonly ICourseEnrollmentRepository _enrolments;
    private readonly ISubjectRegistrationRepository _subjects;
    private readonly IExaminationRepository _exams;
    private readonly IClassRepository _classes;
    private readonly ITeachingScopeService _scopes;

    public MarkSheetService(
        ICourseEnrollmentRepository enrolments,
        ISubjectRegistrationRepository subjects,
        IExaminationRepository exams,
        IClassRepository classes,
        ITeachingScopeService scopes)
    {
        // Each collaborator is checked here, so no method below needs its own null check on them.
        _enrolments = enrolments   ?? throw new ArgumentNullException(nameof(enrolments));
        _subjects   = subjects     ?? throw new ArgumentNullException(nameof(subjects));
        _exams      = exams        ?? throw new ArgumentNullException(nameof(exams));
        _classes    = classes      ?? throw new ArgumentNullException(nameof(classes));
        _scopes     = scopes       ?? throw new ArgumentNullException(nameof(scopes));
    }

    // ---------------------------------------------------------------------------
    // What the sheet draws from.
    // ---------------------------------------------------------------------------

    public async Task<IReadOnlyList<MarkSheetChoice>> GetAvailableSheetsAsync(
        long schoolId, long academicYearId, long sessionId, TeachingScope scope,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // A scope with no reach returns an empty list before any repository call.
        if (!scope.HasReach) return Array.Empty<MarkSheetChoice>();

        List<Class> allClasses = (await _classes.GetClassesAsync(schoolId)).ToList();
        // A null set means no class restriction. Any set, even an empty one, filters the list, and
        // an empty set removes every class.
        HashSet<long>? allowedClasses = await _scopes.GetAllowedClassIdsAsync(scope, schoolId, academicYearId);
        if (allowedClasses is not null)
            allClasses = allClasses.Where(c => allowedClasses.Contains(c.Id)).ToList();

        var choices = new List<MarkSheetChoice>();
        // Tallies are read once for the whole year and keyed by (ClassId, SubjectId). ToDictionary
        // throws if the repository returns the same pair twice.
        var tallies = (await _enrolments.GetMarkSheetTalliesAsync(schoolId, academicYearId))
            .ToDictionary(x => (x.ClassId, x.SubjectId));

        foreach (Class cls in allClasses)
        {
            // Cancellation is checked once per class, before that class's two queries.
            ct.ThrowIfCancellationRequested();
            List<SubjectRegistrationDetailDto> registered =
                await _subjects.GetByClassDetailAsync(schoolId, cls.Id);

            // The subject restriction follows the same null rule as the class one, but it is
            // looked up separately for each class.
            HashSet<long>? allowedSubjects =
                await _scopes.GetAllowedSubjectIdsAsync(scope, schoolId, academicYearId, cls.Id);

            foreach (SubjectRegistrationDetailDto sub in registered)
            {
                if (allowedSubjects is not null && !allowedSubjects.Contains(sub.SubjectId)) continue;

                if (!tallies.TryGetValue((cls.Id, sub.SubjectId), out MarkSheetTallyDto? tally))
                    continue; // registered, nobody enrolled yet — nothing to put on a sheet

                choices.Add(new MarkSheetChoice(
                    cls.Id, cls.ClassCode, cls.ClassName,
                    sub.SubjectId, sub.SubjectCode, sub.SubjectTitle,
                    tally.ExamCount, tally.PupilCount));
            }
        }

        // Choices are ordered by class name and then subject title, with culture-aware,
        // case-insensitive comparison, so "maths" and "Maths" sort together.
        return choices.OrderBy(c => c.ClassName, StringComparer.CurrentCultureIgnoreCase)
                      .ThenBy(c => c.SubjectTitle, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
    }

    public async Task<IReadOnlyList<MarkSheetExam>> GetAvailableExamsAsync(
        long schoolId, long academicYearId, long sessionId, CancellationToken ct = default)
    {
        // A sessionId of zero or less keeps active exams from every session. For example, 0 keeps
        // all active exams, while 3 keeps only active exams whose SessionId is 3.
        List<Examination> exams = (await _exams.GetExaminationsByYearAsync(schoolId, academicYearId)).ToList();

        return exams
            .Where(e => e.IsActive)
            .Where(e => sessionId <= 0 || e.SessionId == sessionId)
            .Select(e => new MarkSheetExam(e.Id, e.ExamCode, e.ExamName, e.ExamTotal))
            .ToList();
    }

    // ---------------------------------------------------------------------------
    // Out to the teacher.
    // ---------------------------------------------------------------------------

    public async Task BuildWorkbookAsync(
        Stream output, long schoolId, long academicYearId, long sessionId, TeachingScope scope,
        IReadOnlyCollection<MarkSheetKey> sheets, IReadOnlyCollection<long>? examIds,
        MarkSheetWorkbookOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(output);

        // All sheet data is loaded before Write is called, so a failed lookup throws before
        // anything reaches the output stream.
        IReadOnlyList<MarkSheetData> data = await GetSheetDataAsync(schoolId, academicYearId, sessionId, scope, sheets, examIds, ct);
        MarkSheetWorkbook.Write(output, data, options);
    }

    public async Task<IReadOnlyList<MarkSheetData>> GetSheetDataAsync(
        long schoolId, long academicYearId, long sessionId, TeachingScope scope,
        IReadOnlyCollection<MarkSheetKey> sheets, IReadOnlyCollection<long>? examIds,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(sheets);

        // Reach is worked out again from the scope instead of trusting the caller's keys. A key
        // outside it is skipped silently and is not reported.
        IReadOnlyList<MarkSheetChoice> allowed = await GetAvailableSheetsAsync(schoolId, academicYearId, sessionId, scope, ct);
        var allowedSet = allowed.ToDictionary(c => (c.ClassId, c.SubjectId));

        // A null or empty examIds both mean every exam the pair is enrolled in.
        HashSet<long> wanted = examIds?.ToHashSet() ?? new HashSet<long>();

        var data = new List<MarkSheetData>();
        foreach (MarkSheetKey key in sheets)
        {
            ct.ThrowIfCancellationRequested();

            if (!allowedSet.TryGetValue((key.ClassId, key.SubjectId), out MarkSheetChoice? choice))
                continue; // not ticked, or outside reach — never on a sheet

            // The active exams are narrowed twice: first to those this class and subject has
            // enrolments for, then to the requested ones.
            HashSet<long> enrolledExams = await _enrolments.GetEnrolledExamIdsAsync(schoolId, academicYearId, key.ClassId, key.SubjectId);
            IReadOnlyList<MarkSheetExam> examsForSheet = (await GetAvailableExamsAsync(schoolId, academicYearId, sessionId, ct))
                .Where(e => enrolledExams.Contains(e.ExamId))
                .Where(e => wanted.Count == 0 || wanted.Contains(e.ExamId))
                .ToList();

            // A pair with no remaining exams produces no sheet, so the result can hold fewer
            // sheets than there were keys.
            if (examsForSheet.Count == 0) continue;

            List<MarkEntryStudentRowDto> rows = await _enrolments.GetMarkEntryRowsAsync(
                schoolId, academicYearId, key.ClassId, key.SubjectId, examsForSheet.Select(e => e.ExamId).ToList());

            // The first positive per-enrolment total, in row order, replaces the exam's total. For
            // example, with an exam total of 100 and row totals 0, 50, 60, the sheet shows 50. If
            // no row has a positive total, the exam keeps 100.
            List<MarkSheetExam> exams = examsForSheet.Select(exam =>
            {
                // A total set on the enrolments overrides the exam's own.
                // The sheet's TOTAL column shows the first one that has been set.
                double total = rows.Select(r => r.TotalMarksByExamId.TryGetValue(exam.ExamId, out double t) ? t : 0)
                                   .FirstOrDefault(t => t > 0);
                return total > 0 ? exam with { Total = total } : exam;
            }).ToList();

            List<MarkSheetStudent> students = rows.Select(r => new MarkSheetStudent(
                r.StudentId, r.StudentCode, r.StudentName, r.EnrollmentIdsByExamId, r.MarksByExamId)).ToList();

            data.Add(new MarkSheetData(
                key,
                choice.ClassCode, choice.ClassName, choice.SubjectCode, choice.SubjectTitle,
                0,
                exams, students));
        }

        return data;
    }

    // ---------------------------------------------------------------------------
    // Back in.
    // ---------------------------------------------------------------------------

    public MarkSheetReadResult Read(Stream workbook)
    {
        try
        {
            // Every exception is caught, not only format errors, so a failing stream also comes
            // back as Empty.
            return MarkSheetWorkbook.Read(workbook);
        }
        catch (Exception)
        {
            // Not a workbook at all — an .xls, a .csv, a truncated download. An empty result reads no
            // sheets, so applying it is refused as unreadable.
            return MarkSheetReadResult.Empty;
        }
    }

    public async Task<MarkSheetImportResult> ApplyAsync(
        long schoolId, TeachingScope scope, MarkSheetReadResult parsed, long? userId, string? source,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(parsed);

        // These three checks use only the parsed result, so a refused sheet never reaches the
        // scope service or the repositories. An unreadable sheet is reported before bad rows, and
        // bad rows before an empty sheet.
        if (parsed.SheetsRead.Count == 0) return MarkSheetImportResult.Refuse(MarkSheetRefusal.Unreadable);
        if (parsed.Errors.Count > 0)      return MarkSheetImportResult.Refuse(MarkSheetRefusal.BadRows, rows: parsed.Errors);
        if (parsed.Marks.Count == 0)      return MarkSheetImportResult.Refuse(MarkSheetRefusal.NothingToApply);

        // Enrolment ids are de-duplicated so that the reach check and the snapshot lookup each see
        // every enrolment once.
        List<long> ids = parsed.Marks.Select(m => m.EnrollmentId).Distinct().ToList();

        // Any exception from the reach check becomes OutOfReach, whether it was a denial or some
        // other failure.
        try { await _scopes.EnsureCanActOnEnrollmentsAsync(scope, schoolId, ids); }
        catch (Exception) { return MarkSheetImportResult.Refuse(MarkSheetRefusal.OutOfReach); }

        // The current marks, to compare the sheet with. An enrolment that is not in the school is missing
        // here and its row is refused.
        IReadOnlyDictionary<long, MarkSnapshot> current =
            await _enrolments.GetMarkSnapshotsAsync(schoolId, ids);

        // Each mark whose enrolment has no current snapshot becomes a NoReference row error, and
        // the whole sheet is refused with those rows.
        List<MarkSheetRowError> gone = parsed.Marks.Where(m => !current.ContainsKey(m.EnrollmentId))
            .Select(m => new MarkSheetRowError(m.SheetName, m.RowNumber, m.StudentName, m.ExamName, m.RawValue, MarkSheetRowProblem.NoReference))
            .ToList();
        if (gone.Count > 0) return MarkSheetImportResult.Refuse(MarkSheetRefusal.BadRows, rows: gone);

        // Would this sheet change a mark that is Approved now?
        //
        // A teacher who can approve re-approves it: the pass below stamps every row as approved. A teacher
        // who cannot approve is refused, with the marks that would lose their approval.
        if (!scope.CanApprove)
        {
            // DISTINCT: one line per pupil and exam.
            List<string> lost = parsed.Marks
                .Where(m => current[m.EnrollmentId].MarkStatus == "Approved")
                .Where(m => current[m.EnrollmentId].StudentMark != m.Mark)
                .Select(m => $"{m.StudentName} — {m.ExamName}")
                .Distinct().ToList();

            if (lost.Count > 0)
                return MarkSheetImportResult.Refuse(MarkSheetRefusal.WouldUnapprove, blocked: lost);
        }

        // One timestamp is shared by every entry, so the whole batch carries the same entry time
        // and approval time.
        DateTime when = DateTime.UtcNow;
        // Every entry gets the same status, Approved or Pending, depending only on the scope.
        string status = scope.CanApprove ? "Approved" : "Pending";

        List<MarkUpdateEntry> entries = parsed.Marks.Select(m => new MarkUpdateEntry
        {
            EnrollmentId = m.EnrollmentId,
            StudentMark  = m.Mark,
            MarkStatus   = status, 
            EnteredBy    = userId,
            EnteredAt    = when,
            ApprovedBy   = scope.CanApprove ? userId : null, // the stroke IS the approval
            ApprovedAt   = scope.CanApprove ? when   : null
        }).ToList();

        // A null userId stays null on the entries, but it is passed as 0 when building the
        // MarkWriter.
        MarkSaveOutcome outcome = await _enrolments.BatchUpdateMarksAsync(schoolId, entries, source, MarkWriter.From(scope, userId ?? 0), ct);

        // The repository can write some marks and refuse others. This result still carries the
        // written and unchanged counts and the BatchId, together with the refused marks and the
        // latest ClosedAt among them.
        if (outcome.AnyRefused)
        {
            // A closed deadline refused some marks; report them and the latest closing time.
            return new MarkSheetImportResult(MarkSheetRefusal.DeadlinePassed, outcome.Written, outcome.Unchanged,
                outcome.BatchId, Array.Empty<MarkSheetRowError>(), Array.Empty<string>(),
                outcome.RefusedMarks, outcome.Refused.Max(r => r.ClosedAt));
        }

        // This is reached only when nothing was refused, and it reports the counts under the batch
        // id.
        return new MarkSheetImportResult(MarkSheetRefusal.None, outcome.Written, outcome.Unchanged,
            outcome.BatchId, Array.Empty<MarkSheetRowError>(), Array.Empty<string>());
    }
}
