/*
 * Provides async data access for teaching groups, the classes they combine and the teachers
 * assigned to them, with every query filtered by and every write stamped with a schoolId. Reads go
 * through IDataAccess.LoadDataAsync and writes through SaveDataAsync, all on the one named
 * connection. Each write sets timestamps and RowVersion, runs its SQL, then reports the table,
 * operation and row Id to ISyncTracker. Deletes only set DeletedAt, and the add methods for
 * members and teachers look up rows including deleted ones, so a re-add revives the old row. New
 * Ids come from IIdGenerator per table and school.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    /// <summary>
    /// Holds no per-call state beyond the three injected services, so one instance can serve any
    /// number of schools; the schoolId argument on every method decides which rows are read or
    /// written.
    /// </summary>
    public class TeachingGroupRepository : ITeachingGroupRepository
    {
        /// <summary>
        /// Runs every query and command; the repository never opens a connection itself.
        /// </summary>
        private readonly IDataAccess _dataAccess;
        /// <summary>
        /// Supplies new row Ids per table and school, so an Id is issued by the generator rather
        /// than by the database.
        /// </summary>
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        /// <summary>
        /// Connection name handed to IDataAccess on every call; all three tables are read and
        /// written through it.
        /// </summary>
        private const string ConnName = "Default";
        /// <summary>
        /// These table names are passed to the Id generator and the sync log, while the SQL text
        /// spells the same names out literally, so a rename has to change both places.
        /// </summary>
        private const string Table = "teachinggroups";
        private const string MemberTable = "teachinggroupmembers";

        private const string TeacherTable = "teachinggroupteachers";

        /// <summary>
        /// Fails fast on any missing dependency so later calls never meet a null service.
        /// </summary>
        public TeachingGroupRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        }

        /// <summary>
        /// Live (not soft-deleted) groups of one school, sorted by name, with the optional year and
        /// session filters appended only when a value is given.
        /// </summary>
        public async Task<IEnumerable<TeachingGroup>> GetAllAsync(long schoolId, long? academicYearId = null, long? sessionId = null)
        {
            // The subject join also matches on SchoolId, and being a LEFT JOIN it keeps groups
            // with no subject, whose SubjectTitle then comes back null.
            string sql = @"SELECT g.Id, g.SchoolId, g.AcademicYearId, g.SessionId, g.Name, g.Code, g.GroupType,
                           g.WeeklyLoad, g.BlockPattern, g.SubjectId, g.IsActive,
                           g.CreatedAt, g.UpdatedAt, g.DeletedAt, g.RowVersion,
                           s.SubjectTitle AS SubjectTitle
                    FROM teachinggroups g
                    LEFT JOIN subjects s ON s.Id = g.SubjectId AND s.SchoolId = g.SchoolId
                    WHERE g.SchoolId = @SchoolId AND g.DeletedAt IS NULL" +
                    (academicYearId.HasValue ? " AND g.AcademicYearId = @YearId" : string.Empty) +
                    (sessionId.HasValue ? " AND g.SessionId = @SessionId" : string.Empty) +
                    " ORDER BY g.Name;";

            // YearId and SessionId fall back to 0 only to give the parameters a value; when the
            // matching filter was not appended the SQL never reads them. With academicYearId 7 and
            // sessionId null, the query filters on year 7 alone.
            return await _dataAccess.LoadDataAsync<TeachingGroup, object>(
                sql,
                new { SchoolId = schoolId, YearId = academicYearId ?? 0, SessionId = sessionId ?? 0 },
                ConnName);
        }

        /// <summary>
        /// Looks a group up by Id within the school; unlike GetAllAsync there is no DeletedAt
        /// filter, so a soft-deleted group is still returned, with DeletedAt set.
        /// </summary>
        public async Task<TeachingGroup?> GetByIdAsync(long schoolId, long id)
        {
            const string sql = @"SELECT g.Id, g.SchoolId, g.AcademicYearId, g.SessionId, g.Name, g.Code, g.GroupType,
                                    g.WeeklyLoad, g.BlockPattern, g.SubjectId, g.IsActive,
                                    g.CreatedAt, g.UpdatedAt, g.DeletedAt, g.RowVersion,
                                    s.SubjectTitle AS SubjectTitle
                             FROM teachinggroups g
                             LEFT JOIN subjects s ON s.Id = g.SubjectId AND s.SchoolId = g.SchoolId
                             WHERE g.Id = @Id AND g.SchoolId = @SchoolId;";

            var rows = await _dataAccess.LoadDataAsync<TeachingGroup, object>(sql, new { Id = id, SchoolId = schoolId }, ConnName);
            // Returns null when no row matches the Id and school.
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Creates a group and returns its new Id; Code and Name must be non-blank or the method
        /// throws before touching the database.
        /// </summary>
        public async Task<long> InsertAsync(long schoolId, TeachingGroup entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (string.IsNullOrWhiteSpace(entity.Code)) throw new ArgumentException("Code is required.", nameof(entity));
            if (string.IsNullOrWhiteSpace(entity.Name)) throw new ArgumentException("Name is required.", nameof(entity));

            entity.SchoolId = schoolId;
            // The Id is drawn before the insert and written onto the caller's entity, so the same
            // object carries its Id into the sync log and back to the caller.
            entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
            entity.CreatedAt = DateTime.UtcNow;
            entity.UpdatedAt = entity.CreatedAt;
            // New rows start at version 1; every later update, delete or revive raises it by one.
            entity.RowVersion = 1L;

            const string sql = @"
            INSERT INTO teachinggroups (Id, SchoolId, AcademicYearId, SessionId, Name, Code, GroupType, WeeklyLoad, BlockPattern, SubjectId, IsActive,
                CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @AcademicYearId, @SessionId, @Name, @Code, @GroupType, @WeeklyLoad, @BlockPattern, @SubjectId, @IsActive,
                @CreatedAt, @UpdatedAt, @RowVersion);";

            await _dataAccess.SaveDataAsync(sql, entity, ConnName);

            // A failure while logging the change is swallowed, so the insert stands and the Id is
            // still returned even if the change never reaches the sync log.
            try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); } catch { }

            return entity.Id;
        }

        /// <summary>
        /// Overwrites every editable column of the group; CreatedAt and DeletedAt are left as
        /// stored.
        /// </summary>
        public async Task<bool> UpdateAsync(long schoolId, TeachingGroup entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (entity.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(entity));

            entity.SchoolId = schoolId;
            entity.UpdatedAt = DateTime.UtcNow;
            // The version is raised in memory and then written as a value, so it follows whatever
            // RowVersion the caller's entity held. An entity loaded at version 3 is saved as 4.
            entity.RowVersion += 1;

            const string sql = @"
            UPDATE teachinggroups
            SET AcademicYearId = @AcademicYearId, SessionId = @SessionId, Name = @Name, Code = @Code,
                GroupType = @GroupType, WeeklyLoad = @WeeklyLoad, BlockPattern = @BlockPattern, SubjectId = @SubjectId, IsActive = @IsActive,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId;";

            await _dataAccess.SaveDataAsync(sql, entity, ConnName);

            try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); } catch { }

            // Returns true once the command has run, whether or not a row matched the Id and
            // school.
            return true;
        }

        /// <summary>
        /// Soft-deletes a group by stamping DeletedAt and UpdatedAt with the same instant and
        /// raising RowVersion inside SQL; member and teacher rows of the group are not changed
        /// here.
        /// </summary>
        public async Task<bool> DeleteAsync(long schoolId, long id)
        {
            const string sql = @"UPDATE teachinggroups SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;";

            await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);

            // The DELETE entry carries no payload, only the table, school and Id.
            try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); } catch { }

            return true;
        }

        /// <summary>
        /// Live members of one group; the classes join is there only to sort members by ClassCode,
        /// with Id breaking ties.
        /// </summary>
        public async Task<IEnumerable<TeachingGroupMember>> GetMembersAsync(long schoolId, long teachingGroupId)
        {
            const string sql = @"SELECT m.Id, m.SchoolId, m.TeachingGroupId, m.ClassId, m.StudentCount,
                                    m.CreatedAt, m.UpdatedAt, m.DeletedAt, m.RowVersion
                             FROM teachinggroupmembers m
                             LEFT JOIN classes c ON c.Id = m.ClassId
                             WHERE m.SchoolId = @SchoolId AND m.TeachingGroupId = @GroupId
                               AND m.DeletedAt IS NULL
                             ORDER BY c.ClassCode, m.Id;";

            return await _dataAccess.LoadDataAsync<TeachingGroupMember, object>(
                sql, new { SchoolId = schoolId, GroupId = teachingGroupId }, ConnName);
        }

        /// <summary>
        /// All live members of the school in one query, sorted by group and then Id, so callers can
        /// group them without a query per group.
        /// </summary>
        public async Task<IEnumerable<TeachingGroupMember>> GetAllMembersAsync(long schoolId)
        {
            const string sql = @"SELECT Id, SchoolId, TeachingGroupId, ClassId, StudentCount,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM teachinggroupmembers
                             WHERE SchoolId = @SchoolId AND DeletedAt IS NULL
                             ORDER BY TeachingGroupId, Id;";

            return await _dataAccess.LoadDataAsync<TeachingGroupMember, object>(
                sql, new { SchoolId = schoolId }, ConnName);
        }

        /// <summary>
        /// Adds a class to a group or revives the existing row for that group and class, returning
        /// the row Id in either case.
        /// </summary>
        public async Task<long> AddMemberAsync(long schoolId, TeachingGroupMember member)
        {
            if (member == null) throw new ArgumentNullException(nameof(member));
            member.SchoolId = schoolId;

            // The lookup has no DeletedAt filter, so it also finds rows removed earlier; that is
            // what lets a re-added class reuse its old row.
            var existing = (await _dataAccess.LoadDataAsync<TeachingGroupMember, object>(
                @"SELECT Id, SchoolId, TeachingGroupId, ClassId, StudentCount,
                                        CreatedAt, UpdatedAt, DeletedAt, RowVersion
                                 FROM teachinggroupmembers
                                 WHERE SchoolId = @SchoolId AND TeachingGroupId = @GroupId AND ClassId = @ClassId;",
                new { SchoolId = schoolId, GroupId = member.TeachingGroupId, ClassId = member.ClassId },
                ConnName)).FirstOrDefault();

            // On a revive the existing row keeps its Id and CreatedAt; only StudentCount comes
            // from the caller, and the caller's member object is not given the Id, so use the
            // returned value.
            if (existing != null)
            {
                existing.StudentCount = member.StudentCount;
                existing.DeletedAt = null;
                existing.UpdatedAt = DateTime.UtcNow;
                // Raised from the stored version, not the caller's, so a row deleted at version 2
                // comes back at 3.
                existing.RowVersion += 1;

                await _dataAccess.SaveDataAsync(@"
                UPDATE teachinggroupmembers
                SET StudentCount = @StudentCount, DeletedAt = NULL,
                    UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
                WHERE Id = @Id AND SchoolId = @SchoolId;", existing, ConnName);

                // A revive is logged as UPDATE, not INSERT, since the row Id already exists.
                try { await _syncTracker.LogChangeAsync(MemberTable, "UPDATE", schoolId, existing.Id, existing); } catch { }

                return existing.Id;
            }

            // Only a pair never stored before reaches this point and gets a fresh Id from the
            // generator.
            member.Id = await _idGenerator.NextIdAsync(MemberTable, schoolId);
            member.CreatedAt = DateTime.UtcNow;
            member.UpdatedAt = member.CreatedAt;
            member.RowVersion = 1L;

            const string insert = @"
            INSERT INTO teachinggroupmembers (Id, SchoolId, TeachingGroupId, ClassId, StudentCount,
                CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @TeachingGroupId, @ClassId, @StudentCount,
                @CreatedAt, @UpdatedAt, @RowVersion);";

            await _dataAccess.SaveDataAsync(insert, member, ConnName);

            try { await _syncTracker.LogChangeAsync(MemberTable, "INSERT", schoolId, member.Id, member); } catch { }

            return member.Id;
        }

        /// <summary>
        /// Soft-deletes a member row by its own Id, not by class Id; a later AddMemberAsync for the
        /// same class revives this row.
        /// </summary>
        public async Task<bool> RemoveMemberAsync(long schoolId, long memberId)
        {
            const string sql = @"UPDATE teachinggroupmembers SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(sql, new { Id = memberId, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);
            try { await _syncTracker.LogChangeAsync(MemberTable, "DELETE", schoolId, memberId, null); } catch { }
            return true;
        }

        /// <summary>Teachers of one group, main teacher first. Soft-deleted rows are
        /// excluded unless includeDeleted is set.</summary>
        public async Task<IReadOnlyList<TeachingGroupTeacher>> GetTeachersAsync(long schoolId, long teachingGroupId, bool includeDeleted = false)
        {
            // TRIM removes the joining space when one half is empty: first name "Ana" with no last
            // name gives "Ana " and then "Ana"; with no linked user at all the name is an empty
            // string.
            string sql = @"
            SELECT t.Id, t.SchoolId, t.TeachingGroupId, t.TeacherId, t.SortOrder,
                   t.IsAutoAssigned, t.IsMainTeacher,
                   t.CreatedAt, t.UpdatedAt, t.DeletedAt, t.RowVersion,
                   -- COALESCE each half, never the joined result: concatenation
                   -- propagates NULL, so a teacher recorded with only a first name
                   -- would come back with no name at all.
                   TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName,
                   COALESCE(u.FirstName, '') AS TeacherFirstName
            FROM teachinggroupteachers t
            LEFT JOIN employees   e  ON e.Id  = t.TeacherId
            LEFT JOIN userschools us ON us.Id = e.UserSchoolId
            LEFT JOIN users       u  ON u.Id  = us.UserId
            WHERE t.SchoolId = @SchoolId AND t.TeachingGroupId = @GroupId" +
                (includeDeleted ? string.Empty : " AND t.DeletedAt IS NULL") +
            " ORDER BY t.IsMainTeacher DESC, t.SortOrder, t.Id;";

            // The three-step join from employee through userschools to users is all LEFT JOINs, so
            // a teacher row with no resolvable user is still returned.
            var rows = await _dataAccess.LoadDataAsync<TeachingGroupTeacher, object>(
                sql, new { SchoolId = schoolId, GroupId = teachingGroupId }, ConnName);
            // Materialised into a list so callers get an IReadOnlyList that can be walked more
            // than once.
            return rows.ToList();
        }

        /// <summary>Every live teacher row in a school, in one query instead of
        /// one group at a time, with the same name join as GetTeachersAsync.
        /// Soft-deleted rows are excluded.</summary>
        public async Task<IReadOnlyList<TeachingGroupTeacher>> GetAllTeachersAsync(long schoolId)
        {
            // Ordered by group first, then the same main-teacher, SortOrder and Id order as
            // GetTeachersAsync, so each group's teachers arrive together in display order.
            const string sql = @"
            SELECT t.Id, t.SchoolId, t.TeachingGroupId, t.TeacherId, t.SortOrder,
                   t.IsAutoAssigned, t.IsMainTeacher,
                   t.CreatedAt, t.UpdatedAt, t.DeletedAt, t.RowVersion,
                   -- COALESCE each half, never the joined result: concatenation
                   -- propagates NULL, so a teacher recorded with only a first name
                   -- would come back with no name at all.
                   TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName,
                   COALESCE(u.FirstName, '') AS TeacherFirstName
            FROM teachinggroupteachers t
            LEFT JOIN employees   e  ON e.Id  = t.TeacherId
            LEFT JOIN userschools us ON us.Id = e.UserSchoolId
            LEFT JOIN users       u  ON u.Id  = us.UserId
            WHERE t.SchoolId = @SchoolId AND t.DeletedAt IS NULL
            ORDER BY t.TeachingGroupId, t.IsMainTeacher DESC, t.SortOrder, t.Id;";

            var rows = await _dataAccess.LoadDataAsync<TeachingGroupTeacher, object>(
                sql, new { SchoolId = schoolId }, ConnName);
            return rows.ToList();
        }

        /// <summary>
        /// Inserts a teacher row, or -- if a row already exists for the same
        /// (TeachingGroupId, TeacherId) pair, including a soft-deleted one -- revives and
        /// updates that very row in place, so re-adding a previously removed teacher
        /// leaves no second row behind.
        /// </summary>
        public async Task<long> AddTeacherAsync(long schoolId, TeachingGroupTeacher teacher)
        {
            if (teacher == null) throw new ArgumentNullException(nameof(teacher));
            teacher.SchoolId = schoolId;

            const string lookup = @"SELECT Id, SchoolId, TeachingGroupId, TeacherId, SortOrder,
                                        IsAutoAssigned, IsMainTeacher,
                                        CreatedAt, UpdatedAt, DeletedAt, RowVersion
                                 FROM teachinggroupteachers
                                 WHERE SchoolId = @SchoolId AND TeachingGroupId = @GroupId AND TeacherId = @TeacherId;";

            // Filters on school, group and teacher with no DeletedAt condition, so a soft-deleted
            // row for the pair is found and reused.
            var existings = await _dataAccess.LoadDataAsync<TeachingGroupTeacher, object>(
                lookup, new { SchoolId = schoolId, GroupId = teacher.TeachingGroupId, TeacherId = teacher.TeacherId }, ConnName);
            var existing = existings.FirstOrDefault();

            if (existing != null)
            {
                // SortOrder and both flags are taken from the caller, so a revived row can switch
                // from auto-assigned to manual or back.
                existing.SortOrder = teacher.SortOrder;
                existing.IsAutoAssigned = teacher.IsAutoAssigned;
                existing.IsMainTeacher = teacher.IsMainTeacher;
                existing.DeletedAt = null;
                existing.UpdatedAt = DateTime.UtcNow;
                existing.RowVersion += 1;

                await _dataAccess.SaveDataAsync(@"
                UPDATE teachinggroupteachers
                SET SortOrder = @SortOrder, IsAutoAssigned = @IsAutoAssigned,
                    IsMainTeacher = @IsMainTeacher, DeletedAt = NULL,
                    UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
                WHERE Id = @Id AND SchoolId = @SchoolId;", existing, ConnName);

                // As with members, a revive is logged as UPDATE against the existing Id, and the
                // caller's teacher object keeps whatever Id it held.
                try { await _syncTracker.LogChangeAsync(TeacherTable, "UPDATE", schoolId, existing.Id, existing); } catch { }

                return existing.Id;
            }

            // Only a teacher never stored for this group gets a new Id and version 1.
            teacher.Id = await _idGenerator.NextIdAsync(TeacherTable, schoolId);
            teacher.CreatedAt = DateTime.UtcNow;
            teacher.UpdatedAt = teacher.CreatedAt;
            teacher.RowVersion = 1L;

            const string insert = @"
            INSERT INTO teachinggroupteachers (Id, SchoolId, TeachingGroupId, TeacherId, SortOrder,
                IsAutoAssigned, IsMainTeacher, CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @TeachingGroupId, @TeacherId, @SortOrder,
                @IsAutoAssigned, @IsMainTeacher, @CreatedAt, @UpdatedAt, @RowVersion);";

            await _dataAccess.SaveDataAsync(insert, teacher, ConnName);

            try { await _syncTracker.LogChangeAsync(TeacherTable, "INSERT", schoolId, teacher.Id, teacher); } catch { }

            return teacher.Id;
        }

        /// <summary>
        /// Changes only SortOrder and the two flags on an existing row; DeletedAt is not cleared
        /// here, so reviving a removed teacher goes through AddTeacherAsync.
        /// </summary>
        public async Task<bool> UpdateTeacherAsync(long schoolId, TeachingGroupTeacher teacher)
        {
            if (teacher == null) throw new ArgumentNullException(nameof(teacher));
            if (teacher.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(teacher));

            teacher.SchoolId = schoolId;
            teacher.UpdatedAt = DateTime.UtcNow;
            // RowVersion follows the caller's value, so pass an object loaded from the database,
            // not a new one with a default version.
            teacher.RowVersion += 1;

            const string sql = @"
            UPDATE teachinggroupteachers
            SET SortOrder = @SortOrder, IsAutoAssigned = @IsAutoAssigned, IsMainTeacher = @IsMainTeacher,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId;";

            await _dataAccess.SaveDataAsync(sql, teacher, ConnName);

            try { await _syncTracker.LogChangeAsync(TeacherTable, "UPDATE", schoolId, teacher.Id, teacher); } catch { }

            return true;
        }

        public async Task<bool> RemoveTeacherAsync(long schoolId, long teacherGroupTeacherId)
        {
            // Clearing IsAutoAssigned means an explicitly removed row is never picked up
            // by PruneAutoTeacherAsync, which only touches IsAutoAssigned = 1 rows.
            const string sql = @"UPDATE teachinggroupteachers
                             SET DeletedAt = @Now, IsAutoAssigned = 0, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(sql, new { Id = teacherGroupTeacherId, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);
            try { await _syncTracker.LogChangeAsync(TeacherTable, "DELETE", schoolId, teacherGroupTeacherId, null); } catch { }
            return true;
        }

        /// <summary>Soft-deletes an auto-assigned teacher row. The WHERE filter on
        /// IsAutoAssigned = 1 is the safety rail: a row placed by hand is never touched
        /// by this path.</summary>
        public async Task<bool> PruneAutoTeacherAsync(long schoolId, long teacherGroupTeacherId)
        {
            // When the row is manual or the Id does not match, nothing is updated or logged and
            // false is returned.
            const string sql = @"UPDATE teachinggroupteachers
                             SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId AND IsAutoAssigned = 1;";
            var rows = await _dataAccess.SaveDataAsync(sql, new { Id = teacherGroupTeacherId, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);
            if (rows == 0) return false;
            try { await _syncTracker.LogChangeAsync(TeacherTable, "DELETE", schoolId, teacherGroupTeacherId, null); } catch { }
            return true;
        }

        /// <summary>
        /// Every distinct ClassId a group's live (not soft-deleted) members point at.
        /// </summary>
        public async Task<IEnumerable<long>> GetUnderlyingClassIdsAsync(long schoolId, long teachingGroupId)
        {
            // DISTINCT folds duplicates, so each class appears once even if several live member
            // rows point at it.
            const string sql = @"SELECT DISTINCT ClassId
                             FROM teachinggroupmembers
                             WHERE SchoolId = @SchoolId AND TeachingGroupId = @GroupId AND DeletedAt IS NULL;";
            return await _dataAccess.LoadDataAsync<long, object>(
                sql, new { SchoolId = schoolId, GroupId = teachingGroupId }, ConnName);
        }

        /// <summary>
        /// Checks for a live group with exactly this name in the given school and year; names of
        /// soft-deleted groups count as free.
        /// </summary>
        public async Task<bool> NameExistsAsync(long schoolId, long academicYearId, string name)
        {
            const string sql = @"SELECT COUNT(1) FROM teachinggroups
                             WHERE SchoolId = @SchoolId AND AcademicYearId = @YearId
                               AND Name = @Name AND DeletedAt IS NULL;";
            var counts = await _dataAccess.LoadDataAsync<int, object>(
                sql, new { SchoolId = schoolId, YearId = academicYearId, Name = name }, ConnName);
            // COUNT always yields one row, and FirstOrDefault turns an empty result into 0, so any
            // count above zero means the name is taken.
            return counts.FirstOrDefault() > 0;
        }
    }
}
