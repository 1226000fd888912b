/*
 * Records issued verifiable documents, each found within a school by its code, and keeps their
 * history. After a new issue is added, SupersedeEarlierAsync stamps the older active issues of the
 * same kind, subject and period without removing them. Scans bump a counter best-effort, lists
 * return newest first, and revoke and restore both go through SetWithdrawnAsync. Insert and
 * supersede logging to the sync tracker is not caught, so its failures reach the caller.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;

namespace ZalsaRen.Library.Repositories;

/// <inheritdoc cref="IDocumentIssueRepository"/>
public partial class DocumentIssueRepository : IDocumentIssueRepository
{
	private readonly IDataAccess _dataAccess;
	private readonly IIdGenerator _idGenerator;
	private readonly ISyncTracker _syncTracker;

	private const string ConnName = "Default";

	private const string Table = "documentissues";

	/// <summary>The full column list every query selects.</summary>
	private const string Columns =
		"Id, SchoolId, Kind, SubjectId, PeriodId, AcademicYearId, Code, IssuedAt, "
		+ "IssuedBy, Headline, Snapshot, SupersededAt, RevokedAt, RevokedBy, ScanCount, LastScannedAt";

	public DocumentIssueRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
	{
		_dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
		_idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
		_syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
	}

	/// <inheritdoc/>
	public async Task<DocumentIssue?> GetByCodeAsync(long schoolId, string code)
	{
		// An empty code would match nothing useful and a null parameter is a
		// driver error — answer "not found" without touching the database.
		if (string.IsNullOrWhiteSpace(code))
		{
			return null;
		}

		const string sql = $"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND Code = @Code LIMIT 1;";
		var rows = await _dataAccess.LoadDataAsync<DocumentIssue, object>(
			sql, new { SchoolId = schoolId, Code = code }, ConnName);
		// LIMIT 1 means at most one row is read, and FirstOrDefault turns no match into null.
		return rows.FirstOrDefault();
	}

	/// <inheritdoc/>
	public async Task AddAsync(DocumentIssue issue)
	{
		ArgumentNullException.ThrowIfNull(issue);

		// An Id of 0 means "not yet assigned" and gets a generated one; any nonzero Id the caller
		// set is inserted as given.
		if (issue.Id == 0)
		{
			issue.Id = await _idGenerator.NextIdAsync(Table, issue.SchoolId);
		}

		const string sql =
			$"""
			INSERT INTO {Table}
				(Id, SchoolId, Kind, SubjectId, PeriodId, AcademicYearId, Code, IssuedAt,
				 IssuedBy, Headline, Snapshot, SupersededAt, RevokedAt, RevokedBy,
				 ScanCount, LastScannedAt)
			VALUES
				(@Id, @SchoolId, @Kind, @SubjectId, @PeriodId, @AcademicYearId, @Code, @IssuedAt,
				 @IssuedBy, @Headline, @Snapshot, @SupersededAt, @RevokedAt, @RevokedBy,
				 @ScanCount, @LastScannedAt);
			""";

		await _dataAccess.SaveDataAsync(sql, issue, ConnName);

		// Runs after the insert and is not caught, so a logging failure surfaces to the caller
		// even though the row is already stored.
		await _syncTracker.LogChangeAsync(Table, "INSERT", issue.SchoolId, issue.Id, issue);
	}

	/// <inheritdoc/>
	public async Task<int> SupersedeEarlierAsync(
		long schoolId, int kind, long subjectId, long periodId, string exceptCode, DateTime at)
	{
		// Issued codes are never overwritten or deleted; earlier ones are only stamped superseded.
		const string sql =
			$"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND Kind = @Kind "
			+ "AND SubjectId = @SubjectId AND PeriodId = @PeriodId AND Code <> @ExceptCode "
			+ "AND SupersededAt IS NULL;";
		// The selection excludes the new code and rows already stamped, so a repeat call with the
		// same arguments finds nothing and returns 0. Example: two earlier active codes plus the
		// new one returns 2.
		var earlier = await _dataAccess.LoadDataAsync<DocumentIssue, object>(
			sql,
			new
			{
				SchoolId = schoolId,
				Kind = kind,
				SubjectId = subjectId,
				PeriodId = periodId,
				ExceptCode = exceptCode
			},
			ConnName);

		const string update = $"UPDATE {Table} SET SupersededAt = @SupersededAt WHERE Id = @Id;";
		foreach (var row in earlier)
		{
			// Every row in one call gets the same passed-in time, and the stamped row is what gets
			// logged.
			row.SupersededAt = at;
			await _dataAccess.SaveDataAsync(update, row, ConnName);
			await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, row.Id, row);
		}

		return earlier.Count;
	}

	/// <inheritdoc/>
	public async Task NoteScanAsync(long schoolId, long id, DateTime at)
	{
		// Audit bookkeeping: a scan must never fail (or be blocked) because this
		// UPDATE did, so it is best-effort — the verification answer is already made.
		const string sql =
			$"""
			UPDATE {Table}
			   SET ScanCount = ScanCount + 1, LastScannedAt = @At
			 WHERE Id = @Id AND SchoolId = @SchoolId;
			""";
		// ScanCount + 1 is computed by the database, so simultaneous scans each add one; an id
		// outside the school matches nothing and changes nothing.
		try
		{
			await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, At = at }, ConnName);
		}
		catch
		{
			// Deliberately swallowed — see the note above.
		}
	}

	/// <inheritdoc/>
	public async Task<IReadOnlyList<DocumentIssue>> RecentAsync(long schoolId, int take)
	{
		// A zero or negative take returns an empty array without querying.
		if (take <= 0)
		{
			return Array.Empty<DocumentIssue>();
		}

		// Id DESC breaks ties between issues with the same IssuedAt, so the order is stable.
		const string sql =
			$"""
			SELECT {Columns} FROM {Table}
			 WHERE SchoolId = @SchoolId
			 ORDER BY IssuedAt DESC, Id DESC
			 LIMIT @Take;
			""";
		return await _dataAccess.LoadDataAsync<DocumentIssue, object>(
			sql, new { SchoolId = schoolId, Take = take }, ConnName);
	}

	/// <inheritdoc/>
	public async Task<IReadOnlyList<DocumentIssueRow>> ListAsync(
		long schoolId, int? kind, string? search, int take)
	{
		if (take <= 0)
		{
			return Array.Empty<DocumentIssueRow>();
		}

		// Example: search "  7A " becomes "7A" and Like "%7A%", matched against Code or Snapshot.
		// A null or blank search becomes "", and the @Search = '' test then disables the filter. A
		// null kind likewise makes @Kind IS NULL true and lists every kind.
		var pattern = search?.Trim() ?? "";

		// The LEFT JOIN keeps issues whose IssuedBy has no matching user; their issuer names come
		// back null.
		const string sql =
			$"""
			SELECT d.Id, d.SchoolId, d.Kind, d.SubjectId, d.Code, d.IssuedAt,
			       d.Headline, d.Snapshot, d.SupersededAt, d.RevokedAt,
			       d.ScanCount, d.LastScannedAt,
			       u.FirstName AS IssuedByFirstName, u.LastName AS IssuedByLastName
			  FROM {Table} d
			  LEFT JOIN users u ON u.Id = d.IssuedBy
			 WHERE d.SchoolId = @SchoolId
			   AND (@Kind IS NULL OR d.Kind = @Kind)
			   AND (@Search = '' OR d.Code LIKE @Like OR d.Snapshot LIKE @Like)
			 ORDER BY d.IssuedAt DESC, d.Id DESC
			 LIMIT @Take;
			""";
		return await _dataAccess.LoadDataAsync<DocumentIssueRow, object>(
			sql,
			new
			{
				SchoolId = schoolId,
				Kind = kind,
				Search = pattern,
				Like = "%" + pattern + "%",
				Take = take
			},
			ConnName);
	}

	/// <inheritdoc/>
	public async Task<bool> RevokeAsync(long schoolId, long id, long? byUserId)
	{
		// Revocation passes the current UTC time and the acting user, while restore passes null
		// for both through the same helper.
		return await SetWithdrawnAsync(schoolId, id, DateTime.UtcNow, byUserId);
	}

	/// <inheritdoc/>
	public async Task<bool> RestoreAsync(long schoolId, long id)
	{
		return await SetWithdrawnAsync(schoolId, id, null, null);
	}
}
