/*
 * Reads and writes students and their per-year class registrations for one school at a time, and
 * every query is filtered by SchoolId. Reads and single-row writes go through IDataAccess with
 * anonymous parameter objects on the "Default" connection. The full
 * delete and the bulk import instead open a raw DbConnection and run their statements inside one
 * local transaction. After each successful write, the change is passed to
 * ISyncTracker.LogChangeAsync inside its own try/catch, so a tracking failure never undoes or
 * fails data already saved. New registration Ids, and student Ids during bulk import, are drawn
 * per table and per school from IIdGenerator.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using System.Data.Common;

namespace ZalsaRen.Library.Repositories
{
    /// <summary>
    /// MariaDB-backed implementation of <see cref="IStudentRepository"/>.
    /// </summary>
    public class StudentRepository : IStudentRepository
    {
        /// <summary>
        /// Shared by every method for all SQL execution, including opening the raw connections used
        /// by the two transactional methods.
        /// </summary>
        private readonly IDataAccess _dataAccess;
        /// <summary>
        /// Called as NextIdAsync(tableName, schoolId); this repository asks it for
        /// "studentregistration" Ids, and for "students" Ids only during bulk import.
        /// </summary>
        private readonly IIdGenerator _idGenerator;
        /// <summary>
        /// Receives (table, operation, schoolId, rowId, payload) after a write; DELETE entries pass
        /// a null payload.
        /// </summary>
        private readonly ISyncTracker _syncTracker;
        /// <summary>
        /// Connection name handed to every IDataAccess call, so all reads and writes in this class
        /// use the same database.
        /// </summary>
        private const string ConnName = "Default";

        /// <summary>
        /// All three collaborators are required; a null one throws here rather than on first use.
        /// </summary>
        public StudentRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        }

        #region Get Student(s)

        /// <summary>
        /// Lists only active students, sorted by first then last name; inactive rows stay in the
        /// table but are not returned.
        /// </summary>
        public async Task<IEnumerable<Student>> GetStudentsAsync(long schoolId)
        {
            const string sql = @"
                SELECT Id, SchoolId, StudentCode, FirstName, LastName,
                       Gender, DateOfBirth, PlaceOfBirth, Address,
                       GovUniqueIdentifier, ImageUrl, IsActive
                FROM students
                WHERE SchoolId = @SchoolId AND IsActive = 1
                ORDER BY FirstName, LastName;";

            // Dapper binds the anonymous object's SchoolId property to @SchoolId by name.
            return await _dataAccess.LoadDataAsync<Student, object>(
                sql,
                new
                {
                    SchoolId = schoolId
                },
                ConnName);
        }

        /// <summary>
        /// Unlike GetStudentsAsync, there is no IsActive filter here, so an inactive student is
        /// still returned; the SchoolId condition means an Id from another school yields null.
        /// </summary>
        public async Task<Student?> GetStudentByIdAsync(long schoolId, long studentId)
        {
            const string sql = @"
                SELECT Id, SchoolId, StudentCode, FirstName, LastName,
                       Gender, DateOfBirth, PlaceOfBirth, Address,
                       GovUniqueIdentifier, ImageUrl, IsActive
                FROM students WHERE Id = @Id AND SchoolId = @SchoolId;";

            var results = await _dataAccess.LoadDataAsync<Student, object>(sql,
             new
             {
                 Id = studentId,
                 SchoolId = schoolId
             },
                ConnName);
            // Id is matched exactly, so there is at most one expected row; null is returned when
            // nothing matches.
            return results.FirstOrDefault();
        }

        /// <summary>
        /// Looks a student up by code within one school, with no IsActive filter.
        /// </summary>
        public async Task<Student?> GetStudentByCodeAsync(long schoolId, string studentCode)
        {
            const string sql = @"
                SELECT Id, SchoolId, StudentCode, FirstName, LastName,
                       Gender, DateOfBirth, PlaceOfBirth, Address,
                       GovUniqueIdentifier, ImageUrl, IsActive
                FROM students WHERE StudentCode = @StudentCode AND SchoolId = @SchoolId;";

            var results = await _dataAccess.LoadDataAsync<Student, object>(sql, new
            {
                StudentCode = studentCode,
                SchoolId = schoolId
            },
                 ConnName);
            // Returns null when the code is unknown in this school.
            return results.FirstOrDefault();
        }

        /// <summary>
        /// Students enrolled in one class for one academic year, joined through
        /// studentregistration.
        /// </summary>
        public async Task<IEnumerable<Student>> GetStudentsByClassAsync(
        long schoolId, long classId, long academicYearId)
        {
            // SchoolId is checked on both tables. Only the student's IsActive is tested, so a
            // student with an inactive registration in that class and year still appears.
            const string sql = @"
                SELECT s.Id, s.SchoolId, s.StudentCode, s.FirstName, s.LastName,
                       s.Gender, s.DateOfBirth, s.PlaceOfBirth, s.Address,
                       s.GovUniqueIdentifier, s.ImageUrl, s.IsActive
                FROM students s
                INNER JOIN studentregistration sr ON s.Id = sr.StudentId
                WHERE s.SchoolId = @SchoolId AND sr.SchoolId = @SchoolId
                  AND sr.ClassId = @ClassId AND sr.AcademicYearId = @AcademicYearId
                  AND s.IsActive = 1
                ORDER BY s.FirstName, s.LastName;";

            return await _dataAccess.LoadDataAsync<Student, object>(sql,
               new
               {
                   SchoolId = schoolId,
                   ClassId = classId,
                   AcademicYearId = academicYearId
               },
                ConnName);
        }

        #endregion

        #region Insert Student (single + transactional batch)

        /// <summary>
        /// Inserts one student row; the caller must already have assigned the Id, whereas the batch
        /// import generates missing Ids itself.
        /// </summary>
        public async Task InsertStudentAsync(long schoolId, Student student)
        {
            if (student == null) throw new ArgumentNullException(nameof(student));
            // Any Id of zero or less is rejected, because this method never asks the Id generator
            // for one.
            if (student.Id <= 0)
                throw new ArgumentException("Id must be pre-generated.", nameof(student));
            if (string.IsNullOrWhiteSpace(student.FirstName))
                throw new ArgumentException("First name is required.", nameof(student));

            // Overwrites SchoolId on the caller's object so the row always lands in the school
            // given as the argument.
            student.SchoolId = schoolId;
            // IsActive is inserted exactly as the caller set it on the object; nothing here forces
            // it to true.
            const string sql = @"
                INSERT INTO students
                    (Id, SchoolId, StudentCode, FirstName, LastName,
                     Gender, DateOfBirth, PlaceOfBirth, Address,
                     GovUniqueIdentifier, ImageUrl, IsActive)
                VALUES
                    (@Id, @SchoolId, @StudentCode, @FirstName, @LastName,
                     @Gender, @DateOfBirth, @PlaceOfBirth, @Address,
                     @GovUniqueIdentifier, @ImageUrl, @IsActive);";

            // The insert completes before tracking starts; if it throws, nothing is logged.
            await _dataAccess.SaveDataAsync(sql, student, ConnName);
            try
            {
                // The full Student object is sent as the sync payload.
                await _syncTracker.LogChangeAsync("students", "INSERT", schoolId, student.Id, student);
            }
            catch { /* Do not fail the primary operation if sync tracking fails */ }

        }

        /// <summary>
        /// Inserts a Student and its StudentRegistration atomically in a single transaction.
        /// </summary>
        public async Task InsertStudentWithRegistrationAsync(long schoolId, long academicYearId, long classId, Student student)
        {
            // Student insert runs first so the registration's StudentId refers to a row that
            // already exists; CommitAsync is reached only when both calls return without throwing.
            await using var tx = _dataAccess.BeginTransaction(ConnName);
            await InsertStudentAsync(schoolId, student);
            // Uses student.Id, which InsertStudentAsync has validated as positive; the
            // registration Id comes from the generator inside that call.
            await InsertStudentRegistrationAsync(schoolId, academicYearId, classId, student.Id);
            await tx.CommitAsync();
        }

        /// <summary>
        /// Edits a student's descriptive fields. StudentCode, IsActive and SchoolId are not in the
        /// SET list, so they never change here.
        /// </summary>
        public async Task<bool> UpdateStudentAsync(long schoolId, Student student)
        {
            if (student == null) throw new ArgumentNullException(nameof(student));
            // Same guards as the insert: the Id must be positive and the first name must not be
            // blank.
            if (student.Id <= 0)
                throw new ArgumentException("Invalid student ID.", nameof(student));
            if (string.IsNullOrWhiteSpace(student.FirstName))
                throw new ArgumentException("First name is required.", nameof(student));

            // Sets the school on the object so the WHERE clause limits the update to a row owned
            // by that school.
            student.SchoolId = schoolId;
            const string sql = @"
                UPDATE students SET
                    FirstName           = @FirstName,
                    LastName            = @LastName,
                    Gender              = @Gender,
                    DateOfBirth         = @DateOfBirth,
                    PlaceOfBirth        = @PlaceOfBirth,
                    Address             = @Address,
                    GovUniqueIdentifier = @GovUniqueIdentifier,
                    ImageUrl            = @ImageUrl
                WHERE Id = @Id AND SchoolId = @SchoolId;";

            // Returns true after any successful execution, even when no row matched the Id and
            // school.
            await _dataAccess.SaveDataAsync(sql, student, ConnName);
            try
            {
                await _syncTracker.LogChangeAsync("students", "UPDATE", schoolId, student.Id, student);
            }
            catch { }
            // Callers get true whenever no exception was thrown; the number of affected rows is
            // not checked.
            return true;
        }

        /// <summary>
        /// Deletes a student together with its discounts in one transaction,
        /// then records the removed rows for sync.
        /// </summary>
        public async Task DeleteStudentCompletelyAsync(long schoolId, long studentId)
        {
            // Rejects ids of zero or less before any query runs.
            if (studentId <= 0)
                throw new ArgumentException("Invalid student ID.", nameof(studentId));

            // Registration and discount Ids are captured before anything is deleted, so each
            // removed row can later be named in the sync log; both lookups run outside the
            // transaction.
            var regIds = (await _dataAccess.LoadDataAsync<long, object>(
                "SELECT Id FROM studentregistration WHERE StudentId = @Id AND SchoolId = @SchoolId;",
                new { Id = studentId, SchoolId = schoolId },
                ConnName)).ToList();

            var discountIds = (await _dataAccess.LoadDataAsync<long, object>(
                "SELECT Id FROM discounts WHERE StudentId = @Id AND SchoolId = @SchoolId;",
                new { Id = studentId, SchoolId = schoolId },
                ConnName)).ToList();

            // A raw connection is opened here so both DELETE statements share one transaction.
            using var conn = (DbConnection)await _dataAccess.OpenConnectionAsync(ConnName);
            using var tx = conn.BeginTransaction();

            try
            {
                // One command object is reused for both statements; its parameter list is cleared
                // between them.
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;

                // Local helper that adds a named parameter to the shared command, capturing cmd
                // from the enclosing scope.
                void AddParameter(string name, object value)
                {
                    var parameter = cmd.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = value;
                    cmd.Parameters.Add(parameter);
                }

                // Discount rows, which carry the StudentId, are removed before the student row
                // itself.
                cmd.CommandText = "DELETE FROM discounts WHERE StudentId = @id AND SchoolId = @sid;";
                AddParameter("@id", studentId);
                AddParameter("@sid", schoolId);
                await cmd.ExecuteNonQueryAsync();

                cmd.CommandText = "DELETE FROM students WHERE Id = @id AND SchoolId = @sid;";
                // Clears the previous statement's parameters so @id and @sid are not added twice
                // to the reused command.
                cmd.Parameters.Clear();
                AddParameter("@id", studentId);
                AddParameter("@sid", schoolId);
                await cmd.ExecuteNonQueryAsync();

                // Both deletes become visible together. If either throws, the catch rolls back,
                // and the exception still reaches the caller.
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }

            // Runs only after a successful commit, so a rolled-back delete is never logged. Each
            // entry has its own try/catch so one failure does not skip the rest.
            foreach (var regId in regIds)
            {
                try
                {
                    await _syncTracker.LogChangeAsync("studentregistration", "DELETE", schoolId, regId, null);
                }
                catch { }
            }

            foreach (var discountId in discountIds)
            {
                try
                {
                    await _syncTracker.LogChangeAsync("discounts", "DELETE", schoolId, discountId, null);
                }
                catch { }
            }

            // The student's own DELETE entry is logged last, after its registrations and
            // discounts.
            try
            {
                await _syncTracker.LogChangeAsync("students", "DELETE", schoolId, studentId, null);
            }
            catch { }
        }

        /// <summary>
        /// Core atomic insert used by both single-step flows and the batch-import.
        /// </summary>
        public async Task<int> BatchInsertStudentsWithRegistrationAsync(
            long schoolId,
            long academicYearId,
            long classId,
            IEnumerable<Student> students)
        {
            // A null sequence throws, while an empty one returns 0 without touching the database.
            ArgumentNullException.ThrowIfNull(students);

            // Materialises the input once, reusing it when it is already a list. Dapper and the
            // index-based logging loop below then see the same objects, including any Ids assigned
            // in the loop.
            var studentList = students as IList<Student>
                           ?? students.ToList();

            if (studentList.Count == 0)
                return 0;

            // Build all registration records upfront so we don't need
            // to interleave Dapper calls inside the connection loop.
            var registrations = new List<StudentRegistration>(studentList.Count);
            // A single pass validates each record, fills in scoping fields and missing Ids, and
            // builds one registration per student in input order. Because all inserts come after
            // this loop, a record that fails validation stops the import before anything is
            // written.
            foreach (var student in studentList)
            {
                if (string.IsNullOrWhiteSpace(student.FirstName))
                    throw new ArgumentException(
                        "First name is required for every imported student.",
                        nameof(students));

                // StudentCode is not generated here, so every record must already carry one.
                if (string.IsNullOrWhiteSpace(student.StudentCode))
                    throw new ArgumentException(
                        "StudentCode must be pre-generated.",
                        nameof(students));

                // MariaDB ENUM('Male','Female') would silently store '' for any
                // other string — catch it here with a clear message instead.
                if (student.Gender != "Male" && student.Gender != "Female")
                    throw new ArgumentException(
                        $"Gender must be 'Male' or 'Female' for '{student.FirstName} {student.LastName}'.",
                        nameof(students));

                // Ensure consistent scoping fields in case the caller didn't set them.
                student.SchoolId = schoolId;
                // Imported students are always active, whatever the caller set.
                student.IsActive = true;

                // Only missing Ids are generated. For example, with three students whose Ids are
                // 0, 51 and 52, only the first draws a new "students" Id, but all three draw a
                // "studentregistration" Id.
                if (student.Id <= 0)
                    student.Id = await _idGenerator.NextIdAsync("students", schoolId);

                // Every imported registration has no previous class, so the summary statistics
                // count these students as new.
                registrations.Add(new StudentRegistration
                {
                    Id = await _idGenerator.NextIdAsync("studentregistration", schoolId),
                    SchoolId = schoolId,
                    AcademicYearId = academicYearId,
                    ClassId = classId,
                    StudentId = student.Id,
                    PreviousClassId = null,
                    IsActive = true
                });
            }

            const string insertStudentSql = @"
                INSERT INTO students
                    (Id, SchoolId, StudentCode, FirstName, LastName,
                     Gender, DateOfBirth, PlaceOfBirth, Address,
                     GovUniqueIdentifier, ImageUrl, IsActive)
                VALUES
                    (@Id, @SchoolId, @StudentCode, @FirstName, @LastName,
                     @Gender, @DateOfBirth, @PlaceOfBirth, @Address,
                     @GovUniqueIdentifier, @ImageUrl, @IsActive);";

            const string insertRegSql = @"
                INSERT INTO studentregistration
                    (Id, SchoolId, AcademicYearId, ClassId, StudentId, PreviousClassId, IsActive)
                VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @StudentId, @PreviousClassId, @IsActive);";

            // Open the raw connection only after the pre-loop awaits are done.
            await using var conn = (DbConnection)await _dataAccess.OpenConnectionAsync(ConnName);
            // Everything from here to the commit shares one transaction, so the import is written
            // entirely or not at all.
            await using var tx = conn.BeginTransaction();

            // Dapper runs each INSERT once per element of the supplied list, all inside tx.
            try
            {
                // Inserts run inside try so a failure triggers the rollback below.
                await conn.ExecuteAsync(
                    insertStudentSql,
                    studentList,
                    transaction: tx);

                // Registrations are inserted after every student, so each StudentId already exists
                // in the students table when its registration is written.
                await conn.ExecuteAsync(
                    insertRegSql,
                    registrations,
                    transaction: tx);

                tx.Commit();
            }
            catch
            {
                // A rollback error is swallowed so that the original insert exception is the one
                // rethrown.
                try { tx.Rollback(); } catch { /* suppress secondary rollback error */ }
                throw;
            }

            // Log sync tracking after successful commit: each student + registration
            for (int i = 0; i < studentList.Count; i++)
            {
                // registrations[i] always belongs to studentList[i], because the earlier loop
                // added exactly one registration per student in the same order.
                try
                {
                    await _syncTracker.LogChangeAsync("students", "INSERT", schoolId, studentList[i].Id, studentList[i]);
                }
                catch { }

                try
                {
                    await _syncTracker.LogChangeAsync("studentregistration", "INSERT", schoolId, registrations[i].Id, registrations[i]);
                }
                catch { }
            }

            // Returns the number of students written, which is also the number of registrations
            // written.
            return studentList.Count;
        }



        /// <summary>
        /// Registers an existing student in a class for a year with no previous class, so the row
        /// counts as a new student in GetStudentSummaryStatsAsync and never appears in
        /// GetRegisteredOldStudentsByClassAsync.
        /// </summary>
        public async Task InsertStudentRegistrationAsync(long schoolId, long academicYearId, long classId, long studentId)
        {
            // The registration Id comes from the generator rather than the database, so it is
            // known in advance and can be used in the sync log.
            var id = await _idGenerator.NextIdAsync("studentregistration", schoolId);
            var reg = new StudentRegistration
            {
                Id = id,
                SchoolId = schoolId,
                AcademicYearId = academicYearId,
                ClassId = classId,
                StudentId = studentId,
                IsActive = true
            };

            // PreviousClassId is written as a literal NULL even though reg carries the property.
            const string sql = @"
                INSERT INTO studentregistration
                    (Id, SchoolId, AcademicYearId, ClassId, StudentId, PreviousClassId, IsActive)
                VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @StudentId, NULL, @IsActive);";

            // Unlike the batch import, there is no check here that studentId exists or that the
            // name fields are set.
            await _dataAccess.SaveDataAsync(sql, reg, ConnName);
            try
            {
                await _syncTracker.LogChangeAsync("studentregistration", "INSERT", schoolId, id, reg);
            }
            catch { }
        }

        /// <summary>
        /// Records a returning student together with the class they came from.
        /// </summary>
        public async Task InsertStudentRegistrationWithPreviousClassAsync(long schoolId, long academicYearId, long classId, long studentId, long previousClassId)
        {
            // Same flow as InsertStudentRegistrationAsync; the only difference is that
            // PreviousClassId is stored.
            var id = await _idGenerator.NextIdAsync("studentregistration", schoolId);
            var reg = new StudentRegistration
            {
                Id = id,
                SchoolId = schoolId,
                AcademicYearId = academicYearId,
                ClassId = classId,
                StudentId = studentId,
                PreviousClassId = previousClassId,
                IsActive = true
            };

            // With a previousClassId greater than 0, the summary counts this registration as an
            // old student. It is listed by GetRegisteredOldStudentsByClassAsync only when
            // previousClassId differs from classId. A value of 0 counts as a new student.
            const string sql = @"
                INSERT INTO studentregistration
                    (Id, SchoolId, AcademicYearId, ClassId, StudentId, PreviousClassId, IsActive)
                VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @StudentId, @PreviousClassId, @IsActive);";

            await _dataAccess.SaveDataAsync(sql, reg, ConnName);
             try
            {
                await _syncTracker.LogChangeAsync("studentregistration", "INSERT", schoolId, id, reg);
            }
            catch { }
        }

        #endregion

        #region Returning Students — previous academic year queries

        /// <summary>
        /// Finds last year's classes that still hold at least one active student who has no active
        /// registration in the current year.
        /// </summary>
        public async Task<IEnumerable<Class>> GetLastYearClassesWithUnregisteredAsync(long schoolId, long currentAcademicYearId)
        {
            // The previous year is taken to be the Id one below the current one; for example,
            // current year 12 queries year 11.
            var lastYearId = currentAcademicYearId - 1;

            // The LEFT JOIN on sr_curr, together with IS NULL, keeps only students with no active
            // current-year registration. DISTINCT reduces them to one row per class, even when
            // many students come from the same class.
            const string sql = @"
                SELECT DISTINCT c.Id, c.SchoolId, c.OptionId, c.ClassCode, c.ClassName, c.IsActive
                FROM students s
                INNER JOIN studentregistration sr_prev
                    ON s.Id = sr_prev.StudentId
                    AND sr_prev.SchoolId       = @SchoolId
                    AND sr_prev.AcademicYearId = @PreviousYearId
                    AND sr_prev.IsActive       = 1
                INNER JOIN classes c ON sr_prev.ClassId = c.Id
                LEFT JOIN studentregistration sr_curr
                    ON s.Id = sr_curr.StudentId
                    AND sr_curr.SchoolId       = @SchoolId
                    AND sr_curr.AcademicYearId = @AcademicYearId
                    AND sr_curr.IsActive       = 1
                WHERE s.SchoolId = @SchoolId
                  AND s.IsActive = 1
                  AND sr_curr.StudentId IS NULL
                ORDER BY c.ClassCode;";

            return await _dataAccess.LoadDataAsync<Class, object>(sql, new
            {
                SchoolId = schoolId,
                AcademicYearId = currentAcademicYearId,
                PreviousYearId = lastYearId
            },
                ConnName);
        }

        /// <summary>
        /// Lists the unregistered returning students from one of last year's classes, typically one
        /// returned by the method above.
        /// </summary>
        public async Task<IEnumerable<OldStudentDto>> GetLastYearUnregisteredStudentsAsync(long schoolId, long currentAcademicYearId, long lastYearClassId)
        {
            // Uses the same current-minus-one rule to find the previous year.
            var lastYearId = currentAcademicYearId - 1;

            // AnnualAverage and ClassCouncilDecision are selected as NULL, so these DTO fields are
            // never filled by this query.
            const string sql = @"
                SELECT
                    s.Id           AS StudentId,
                    s.StudentCode,
                    s.FirstName,
                    s.LastName,
                    s.ImageUrl,
                    sr_prev.ClassId AS LastClassId,
                    c.ClassCode    AS LastClassCode,
                    c.ClassName    AS LastClassName,
                    NULL           AS AnnualAverage,
                    NULL           AS ClassCouncilDecision
                FROM students s
                INNER JOIN studentregistration sr_prev
                    ON s.Id = sr_prev.StudentId
                    AND sr_prev.SchoolId       = @SchoolId
                    AND sr_prev.AcademicYearId = @PreviousYearId
                    AND sr_prev.IsActive       = 1
                    AND sr_prev.ClassId        = @LastYearClassId
                INNER JOIN classes c ON sr_prev.ClassId = c.Id
                LEFT JOIN studentregistration sr_curr
                    ON s.Id = sr_curr.StudentId
                    AND sr_curr.SchoolId       = @SchoolId
                    AND sr_curr.AcademicYearId = @AcademicYearId
                    AND sr_curr.IsActive       = 1
                WHERE s.SchoolId = @SchoolId
                  AND s.IsActive = 1
                  AND sr_curr.StudentId IS NULL
                ORDER BY s.FirstName, s.LastName;";

            return await _dataAccess.LoadDataAsync<OldStudentDto, object>(sql, new
            {
                SchoolId = schoolId,
                AcademicYearId = currentAcademicYearId,
                PreviousYearId = lastYearId,
                LastYearClassId = lastYearClassId
            },
                ConnName);
        }

        #endregion

        #region Old Students (returning / promoted students)

        /// <summary>
        /// Lists current-year registrations that record a previous class different from the current
        /// one; a classId of 0 means all classes.
        /// </summary>
        public async Task<IEnumerable<StudentWithClassDto>> GetRegisteredOldStudentsByClassAsync(
    long schoolId, long currentAcademicYearId, long classId)
        {
            // Because the WHERE clause requires PreviousClassId > 0, the COALESCE on the Id never
            // applies. The code and name fall back to '' only when the previous class row is
            // missing from classes. Students kept in the same class, and students with no previous
            // class, are excluded.
            const string sql = @"
                SELECT
                    s.Id AS StudentId, sr.Id AS RegistrationId,
                    sr.ClassId, c.OptionId,
                    s.StudentCode, s.FirstName, s.LastName, s.Gender,
                    s.DateOfBirth, s.PlaceOfBirth, s.Address,
                    s.GovUniqueIdentifier, s.ImageUrl,
                    c.ClassName, c.ClassCode, o.OptionName,
                    COALESCE(sr.PreviousClassId, 0)   AS PreviousClassId,
                    COALESCE(prev.ClassCode, '')       AS PreviousClassCode,
                    COALESCE(prev.ClassName, '')       AS PreviousClassName
                FROM students s
                INNER JOIN studentregistration sr ON s.Id = sr.StudentId
                INNER JOIN classes c              ON sr.ClassId = c.Id
                INNER JOIN options o              ON c.OptionId = o.Id
                LEFT JOIN  classes prev           ON sr.PreviousClassId = prev.Id
                WHERE s.SchoolId        = @SchoolId
                  AND sr.SchoolId       = @SchoolId
                  AND sr.AcademicYearId = @AcademicYearId
                  AND sr.IsActive       = 1
                  AND s.IsActive        = 1
                  AND sr.PreviousClassId IS NOT NULL
                  AND sr.PreviousClassId > 0
                  AND sr.ClassId       != sr.PreviousClassId
                  AND (@ClassId = 0 OR sr.ClassId = @ClassId)
                ORDER BY s.FirstName, s.LastName;";

            // Passing ClassId = 0 makes the condition (@ClassId = 0 OR ...) true for every row.
            return await _dataAccess.LoadDataAsync<StudentWithClassDto, object>(sql, new
            {
                SchoolId = schoolId,
                AcademicYearId = currentAcademicYearId,
                ClassId = classId
            },
                ConnName);
        }

        /// <summary>
        /// Moves one registration to another class; the year, student and previous class are left
        /// unchanged.
        /// </summary>
        public async Task<bool> UpdateStudentRegistrationAsync(long schoolId, long registrationId, long classId)
        {
            const string sql = "UPDATE studentregistration SET ClassId = @ClassId WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(sql,
                new
                {
                    ClassId = classId,
                    Id = registrationId,
                    SchoolId = schoolId
                },
                ConnName);
            try
            {
                // Only Id, SchoolId and ClassId are sent as the payload, not the full registration
                // row.
                await _syncTracker.LogChangeAsync("studentregistration", "UPDATE", schoolId, registrationId, new
                { 
                    Id = registrationId, 
                    SchoolId = schoolId, 
                    ClassId = classId 
                });
            }
            catch { }
            // Returns true even when no registration matched the Id and school.
            return true;
        }

        #endregion

        #region Existential checks

        /// <summary>
        /// Counts the student's row whether it is active or not, so an inactive student still
        /// counts as existing.
        /// </summary>
        public async Task<bool> StudentExistsAsync(long schoolId, long studentId)
        {
            const string sql = "SELECT COUNT(1) FROM students WHERE Id = @Id AND SchoolId = @SchoolId;";

            var result = await _dataAccess.LoadDataAsync<int, object>(sql,
                new
                {
                    Id = studentId,
                    SchoolId = schoolId
                },
                ConnName);
            // COUNT(1) always yields one row; a result above zero means the student exists.
            return result.FirstOrDefault() > 0;
        }

        /// <summary>
        /// DISTINCT makes a student with several active registrations in the same year count once.
        /// The student's own IsActive flag is not checked.
        /// </summary>
        public async Task<int> GetTotalRegisteredStudentCountAsync(long schoolId, long academicYearId)
        {
            const string sql = @"SELECT COUNT(DISTINCT sr.StudentId) FROM studentregistration sr
                  WHERE sr.SchoolId = @SchoolId AND sr.AcademicYearId = @AcademicYearId AND sr.IsActive = 1;";

            var result = await _dataAccess.LoadDataAsync<int, object>(sql,
            new
            {
                SchoolId = schoolId,
                AcademicYearId = academicYearId
            }, ConnName);
            // COUNT always returns a row, so 0 is returned when no student is registered.
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Checks whether a code is already taken in the school. Pass the edited student's Id as
        /// excludeStudentId so their own current code is not reported as a clash.
        /// </summary>
        public async Task<bool> StudentCodeExistsAsync(long schoolId, string studentCode, long? excludeStudentId = null)
        {
            const string sqlWithExclusion = "SELECT COUNT(1) FROM students WHERE SchoolId = @SchoolId AND StudentCode = @StudentCode AND Id != @ExcludeId;";
            const string sqlWithoutExclusion = "SELECT COUNT(1) FROM students WHERE SchoolId = @SchoolId AND StudentCode = @StudentCode;";

            // For example, when editing student 42, only rows whose Id is not 42 are counted.
            // Without an exclusion, ExcludeId is bound as 0 but is not used by the chosen query.
            string sql = excludeStudentId.HasValue ? sqlWithExclusion : sqlWithoutExclusion;
            List<int> result =  await _dataAccess.LoadDataAsync<int, object>(sql,
            new
            {
                SchoolId = schoolId,
                StudentCode = studentCode,
                ExcludeId = excludeStudentId ?? 0
            }, ConnName);
            // True when any matching row exists, active or inactive.
            return result.FirstOrDefault() > 0;
        }

        /// <summary>
        /// Returns one student with their class and option for a year, or null when there is no
        /// active registration for that year.
        /// </summary>
        public async Task<StudentWithClassDto?> GetStudentWithClassByIdAsync(
        long schoolId, long studentId, long academicYearId)
        {
            // The inner joins drop the student if the class or its option row is missing. With no
            // ORDER BY, the query does not fix which registration LIMIT 1 picks when several are
            // active.
            const string sql = @"
                SELECT
                    s.Id AS StudentId, sr.Id AS RegistrationId,
                    sr.ClassId, c.OptionId,
                    s.StudentCode, s.FirstName, s.LastName, s.Gender,
                    s.DateOfBirth, s.PlaceOfBirth, s.Address,
                    s.GovUniqueIdentifier, s.ImageUrl,
                    c.ClassName, c.ClassCode, o.OptionName,
                    COALESCE(sr.PreviousClassId, 0) AS PreviousClassId
                FROM students s
                INNER JOIN studentregistration sr ON s.Id = sr.StudentId
                INNER JOIN classes c              ON sr.ClassId = c.Id
                INNER JOIN options o              ON c.OptionId = o.Id
                WHERE s.Id = @StudentId AND s.SchoolId = @SchoolId
                  AND sr.SchoolId = @SchoolId AND sr.AcademicYearId = @AcademicYearId
                  AND sr.IsActive = 1 AND s.IsActive = 1
                LIMIT 1;";

            var results = await _dataAccess.LoadDataAsync<StudentWithClassDto, object>(sql,
                new
                {
                    StudentId = studentId,
                    SchoolId = schoolId,
                    AcademicYearId = academicYearId
                },
                ConnName);

            return results.FirstOrDefault();
        }

        /// <summary>
        /// Same projection as the single-student query, for every active student registered in the
        /// year.
        /// </summary>
        public async Task<IEnumerable<StudentWithClassDto>> GetRegisteredStudentsWithClassAsync(
            long schoolId, long academicYearId)
        {
            const string sql = @"
                SELECT
                    s.Id AS StudentId, sr.Id AS RegistrationId,
                    sr.ClassId, c.OptionId,
                    s.StudentCode, s.FirstName, s.LastName, s.Gender,
                    s.DateOfBirth, s.PlaceOfBirth, s.Address,
                    s.GovUniqueIdentifier, s.ImageUrl,
                    c.ClassName, c.ClassCode, o.OptionName,
                    COALESCE(sr.PreviousClassId, 0) AS PreviousClassId
                FROM students s
                INNER JOIN studentregistration sr ON s.Id = sr.StudentId
                INNER JOIN classes c              ON sr.ClassId = c.Id
                INNER JOIN options o              ON c.OptionId = o.Id
                WHERE s.SchoolId = @SchoolId AND sr.SchoolId = @SchoolId
                  AND sr.AcademicYearId = @AcademicYearId
                  AND sr.IsActive = 1 AND s.IsActive = 1
                ORDER BY s.FirstName, s.LastName;";

            return await _dataAccess.LoadDataAsync<StudentWithClassDto, object>(sql,
                new
                {
                    SchoolId = schoolId,
                    AcademicYearId = academicYearId
                },
                ConnName);
        }

        #endregion

        #region Search and DashBoard

        /// <summary>
        /// Builds the school-wide name search list, in which each active student appears once, with
        /// their latest class and an old-student flag.
        /// </summary>
        public async Task<IEnumerable<StudentNameMatchDto>> GetStudentNameSearchIndexAsync(
            long schoolId, long currentAcademicYearId)
        {
            // A student with no active registration still appears, with LatestAcademicYearId 0 and
            // null class fields. IsOldStudent is 1 when the student has an active registration in
            // an earlier year, or when their latest registration records a previous class. For
            // example, with registrations in years 10 and 11 and a current year of 11, the latest
            // year is 11 and the flag is 1.
            const string sql = @"
                SELECT
                    s.Id           AS StudentId,
                    s.StudentCode,
                    s.FirstName,
                    s.LastName,
                    s.Gender,
                    s.DateOfBirth,
                    s.ImageUrl,
                    c.ClassCode,
                    c.ClassName,
                    COALESCE(lr.AcademicYearId, 0) AS LatestAcademicYearId,
                    CASE
                        WHEN EXISTS (
                            SELECT 1 FROM studentregistration srx
                            WHERE srx.StudentId      = s.Id
                              AND srx.SchoolId       = @SchoolId
                              AND srx.IsActive       = 1
                              AND srx.AcademicYearId < @AcademicYearId)
                          OR (lr.PreviousClassId IS NOT NULL AND lr.PreviousClassId > 0)
                        THEN 1 ELSE 0
                    END AS IsOldStudent
                FROM students s
                LEFT JOIN (
                    -- The student's most recent registration.
                    --
                    -- Ranked by AcademicYearId, NOT by Id. Ids are no longer
                    -- monotonic in creation order: each device mints from its own
                    -- slice of the school's Id range, so a registration created on
                    -- one machine can outrank a later one created on another purely
                    -- because of which device it came from. The academic year is
                    -- the real recency signal; Id only breaks ties within a year.
                    -- One row per student, ONLY_FULL_GROUP_BY-safe.
                    SELECT StudentId, ClassId, PreviousClassId, AcademicYearId
                    FROM (
                        SELECT StudentId, ClassId, PreviousClassId, AcademicYearId,
                               ROW_NUMBER() OVER (
                                   PARTITION BY StudentId
                                   ORDER BY AcademicYearId DESC, Id DESC) AS rn
                        FROM studentregistration
                        WHERE SchoolId = @SchoolId AND IsActive = 1
                    ) ranked
                    WHERE rn = 1
                ) lr ON s.Id = lr.StudentId
                LEFT JOIN classes c ON lr.ClassId = c.Id
                WHERE s.SchoolId = @SchoolId AND s.IsActive = 1
                ORDER BY s.FirstName, s.LastName;";

            return await _dataAccess.LoadDataAsync<StudentNameMatchDto, object>(
                 sql, new
                 {
                     SchoolId = schoolId,
                     AcademicYearId = currentAcademicYearId
                 },
                 ConnName);
        }
        /// <summary>
        /// Counts boys, girls, new and old students among current-year registrations of active
        /// students.
        /// </summary>
        public async Task<StudentSummaryStatsDto> GetStudentSummaryStatsAsync(long schoolId, long academicYearId)
        {
            // LOWER makes the gender match ignore case. CAST AS SIGNED turns the SUM results into
            // integers. sr.IsActive is tested inside each CASE rather than in WHERE, so inactive
            // registrations add 0. A student with two active registrations in the year is counted
            // twice.
            const string sql = @"
                SELECT
                    CAST(SUM(CASE WHEN LOWER(s.Gender) = 'male'   AND sr.IsActive = 1 THEN 1 ELSE 0 END) AS SIGNED) AS Boys,
                    CAST(SUM(CASE WHEN LOWER(s.Gender) = 'female' AND sr.IsActive = 1 THEN 1 ELSE 0 END) AS SIGNED) AS Girls,
                    CAST(SUM(CASE WHEN (sr.PreviousClassId IS NULL OR sr.PreviousClassId = 0) AND sr.IsActive = 1 THEN 1 ELSE 0 END) AS SIGNED) AS NewStudents,
                    CAST(SUM(CASE WHEN  sr.PreviousClassId IS NOT NULL AND sr.PreviousClassId > 0 AND sr.IsActive = 1 THEN 1 ELSE 0 END) AS SIGNED) AS OldStudents
                FROM students s
                INNER JOIN studentregistration sr ON s.Id = sr.StudentId
                WHERE s.SchoolId        = @SchoolId
                  AND sr.SchoolId       = @SchoolId
                  AND sr.AcademicYearId = @AcademicYearId
                  AND s.IsActive        = 1;";

            var result = await _dataAccess.LoadDataAsync<StudentSummaryStatsDto, object>(sql, 
                new { SchoolId = schoolId, AcademicYearId = academicYearId }, 
                ConnName);

            // An empty result becomes a DTO with default values rather than null.
            return result.FirstOrDefault() ?? new StudentSummaryStatsDto();
        }
        /// <summary>
        /// Counts active registrations per class for the year. COUNT is not DISTINCT, and
        /// students.IsActive is not checked, because students is not joined.
        /// </summary>
        public async Task<IEnumerable<ClassStudentCountDto>> GetStudentCountsPerClassAsync(long schoolId, long academicYearId)
        {
            // Grouping by c.Id as well as ClassCode keeps two classes that share a code as
            // separate rows.
            const string sql = @"
                SELECT c.ClassCode, COUNT(sr.StudentId) AS StudentCount
                FROM studentregistration sr
                INNER JOIN classes c ON sr.ClassId = c.Id
                WHERE sr.SchoolId       = @SchoolId
                  AND sr.AcademicYearId = @AcademicYearId
                  AND sr.IsActive       = 1
                GROUP BY c.Id, c.ClassCode
                ORDER BY c.ClassCode;";

            return await _dataAccess.LoadDataAsync<ClassStudentCountDto, object>(sql,
                       new { SchoolId = schoolId, AcademicYearId = academicYearId },
                       ConnName);
        }

        /// <summary>
        /// Boys and girls per class. Unlike the per-class totals, this joins students and skips
        /// inactive students.
        /// </summary>
        public async Task<IEnumerable<ClassGenderCountDto>> GetStudentGenderCountsPerClassAsync(long schoolId, long academicYearId)
        {
            // Gender values other than male or female, ignoring case, are counted in neither
            // column.
            const string sql = @"
                SELECT c.ClassCode,
                       CAST(SUM(CASE WHEN LOWER(s.Gender) = 'male'   THEN 1 ELSE 0 END) AS SIGNED) AS Boys,
                       CAST(SUM(CASE WHEN LOWER(s.Gender) = 'female' THEN 1 ELSE 0 END) AS SIGNED) AS Girls
                FROM studentregistration sr
                INNER JOIN classes  c ON sr.ClassId  = c.Id
                INNER JOIN students s ON sr.StudentId = s.Id
                WHERE sr.SchoolId       = @SchoolId
                  AND sr.AcademicYearId = @AcademicYearId
                  AND sr.IsActive       = 1
                  AND s.IsActive        = 1
                GROUP BY c.Id, c.ClassCode
                ORDER BY c.ClassCode;";

            return await _dataAccess.LoadDataAsync<ClassGenderCountDto, object>(sql,
                   new { SchoolId = schoolId, AcademicYearId = academicYearId },
                   ConnName);
        }

        #endregion
    }
}
