/*
 * Reads and changes user accounts across all schools on the single "Default" connection through
 * IDataAccess. Search and single lookup share one grouped projection, so each row gathers a user's
 * schools, roles, revocation time and contact. The two activity queries share a second projection
 * over the activity log. Each action is one UPDATE or an insert-then-update pair and reports
 * success by affected-row count. RevokeSessionsAsync keeps one watermark row per user, and
 * GetSessionValidFromAsync reads that row back. The password-reset lookup maps to a narrower shape
 * and passes on the phone only when it is flagged as WhatsApp.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Repositories.Platform
{
    public class PlatformUserRepository : IPlatformUserRepository
    {
        private readonly IDataAccess _dataAccess;
        private const string ConnName = "Default";   // Platform schema is global (no SchoolId).

        // Shared projection so SearchAsync and GetAsync can't drift apart: a column added
        // and selected in only one of them shows up as data that exists in the detail
        // drawer but not in the grid, or the reverse.
        //
        // rev is LEFT JOINed because users with no revoke row must still appear.
        private const string SelectColumns = @"
        SELECT  u.Id, u.UserName,
                NULLIF(TRIM(CONCAT_WS(' ', u.FirstName, u.LastName)), '') AS FullName,
                u.Email, u.Telephone, u.IsActive, u.MustChangePassword,
                u.LastLoginAt, u.CreatedAt,
                GROUP_CONCAT(DISTINCT s.SchoolName ORDER BY s.SchoolName SEPARATOR ', ') AS Schools,
                GROUP_CONCAT(DISTINCT r.RoleName   ORDER BY r.RoleName   SEPARATOR ', ') AS Roles,
                COUNT(DISTINCT us.SchoolId) AS SchoolCount,
                rev.ValidFromUtc AS SessionsValidFromUtc,
                uc.Phone AS ContactPhone, COALESCE(uc.IsWhatsApp, 0) AS IsWhatsApp,
                uc.ConfirmedAt AS ContactConfirmedAt
        FROM users u
        LEFT JOIN userschools     us ON us.UserId       = u.Id
        LEFT JOIN schools         s  ON s.Id            = us.SchoolId
        LEFT JOIN userschoolroles usr ON usr.UserSchoolId = us.Id
        LEFT JOIN roles           r  ON r.Id            = usr.RoleId
        LEFT JOIN usersessionrevocations rev ON rev.UserId = u.Id
        LEFT JOIN usercontacts    uc  ON uc.UserId       = u.Id ";

        // Joined on the actor side rather than joining revocations into the activity query:
        // the detail drawer already has the revoke time from GetAsync, so duplicating it
        // across every activity row was just more SQL's-row-shape to keep in sync.
        private const string ActivitySelect = @"
        SELECT  a.Id, a.CreatedAt, a.SchoolId, s.SchoolName, a.UserId, u.UserName,
                NULLIF(TRIM(CONCAT_WS(' ', u.FirstName, u.LastName)), '') AS ActorName,
                a.ActivityType, a.EntityName, a.EntityId, a.Description,
                a.IpAddress, a.DeviceName
        FROM activitylogs a
        LEFT JOIN schools s ON s.Id = a.SchoolId
        LEFT JOIN users   u ON u.Id = a.UserId ";

        /// <summary>
        /// Fails at construction on a null data access, so no query method ever runs without a
        /// connection source.
        /// </summary>
        public PlatformUserRepository(IDataAccess dataAccess)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        }

        // ---- read ----------------------------------------------------------------

        /// <summary>
        /// Each joined table is a separate EXISTS filter, so a user appears if ANY of their
        /// schools/roles match — narrowing by one school doesn't drop their roles and blocked
        /// state at a different school.
        ///
        /// Returns users with no school membership too: the old INNER JOIN to userschools made
        /// them invisible here while still counting against the centre's Licensed User Limit,
        /// which is the one thing this page must never be silent about.
        /// </summary>
        public async Task<IReadOnlyList<PlatformUserRow>> SearchAsync(string? search, long? schoolId, bool? blockedOnly, int limit = 100, bool whatsAppOnly = false)
        {
            // Each filter turns off when its parameter is null, or when WhatsAppOnly is false.
            // BlockedOnly true keeps IsActive = 0, false keeps IsActive = 1, and null keeps both.
            // The GROUP BY lists the revocation and contact columns because they are selected
            // without aggregation; each has at most one row per user, since both tables are keyed
            // by user in the write paths. Users who never signed in sort last, then by most recent
            // sign-in, then by name.
            const string sql = SelectColumns + @"
            WHERE (@Search IS NULL
                   OR u.UserName LIKE @Like
                   OR CONCAT_WS(' ', u.FirstName, u.LastName) LIKE @Like
                   OR u.Email LIKE @Like
                   OR u.Telephone LIKE @Like
                   OR uc.Phone LIKE @Like)
              AND (@SchoolId IS NULL OR EXISTS (SELECT 1 FROM userschools xs WHERE xs.UserId = u.Id AND xs.SchoolId = @SchoolId))
              AND (@BlockedOnly IS NULL OR u.IsActive = IF(@BlockedOnly, 0, 1))
              AND (@WhatsAppOnly = 0 OR (uc.IsWhatsApp = 1 AND uc.Phone IS NOT NULL))
            GROUP BY u.Id, rev.ValidFromUtc, uc.Phone, uc.IsWhatsApp, uc.ConfirmedAt
            ORDER BY u.LastLoginAt IS NULL, u.LastLoginAt DESC, u.UserName
            LIMIT @Limit;";

            // Blank or whitespace-only search text becomes null, which switches the whole text
            // condition off. Otherwise the text is trimmed and wrapped for a substring match, so "
            // ann " becomes Search "ann" and Like "%ann%".
            var s = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
            return await _dataAccess.LoadDataAsync<PlatformUserRow, object>(
                sql,
                new
                {
                    Search = s,
                    Like = s is null ? null : $"%{s}%",
                    SchoolId = schoolId,
                    BlockedOnly = blockedOnly,
                    WhatsAppOnly = whatsAppOnly,
                    Limit = limit
                },
                ConnName);
        }

        public async Task<PlatformUserRow?> GetAsync(long userId)
        {
            // Reuses the search projection so a user's detail and grid row carry the same columns.
            // The GROUP BY still applies because the joins can return several rows per user.
            const string sql = SelectColumns + @"
            WHERE u.Id = @UserId
              GROUP BY u.Id, rev.ValidFromUtc, uc.Phone, uc.IsWhatsApp, uc.ConfirmedAt LIMIT 1;";

            var rows = await _dataAccess.LoadDataAsync<PlatformUserRow, object>(
                sql, new { UserId = userId }, ConnName);
            // Null when no user has this id.
            return rows.FirstOrDefault();
        }

        public async Task<IReadOnlyList<PlatformActivityRow>> GetActivityAsync(long userId, int limit = 50)
        {
            // Newest first; Id breaks ties between entries written in the same timestamp, so the
            // order stays stable from one load to the next.
            const string sql = ActivitySelect + @"
            WHERE a.UserId = @UserId
            ORDER BY a.CreatedAt DESC, a.Id DESC
            LIMIT @Limit;";

            return await _dataAccess.LoadDataAsync<PlatformActivityRow, object>(
                sql, new { UserId = userId, Limit = limit }, ConnName);
        }

        public async Task<IReadOnlyList<PlatformActivityRow>> GetActivityFeedAsync(long? schoolId, string? activityType, DateTime? since, int limit = 200)
        {
            // Every filter turns off when its parameter is null. Since is inclusive: an entry
            // stamped exactly at that time is returned.
            const string sql = ActivitySelect + @"
            WHERE (@SchoolId     IS NULL OR a.SchoolId     = @SchoolId)
              AND (@ActivityType IS NULL OR a.ActivityType = @ActivityType)
              AND (@Since        IS NULL OR a.CreatedAt   >= @Since)
            ORDER BY a.CreatedAt DESC, a.Id DESC
            LIMIT @Limit;";

            return await _dataAccess.LoadDataAsync<PlatformActivityRow, object>(
                sql,
                new { SchoolId = schoolId, ActivityType = activityType, Since = since, Limit = limit },
                ConnName);
        }

        /// <summary>
        /// Feeds the filter's type dropdown with what is actually in the table, so the filter
        /// can never offer a type that returns nothing because the writer used a spelling the
        /// page does not know.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetActivityTypesAsync()
        {
            // Sorted and de-duplicated, so each stored spelling appears once in the dropdown.
            const string sql = "SELECT DISTINCT ActivityType FROM activitylogs ORDER BY ActivityType;";
            // The empty anonymous object only fills the parameter slot; the query takes no
            // parameters.
            return await _dataAccess.LoadDataAsync<string, object>(sql, new { }, ConnName);
        }

        // ---- actions --------------------------------------------------------------

        /// <summary>
        /// Does not revoke existing sessions on its own — that's a separate <see cref="RevokeSessionsAsync"/>
        /// call, so banning a user doesn't have to log them out immediately.
        /// </summary>
        public async Task<bool> SetActiveAsync(long userId, bool isActive)
        {
            // Only flips the flag; MustChangePassword and the revocation watermark are left as
            // they are.
            const string sql = @"UPDATE users SET IsActive = @IsActive WHERE Id = @UserId;";
            var rows = await _dataAccess.SaveDataAsync(sql, new { UserId = userId, IsActive = isActive }, ConnName);
            // False when no row was affected, for example when the id does not exist.
            return rows > 0;
        }

        /// <summary>
        /// Names and numbers for a password-reset drawer, deliberately excluding the password
        /// hash. That hash lives on the same users row as everything else here, so EVERY caller
        /// of a wider query has to remember to leave it out — which is a standing trap for the
        /// next surface to be built on it, not just the ones that exist today.
        /// </summary>
        public async Task<IReadOnlyList<IssuedPasswordRow>> GetForPasswordResetAsync(IReadOnlyList<long> userIds)
        {
            // A null or empty list returns an empty result without a round trip, so no query runs
            // with an empty IN list.
            if (userIds is null || userIds.Count == 0)
                return [];

            // One school per user: their default active school, else the lowest SchoolId.
            // A user with no active school reads as School 0.
            const string sql = @"
            SELECT  u.Id                     AS UserId,
                    u.UserName               AS UserName,
                    u.FirstName              AS FirstName,
                    u.LastName               AS LastName,
                    COALESCE(u.Gender, '')   AS Gender,
                    COALESCE(s.SchoolName, '') AS SchoolName,
                    COALESCE(us.SchoolId, 0) AS SchoolId,
                    uc.Phone                 AS Phone,
                    COALESCE(uc.IsWhatsApp, 0) AS IsWhatsApp
            FROM users u
            LEFT JOIN (
                SELECT x.UserId, x.SchoolId,
                       -- Pick, not Rank: RANK is a reserved word in MySQL 8 and the
                       -- statement will not parse with it as an alias. SQLite accepts either,
                       -- so this is a failure only the real dialect shows.
                       ROW_NUMBER() OVER (PARTITION BY x.UserId
                                          ORDER BY x.IsDefaultSchool DESC, x.SchoolId ASC) AS Pick
                FROM userschools x
                WHERE x.IsActive = 1
            ) us ON us.UserId = u.Id AND us.Pick = 1
            LEFT JOIN schools      s  ON s.Id      = us.SchoolId
            LEFT JOIN usercontacts uc ON uc.UserId = u.Id
            WHERE u.Id IN @UserIds;";

            // Dapper expands the id list into the IN clause. For a user whose only active
            // memberships are schools 3 and 7, with 7 marked default, the subquery picks 7. With
            // neither marked default it picks 3. With none active, the result shows SchoolId 0 and
            // an empty school name. Rows come back only for ids that exist, so unknown ids are
            // dropped rather than returned empty.
            var rows = await _dataAccess.LoadDataAsync<PasswordResetLookup, object>(
                sql, new { UserIds = userIds }, ConnName);

            // The phone is only ever sent WITH the WhatsApp flag it was saved under.
            return rows.Select(r => new IssuedPasswordRow
            {
                UserId = r.UserId,
                UserName = r.UserName,
                FullName = Named(r.FirstName, r.LastName, r.UserName),
                Gender = r.Gender,
                SchoolName = r.SchoolName,
                SchoolId = r.SchoolId,
                WhatsAppNumber = r.IsWhatsApp && !string.IsNullOrWhiteSpace(r.Phone) ? r.Phone : null
            }).ToList();
        }

        /// <summary>
        /// Internal shape for the lookup above — Dapper fills plain setter properties,
        /// and the drawer contract should not expose joined columns the page never asked for.
        /// </summary>
        private sealed class PasswordResetLookup
        {
            public long UserId { get; set; }
            public string UserName { get; set; } = string.Empty;
            public string? FirstName { get; set; }
            public string? LastName { get; set; }
            /// <summary>
            /// Never null after loading, because the query COALESCEs gender and school name to
            /// empty strings.
            /// </summary>
            public string Gender { get; set; } = string.Empty;
            public string SchoolName { get; set; } = string.Empty;
            public long SchoolId { get; set; }
            public string? Phone { get; set; }
            /// <summary>
            /// Always false or true: the query COALESCEs a missing contact row to 0.
            /// </summary>
            public bool IsWhatsApp { get; set; }
        }

        /// <summary>
        /// Builds the display name and falls back to the login name when both name parts are
        /// missing or blank.
        /// </summary>
        private static string Named(string? first, string? last, string userName)
        {
            // Null parts concatenate as empty strings: "Ann" and null give "Ann". Two nulls give "
            // ", which trims to empty and so falls back to the user name.
            var name = (first + " " + last).Trim();
            return name.Length > 0 ? name : userName;
        }

        /// <summary>
        /// Flags the account so the user must change their password at the next sign-in.
        /// </summary>
        public async Task<bool> RequirePasswordChangeAsync(long userId)
        {
            // Sets the flag only; existing sessions stay valid unless RevokeSessionsAsync is also
            // called.
            const string sql = @"UPDATE users SET MustChangePassword = 1 WHERE Id = @UserId;";
            var rows = await _dataAccess.SaveDataAsync(sql, new { UserId = userId }, ConnName);
            return rows > 0;
        }

        /// <summary>
        /// "Log this user out everywhere" — upserts the one watermark row that
        /// <see cref="TokenService.ValidateAsync"/> checks tokens against. Portable across
        /// MySQL/SQLite (no engine-specific ON DUPLICATE KEY / ON CONFLICT needed): a
        /// plain INSERT…SELECT-not-exists, falling back to UPDATE when a row already existed,
        /// which SaveDataAsync's return value (updated row count) correctly distinguishes.
        /// </summary>
        public async Task<bool> RevokeSessionsAsync(long userId, string revokedBy)
        {
            // Captured once so the insert and the fallback update store the same instant.
            var at = DateTime.UtcNow;   // TokenService compares this against UTC timestamps

            // Inserts only when the user has no revocation row yet, which gives 1 affected row;
            // when a row exists it affects 0 and control falls through to the update.
            var inserted = await _dataAccess.SaveDataAsync(@"
            INSERT INTO usersessionrevocations (UserId, ValidFromUtc, RevokedBy)
            SELECT @UserId, @At, @By
             WHERE NOT EXISTS (SELECT 1 FROM usersessionrevocations WHERE UserId = @UserId);",
                new { UserId = userId, At = at, By = revokedBy }, ConnName);
            if (inserted > 0)
                return true;

            // The user already had a row: the watermark moves to now and the previous revoker name
            // is overwritten, keeping one row per user.
            var updated = await _dataAccess.SaveDataAsync(@"
            UPDATE usersessionrevocations
               SET ValidFromUtc = @At, RevokedBy = @By
             WHERE UserId = @UserId;",
                new { UserId = userId, At = at, By = revokedBy }, ConnName);

            // False only when neither statement touched a row.
            return updated > 0;
        }

        /// <summary>The cutoff <see cref="TokenService.ValidateAsync"/> compares a token's IssuedAt / session StartedAt against.</summary>
        public async Task<DateTime?> GetSessionValidFromAsync(long userId)
        {
            // Null when the user was never revoked, meaning no cutoff applies.
            const string sql = @"SELECT ValidFromUtc FROM usersessionrevocations WHERE UserId = @UserId LIMIT 1;";
            var rows = await _dataAccess.LoadDataAsync<DateTime?, object>(sql, new { UserId = userId }, ConnName);
            // FirstOrDefault on a list of DateTime? gives null for an empty result, the same as a
            // row with no value.
            return rows.FirstOrDefault();
        }
    }
}
