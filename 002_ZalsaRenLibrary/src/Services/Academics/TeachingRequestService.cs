/*
 * Turns a teacher's list of wanted class subjects into pending requests, and lets a supervisor
 * list, preview, approve, reject or amend them. Submitting files one pending request per usable
 * line and sends the school's approvers one notice. Approving finds or creates the subject, reuses
 * or creates the class register row, and links the teacher to it. It then batch-inserts course
 * enrolments for the chosen students and the class exams, and only then records the decision. Both
 * decide paths re-read the request and act only while its status is "Pending". Notices go through
 * an optional repository, and a failed notice never makes a saved change fail.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// <para>
/// Lets a teacher ask for a subject registration instead of writing it directly.
/// A request does nothing on its own — <see cref="SubmitAsync"/> only files it —
/// and the approval is the consequence: the subject, the register row, the
/// teacher assignment and the enrolments are only created by
/// <see cref="ApproveAsync"/>.
/// </para>
/// <para>
/// <see cref="PreviewAsync"/> puts the class list and the exam registrations
/// in front of the approver before they confirm.
/// </para>
/// </summary>
public sealed class TeachingRequestService : ITeachingRequestService
{
    private readonly ITeachingRequestRepository _requests;
    private readonly ISubjectRepository _subjects;
    private readonly ISubjectRegistrationRepository _registrations;
    private readonly ISubjectTeacherRepository _teachers;
    private readonly ICourseEnrollmentRepository _enrolments;
    private readonly IExamRegistrationRepository _exams;
    private readonly IStudentRepository _students;
    private readonly IClassRepository _classes;
    private readonly IEmployeeRepository _employees;
    /// <summary>
    /// May be null, and every notification helper returns at once when it is, so the service still
    /// works with no messaging.
    /// </summary>
    private readonly INotificationRepository? _notifications;

    public TeachingRequestService(
        ITeachingRequestRepository requests,
        ISubjectRepository subjects,
        ISubjectRegistrationRepository registrations,
        ISubjectTeacherRepository teachers,
        ICourseEnrollmentRepository enrolments,
        IExamRegistrationRepository exams,
        IStudentRepository students,
        IClassRepository classes,
        IEmployeeRepository employees,
        INotificationRepository? notifications = null)
    {
        // Every repository except notifications is required, so a missing one fails here at
        // construction rather than partway through an approval.
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
        _teachers = teachers ?? throw new ArgumentNullException(nameof(teachers));
        _enrolments = enrolments ?? throw new ArgumentNullException(nameof(enrolments));
        _exams = exams ?? throw new ArgumentNullException(nameof(exams));
        _students = students ?? throw new ArgumentNullException(nameof(students));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _employees = employees ?? throw new ArgumentNullException(nameof(employees));
        _notifications = notifications;
    }

    // ── TEACHER -> SUPERVISOR ──────────────────────────────────────────────

    public async Task<TeachingRequestSubmission> SubmitAsync(
        long schoolId, long academicYearId, long employeeId,
        IReadOnlyList<TeachingRequestLine> lines, string? note = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lines);

        int filed = 0;
        int duplicates = 0;

        foreach (var line in lines)
        {
            ct.ThrowIfCancellationRequested();

            // A line with no subject id, or with id 0, proposes a new subject by title. For
            // example, SubjectId null with ProposedTitle "Robotics" is a proposal, while SubjectId
            // 12 requests subject 12 and its proposed fields are dropped.
            bool proposing = !line.SubjectId.HasValue || line.SubjectId.Value == 0;
            // A proposal without a title is skipped silently and counts neither as filed nor as a
            // duplicate.
            if (proposing && string.IsNullOrWhiteSpace(line.ProposedTitle)) continue;

            // Only proposals are checked for duplicates, matched by school, year, employee, class
            // and title. Requests for an existing subject are always filed.
            if (proposing && await _requests.HasProposalAsync(schoolId, academicYearId,
                                                employeeId, line.ClassId, line.ProposedTitle!))
            {
                duplicates++;
                continue;
            }

            // A request carries either the subject id or the trimmed proposal fields, never both.
            // A coefficient of 0 or less is stored as 1, while the total mark is kept as given,
            // possibly null.
            await _requests.SubmitAsync(new TeachingRequest
            {
                SchoolId = schoolId,
                AcademicYearId = academicYearId,
                EmployeeId = employeeId,
                ClassId = line.ClassId,

                SubjectId = proposing ? null : line.SubjectId,
                ProposedTitle = proposing ? line.ProposedTitle!.Trim() : null,
                ProposedCode = proposing ? line.ProposedCode?.Trim() : null,
                ProposedCategoryId = proposing ? line.ProposedCategoryId : null,

                Coefficient = line.Coefficient > 0 ? line.Coefficient : 1,
                TotalMark = line.TotalMark,

                Note = note,
            });

            filed++;
        }

        // Approvers get one notice per submission that states the count, and none when every line
        // was skipped.
        if (filed > 0)
        {
            await TellApproversAsync(schoolId, employeeId, filed, ct);
        }

        // For example, three lines made of one valid request, one untitled proposal and one
        // duplicate proposal return filed 1 and duplicates 1.
        return new TeachingRequestSubmission(filed, duplicates);
    }

    // ── SUPERVISOR: READ ───────────────────────────────────────────────────

    public async Task<IReadOnlyList<TeachingRequest>> PendingAsync(
        long schoolId, long academicYearId, CancellationToken ct = default)
        => await _requests.GetPendingAsync(schoolId, academicYearId);

    public async Task<IReadOnlyList<TeachingRequest>> MineAsync(
        long schoolId, long academicYearId, long employeeId, CancellationToken ct = default)
        => await _requests.GetForEmployeeAsync(schoolId, academicYearId, employeeId);

    public async Task<TeachingRequestPreview> PreviewAsync(
        long schoolId, long academicYearId, long requestId, CancellationToken ct = default)
    {
        var request = await _requests.GetByIdAsync(schoolId, requestId);
        // A missing request gives a preview with a null request, no students and a count of 0,
        // instead of throwing.
        if (request == null)
            return new TeachingRequestPreview(null, Array.Empty<Student>(), 0);

        // The students are read for the request's class in the given academic year; they are the
        // list the approver picks the student ids from.
        var students = await _students.GetStudentsByClassAsync(
            schoolId, request.ClassId, academicYearId);

        // Counts the class's exam rows as read. Approval later reduces the same rows to distinct
        // exam ids, so the two figures can differ when an id repeats.
        var existing = await _exams.GetByClassAsync(schoolId, request.ClassId);
        return new TeachingRequestPreview(request, students.ToList(), existing.Count);
    }

    // ── SUPERVISOR: DECIDE ─────────────────────────────────────────────────

    /// <remarks>
    /// Ordering is deliberate:
    /// <list type="number">
    /// <item>resolve the subject (create it if proposed)</item>
    /// <item>resolve the register row</item>
    /// <item>assign the teacher</item>
    /// <item>enrol every read-out student for every class exam</item>
    /// <item>only then mark the request decided</item>
    /// </list>
    /// </remarks>
    public async Task<TeachingRequestOutcome> ApproveAsync(
        long schoolId, long academicYearId, long requestId,
        long? reviewedBy, IReadOnlyList<long> studentIds, string? reviewNote = null,
        CancellationToken ct = default)
    {
        // An empty student list still approves the request and still creates the subject, register
        // row and teacher link, but adds no enrolments.
        ArgumentNullException.ThrowIfNull(studentIds);

        var request = await _requests.GetByIdAsync(schoolId, requestId);
        // A missing or already decided request returns AlreadyDecided and changes nothing.
        if (request == null || request.Status != "Pending")
            return TeachingRequestOutcome.AlreadyDecided;

        ct.ThrowIfCancellationRequested();

        // An id of 0 means a proposal had no title or its class was not found. Both cases return
        // before any insert, so the request stays pending.
        var (subjectId, subjectWasCreated) = await ResolveSubjectAsync(schoolId, request);
        if (subjectId <= 0)
            return TeachingRequestOutcome.AlreadyDecided;

        // registrationTotal is the existing row's total mark when that row is reused, otherwise
        // the request's total. It sets the per-subject total given to the enrolment rows.
        var (registrationId, registrationWasCreated, registrationTotal) =
            await ResolveRegistrationAsync(schoolId, request, subjectId);

        // Returns false when the teacher was already linked to this register row, so the outcome
        // shows that no new assignment was made.
        var teacherWasAssigned = await AssignTeacherAsync(schoolId, academicYearId, request, registrationId);

        ct.ThrowIfCancellationRequested();

        // ── Exam registrations for every class exam ─────────────────────────
        var exams    = await _exams.GetByClassAsync(schoolId, request.ClassId);
        // Repeated exam rows collapse to one id each before the rows are built.
        var examIds  = exams.Select(e => e.ExamId).Distinct().ToList();
        int enrolled = 0;
        int slotsWanted = 0;

        // When no students were chosen or the class has no exams, nothing is inserted and both
        // counts stay 0.
        if (studentIds.Count > 0 && examIds.Count > 0)
        {
            // The builder receives the distinct students, this one subject with its total, and the
            // class exam ids.
            var rows = CourseEnrolmentRows.For(
                schoolId, academicYearId, request.ClassId,
                studentIds.Distinct().ToList(),
                [new EnrolmentSubject(subjectId, CourseEnrolmentRows.TotalOrDefault(registrationTotal))],
                examIds);

            // slotsWanted is the number of rows built and enrolled is the number the batch insert
            // reports, so the outcome shows any gap between them.
            slotsWanted = rows.Count;
            enrolled = await _enrolments.BatchInsertAsync(schoolId, rows);
        }

        // The decision is recorded last, together with the register row and the enrolment count,
        // so a request reads as Approved only after those writes. If the repository does not
        // accept the decision, AlreadyDecided is returned and the writes above stay in place.
        if (!await _requests.DecideAsync(
                schoolId, requestId, "Approved", reviewedBy, reviewNote,
                subjectRegistrationId: registrationId, enrolledCount: enrolled))
            return TeachingRequestOutcome.AlreadyDecided;

        // The teacher is told only after the decision has been saved.
        await TellTeacherAsync(schoolId, request, approved: true, reason: null, ct);

        return new TeachingRequestOutcome(
            Approved: true,
            SubjectId: subjectId,
            SubjectWasCreated: subjectWasCreated,
            SubjectRegistrationId: registrationId,
            RegistrationWasCreated: registrationWasCreated,
            TeacherWasAssigned: teacherWasAssigned,
            StudentsChosen: studentIds.Distinct().Count(),
            AssessmentsFound: examIds.Count,
            Enrolled: enrolled,
            SlotsWanted: slotsWanted);
    }

    public async Task<bool> RejectAsync(
        long schoolId, long requestId, long? reviewedBy, string reason,
        CancellationToken ct = default)
    {
        var request = await _requests.GetByIdAsync(schoolId, requestId);
        if (request == null || request.Status != "Pending")
            return false;

        // The rejection reason is stored as the review note. The teacher is told only if the
        // repository accepted the decision.
        if (!await _requests.DecideAsync(schoolId, requestId, "Rejected",
                                         reviewedBy, reason))
            return false;

        await TellTeacherAsync(schoolId, request, approved: false, reason, ct);
        return true;
    }

    /// <summary>
    /// A subject id of 0 or less is passed as null and a coefficient of 0 or less as 1, the same
    /// normalisation that submitting applies.
    /// </summary>
    public Task<bool> AmendAsync(
        long schoolId, long requestId, long classId, long? subjectId,
        int coefficient, int? totalMark, CancellationToken ct = default)
        => _requests.AmendAsync(schoolId, requestId, classId,
                                subjectId is > 0 ? subjectId : null,
                                coefficient > 0 ? coefficient : 1, totalMark);

    public Task<bool> WithdrawAsync(long schoolId, long requestId, long employeeId,
                                    CancellationToken ct = default)
        => _requests.WithdrawAsync(schoolId, requestId, employeeId);

    // ── resolution helpers ─────────────────────────────────────────────────

    private async Task<(long subjectId, bool created)> ResolveSubjectAsync(
        long schoolId, TeachingRequest request)
    {
        // A request that names an existing subject uses that id as is and reports that nothing was
        // created.
        if (request.SubjectId is > 0)
            return (request.SubjectId.Value, false);

        var title = request.ProposedTitle?.Trim();
        if (string.IsNullOrWhiteSpace(title))
            return (0, false);

        // The class supplies the OptionId of the new subject. An unknown class stops the creation
        // with id 0.
        var cls = await _classes.GetClassByIdAsync(schoolId, request.ClassId);
        if (cls == null)
            return (0, false);

        // Gets a code that is not yet in use in this school before the subject is inserted.
        var code = await UniqueCodeAsync(schoolId, request.ProposedCode, title);

        var subject = new Subject
        {
            SchoolId = schoolId,
            OptionId = cls.OptionId,
            CategoryId = request.ProposedCategoryId,
            SubjectCode = code,
            SubjectTitle = title,
            Coefficient = request.Coefficient > 0 ? request.Coefficient : 1,
            TotalMark = request.TotalMark,
            IsActive = true,
        };

        // If the insert returns an id that is not positive, the Id property on the subject object
        // is used instead.
        var newId = await _subjects.InsertSubjectAsync(schoolId, subject);
        return (newId > 0 ? newId : subject.Id, true);
    }

    private async Task<string> UniqueCodeAsync(long schoolId, string? proposed, string title)
    {
        // With no proposed code, the base is the first three letters or digits of the title in
        // upper case. A shorter run is used whole, and a title with none gives SUB. For example,
        // "3D" gives 3D and "Art" gives ART.
        var baseCode = (proposed ?? "").Trim();
        if (baseCode.Length == 0)
        {
            // "Advanced Mathematics" -> "ADV"
            var letters = new string(title.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            baseCode = letters.Length >= 3 ? letters[..3] : (letters.Length > 0 ? letters : "SUB");
        }
        // Proposed codes are upper-cased too, so "bio" is checked as BIO.
        baseCode = baseCode.ToUpperInvariant();

        if (!await _subjects.SubjectCodeExistsAsync(schoolId, baseCode))
            return baseCode;

        // A taken code gets the suffixes 2 to 99 in turn. For example, if ART and ART2 are taken,
        // the result is ART3. After those run out, the suffix is the current UTC time as HHmmss.
        for (int n = 2; n < 100; n++)
        {
            var candidate = $"{baseCode}{n}";
            if (!await _subjects.SubjectCodeExistsAsync(schoolId, candidate))
                return candidate;
        }
        return $"{baseCode}{DateTime.UtcNow:HHmmss}";
    }

    private async Task<(long id, bool created, int? total)> ResolveRegistrationAsync(
        long schoolId, TeachingRequest request, long subjectId)
    {
        // Reuse the register row if one is already there.
        var existing = (await _registrations.GetByClassDetailAsync(schoolId, request.ClassId)
                        ).FirstOrDefault(r => r.SubjectId == subjectId);
        // An existing row for this class and subject is reused with its own total mark, and
        // created is false.
        if (existing != null)
            return (existing.Id, false, existing.TotalMark);

        // A new row copies the category, coefficient (at least 1) and total mark from the request.
        var registration = new SubjectRegistration
        {
            SchoolId = schoolId,
            ClassId = request.ClassId,
            SubjectId = subjectId,
            CategoryId = request.ProposedCategoryId,
            Coefficient = request.Coefficient > 0 ? request.Coefficient : 1,
            TotalMark = request.TotalMark,
            IsActive = true,
        };

        var newId = await _registrations.InsertAsync(schoolId, registration);
        // The same fallback as for subjects: the object's Id is used when the returned id is not
        // positive.
        return (newId > 0 ? newId : registration.Id, true, registration.TotalMark);
    }

    private async Task<bool> AssignTeacherAsync(
        long schoolId, long academicYearId, TeachingRequest request, long registrationId)
    {
        // Keeps one link per employee and register row: an employee who is already linked is not
        // added again.
        if (await _teachers.ExistsAsync(schoolId, registrationId, request.EmployeeId))
            return false;

        // Teachers added through a request are never marked as the main teacher.
        await _teachers.InsertAsync(schoolId, new SubjectTeacher
        {
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            ClassId = request.ClassId,
            SubjectRegistrationId = registrationId,
            EmployeeId = request.EmployeeId,
            IsMainTeacher = false,
        });
        return true;
    }

    // ── notification helpers ──────────────────────────────────────────────

    private async Task TellTeacherAsync(
        long schoolId, TeachingRequest request, bool approved, string? reason,
        CancellationToken ct)
    {
        if (_notifications == null) return;
        try
        {
            // The user is looked up in the request's own academic year, not the year passed to the
            // approval.
            var userId = await UserBehindEmployeeAsync(schoolId, request.AcademicYearId, request.EmployeeId);
            // An employee with no linked user gets no notice.
            if (userId is null or <= 0) return;

            var title = request.DisplayTitle;
            // A rejection message adds the trimmed reason after a space, and adds nothing when the
            // reason is blank.
            await _notifications.InsertAsync(new Notification
            {
                UserId = userId.Value,
                SchoolId = schoolId,
                Title = approved ? "Subject registration approved" : "Subject registration not approved",
                Message = approved
                    ? $"{title} in {request.ClassName} was approved. You can now enter marks for it."
                    : $"{title} in {request.ClassName} was not approved."
                      + (string.IsNullOrWhiteSpace(reason) ? "" : " " + reason.Trim()),
                IsRead = false,
                CreatedAt = DateTime.UtcNow,
            });
        }
        catch
        {
            // a message that could not be delivered must not undo the approval
        }
    }

    private async Task TellApproversAsync(long schoolId, long employeeId, int filed,
                                          CancellationToken ct)
    {
        if (_notifications == null) return;
        try
        {
            // The notice goes to the school as a whole rather than to named approvers, and only
            // the count shapes its wording.
            await _notifications.InsertForSchoolAsync(
                schoolId,
                title: "Subject registrations waiting",
                message: filed == 1
                    ? "A teacher has registered a subject and is waiting for approval."
                    : $"A teacher has registered {filed} subjects and is waiting for approval.");
        }
        catch
        {
            // same: delivery is best-effort, the request is already saved
        }
    }

    /// <summary>
    /// Notifications are keyed to a user, not a teacher. The employee's user
    /// account is found through the listing that joins the two.
    /// </summary>
    private async Task<long?> UserBehindEmployeeAsync(long schoolId, long academicYearId, long employeeId)
    {
        // Reads the year's full employee-with-user list and takes the first matching employee. An
        // employee not in that list gives null, so no notice is sent.
        var working = await _employees.GetEmployeesWithUserAsync(schoolId, academicYearId);
        return working.FirstOrDefault(e => e.EmployeeId == employeeId)?.UserId;
    }
}
