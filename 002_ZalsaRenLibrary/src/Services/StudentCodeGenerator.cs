/*
 * Issues student codes shaped as school code + two-character year suffix + zero-padded sequence
 * number + device tag. Each batch reserves a contiguous block in the idsequence counter row for
 * its school, device ordinal and academic-year key, using one upsert. The codes are then built
 * back from the last reserved number. When no counter row exists yet, the counter is seeded by
 * scanning the school's existing student codes for the highest matching number. MySQL and SQLite
 * differ only in how the bumped counter value is read back.
 */
using System.Data.Common;
using System.Text;
using Dapper;
using ZalsaRen.Library.Infrastructure;
namespace ZalsaRen.Library.Services
{
    /// <summary>
    /// Generates student codes from a counter kept in the <c>idsequence</c> table,
    /// one counter per school, device ordinal and academic year.
    /// </summary>
    public sealed class StudentCodeGenerator : IStudentCodeGenerator
    {
        private readonly IDataAccess _dataAccess;
        /// <summary>
        /// The school context supplies school code, id, academic-year id and name, and the writer
        /// context supplies the device ordinal; both are read fresh on every batch.
        /// </summary>
        private readonly ISchoolContext _schoolContext;
        private readonly IWriterContext _writerContext;

        /// <summary>
        /// Counter <c>TableName</c> key, derived from the current academic year's
        /// numeric primary key so each year has its own independent counter.
        /// Renaming the year's display label doesn't move it (the id is stable);
        /// rolling over to a new year starts a fresh counter.
        /// </summary>
        private static string CounterKeyFor(long academicYearId) => $"students.code.{academicYearId}";
        private const string ConnName = "Default";

        /// <summary>Pad the sequence number to at least two digits.</summary>
        private const int MinDigits = 2;

        public StudentCodeGenerator(
            IDataAccess dataAccess,
            ISchoolContext schoolContext,
            IWriterContext writerContext)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _writerContext = writerContext ?? throw new ArgumentNullException(nameof(writerContext));
        }

        public async Task<string> GenerateAsync()
        {
            // A single code is just a batch of one.
            var list = await GenerateBatchAsync(1);
            return list[0];
        }

        public async Task<IReadOnlyList<string>> GenerateBatchAsync(int count)
        {
            // Rejected before any context read or database access.
            if (count <= 0)
                throw new ArgumentOutOfRangeException(nameof(count), "Count must be greater than zero.");

            var code = _schoolContext.CurrentSchoolCode;
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            var ordinal = _writerContext.CurrentOrdinal;
            SchoolIdPartition.ValidateOrdinal(ordinal);

            // Prefix is SchoolCode + the third and fourth characters of the current
            // academic-year name (the last two digits of a "YYYY/YY" start year).
            // Names shorter than four characters fall back to the current calendar
            // year's last two digits.
            var yearName = _schoolContext.CurrentAcademicYearName ?? string.Empty;
            // For example, "2024/25" gives "24"; with school code "SM" the prefix is "SM24".
            var yearSuffix = yearName.Length >= 4
                ? yearName.Substring(2, 2)
                : DateTime.Now.Year.ToString().Substring(2);
            var prefix = code + yearSuffix;

            // Per-device suffix (appended last), empty for ordinal 0.
            var tag = DeviceTag(ordinal);

            using var conn = await _dataAccess.OpenConnectionAsync(ConnName);
            var dbConn = (DbConnection)conn;

            // Reserve a block of numbers, then build the returned codes from the
            // reserved range.
            var lastValue = await AllocateBlockAsync(dbConn, schoolId, ordinal, yearId, count, prefix, tag);

            // The stored counter holds the last number handed out, so the block ends at lastValue:
            // with lastValue 15 and count 3, the numbers are 13, 14 and 15.
            var first = lastValue - count + 1;
            var result = new List<string>(count);
            for (var i = first; i <= lastValue; i++)
            {
                // D2 pads 5 to "05" but leaves 123 as "123"; with prefix "SM24" and ordinal 1 this
                // yields "SM2405B".
                result.Add(prefix + i.ToString($"D{MinDigits}") + tag);
            }
            return result;
        }

