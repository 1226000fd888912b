/*
 * The part of DocumentIssueRepository that revokes an issue and takes a revocation back: both
 * stamp or clear RevokedAt and RevokedBy on the stored row and log the row to the sync tracker.
 */
using ZalsaRen.Library.Services.Verification;

namespace ZalsaRen.Library.Repositories;

public partial class DocumentIssueRepository
{
	/// <summary>
	/// Revokes when <paramref name="at"/> is set and restores when it is null. False when the row
	/// does not exist in the school or is already in the state asked for.
	/// </summary>
	private async Task<bool> SetWithdrawnAsync(long schoolId, long id, DateTime? at, long? byUserId)
	{
		const string sql = $"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND Id = @Id LIMIT 1;";
		var row = (await _dataAccess.LoadDataAsync<DocumentIssue, object>(
			sql, new { SchoolId = schoolId, Id = id }, ConnName)).FirstOrDefault();

		if (row is null || (row.RevokedAt is null) == (at is null))
		{
			return false;
		}

		row.RevokedAt = at;
		row.RevokedBy = byUserId;
		const string update = $"UPDATE {Table} SET RevokedAt = @RevokedAt, RevokedBy = @RevokedBy WHERE Id = @Id AND SchoolId = @SchoolId;";
		await _dataAccess.SaveDataAsync(update, row, ConnName);
		await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, row.Id, row);
		return true;
	}
}