        /// <summary>
        /// Maps an instance ordinal to its tag suffix: 0 → "" (no suffix), 1 → "B",
        /// 2 → "C", …, 25 → "Z", 26 → "AA", … .
        /// </summary>
        internal static string DeviceTag(int ordinal)
        {
            if (ordinal <= 0) return string.Empty;
            // Shifting by one skips "A", so ordinal 1 maps to index 1 ("B").
            var n = ordinal + 1;     // 0 → "", 1 → "B", 25 → "Z", 26 → "AA"
            var sb = new StringBuilder(2);
            while (n > 0)
            {
                // Bijective base-26. Ordinal 26 gives n = 27, then 26 → 'A' and n = 1, then 0 →
                // 'A' and n = 0, giving "AA". Ordinal 25 gives n = 26 → 'Z'.
                n--;
                sb.Insert(0, (char)('A' + (n % 26)));
                n /= 26;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reserves <paramref name="count"/> numbers in <c>idsequence</c> and returns the
        /// last one. A missing counter row is seeded from the highest existing numeric
        /// StudentCode (prefix + optional tag stripped).
        /// </summary>
        private static async Task<long> AllocateBlockAsync(
            DbConnection conn,
            long schoolId,
            int ordinal,
            long academicYearId,
            int count,
            string prefix,
            string tag)
        {
            var counterKey = CounterKeyFor(academicYearId);
            // Null when no counter row exists yet for this school, ordinal and year.
            var existing = await conn.ExecuteScalarAsync<long?>(
                "SELECT NextValue FROM idsequence " +
                "WHERE SchoolId = @SchoolId AND Ordinal = @Ordinal AND TableName = @TableName;",
                new { SchoolId = schoolId, Ordinal = ordinal, TableName = counterKey });

            long seed;
            // The scan runs only when the row is missing, so an existing counter is never
            // reconciled with the students table.
            seed = existing ?? await ScanHighestExistingAsync(conn, schoolId, prefix, tag);

            // Seed already includes count, so a fresh row stores the last number of this block: if
            // the highest existing number is 12 and count is 3, the row is created with 15 and
            // codes 13 to 15 are issued.
            var args = new { SchoolId = schoolId, Ordinal = ordinal, TableName = counterKey, Seed = seed + count, Count = count };

            if (SqlDialect.IsMySql(conn))
            {
                // MySQL reports 1 affected row for an insert and 2 for an update.
                // LAST_INSERT_ID(expr) records the bumped value for this session, so the follow-up
                // SELECT must run on this same connection.
                var affected = await conn.ExecuteAsync(
                    // NextValue + @Count matches SQLite RETURNING: two parallel transactions can't reuse one value.
                    "INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)\r\n" +
                    "VALUES (@SchoolId, @Ordinal, @TableName, @Seed)\r\n" +
                    "ON DUPLICATE KEY UPDATE NextValue = LAST_INSERT_ID(NextValue + @Count);",
                    args);

                if (affected == 1)
                {
                    // A fresh insert stored exactly Seed, which is the block's last number.
                    return args.Seed;
                }

                // 2 rows: row existed and was incremented; last id returns the counter after bump.
                return await conn.ExecuteScalarAsync<long>("SELECT LAST_INSERT_ID();");
            }

            // On SQLite, RETURNING yields the stored value after either the insert or the
            // increment, in a single statement.
            return await conn.ExecuteScalarAsync<long>(
                "INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)\r\n" +
                "VALUES (@SchoolId, @Ordinal, @TableName, @Seed)\r\n" +
                "ON CONFLICT(SchoolId, Ordinal, TableName) DO UPDATE SET NextValue = NextValue + @Count\r\n" +
                "RETURNING NextValue;",
                args);
        }

        /// <summary>
        /// <c>MAX</c> of existing numeric portions for this school's codes matching the prefix and optional
        /// device tag.
        /// </summary>
        private static async Task<long> ScanHighestExistingAsync(
            DbConnection conn, long schoolId, string prefix, string tag)
        {
            // Loads every code for the school across all years and filters in memory by prefix and
            // tag.
            var codes = await conn.QueryAsync<string>(
                "SELECT StudentCode FROM students WHERE SchoolId = @SchoolId;",
                new { SchoolId = schoolId });

            long highest = 0;
            foreach (var existing in codes)
            {
                if (string.IsNullOrWhiteSpace(existing)) continue;
                // The case-insensitive match means "sm24…" and "SM24…" count toward the same
                // counter.
                if (!existing.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = existing[prefix.Length..];
                if (tag.Length > 0)
                {
                    // Tagged devices only consider codes ending in their own tag. For ordinal 0
                    // the tag is empty, so other devices' tagged codes are dropped by the digit
                    // check below.
                    if (!rest.EndsWith(tag, StringComparison.OrdinalIgnoreCase)) continue;
                    rest = rest[..^tag.Length];
                }
                // With prefix "SM24" and tag "B", "SM2407B" gives "07" and then 7, while "SM24X1B"
                // is skipped. TryParse also skips digit runs too long for a long.
                if (rest.Length == 0 || !rest.All(char.IsAsciiDigit)) continue;
                if (long.TryParse(rest, out var n) && n > highest) highest = n;
            }
            // Returns 0 when nothing matches, so the first code issued is number 1 ("01").
            return highest;
        }
    }
}
