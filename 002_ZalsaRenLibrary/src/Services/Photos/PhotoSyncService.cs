/*
 * Runs one photo sync pass between a local folder and the server through an optional transport.
 * Local edits are found by a stat-then-hash scan and then uploaded or deleted on the server. After
 * that, server changes past a stored sequence cursor are downloaded or deleted here. Both
 * directions write through RecordLocalAsync into the SQLite photoassets table, which holds each
 * file's last exchanged hash, size, timestamp and seq. That shared index is how each side
 * recognises the other's echo. The table is created first, pushing runs before pulling, and each
 * direction stops after a fixed number of transfers.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Photos;

namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// Keeps the desktop's photo folder and the edge server in agreement.
/// It is deliberately small, because everything difficult is the server's job.
/// </summary>
/// <remarks>
/// <para>Without a transport there is no edge-server route for photos, so
/// <see cref="IsSupported"/> is <b>false</b> and <see cref="SyncAsync"/> only
/// returns a note saying so.</para>
///
/// <para><b>A change log, not a full listing.</b> Every photo change on the
/// server carries a monotonically increasing <c>Seq</c>, so "what changed
/// since I last looked" is a single cursor comparison rather than a
/// comparison of a thousand file hashes. The cursor is kept <b>per device and
/// per school</b> in the <c>LastPhotoSeq</c> column of <c>syncstate</c>.</para>
///
/// <para><b>Hashing is what makes this safe.</b> A file is re-sent only when
/// its hash moved, never because its timestamps did. Otherwise the two
/// directions of this exchange would echo - a desktop upload becomes a server
/// change, which the next pull would write back, and so on.
/// <c>photoassets</c> in the local database remembers what was last exchanged
/// so the next pass can tell a genuine change from that echo.</para>
/// </remarks>
public sealed class PhotoSyncService
{
    private readonly IDataAccess _local;
    private readonly PhotoFolder _folder;
    /// <summary>
    /// Optional. When it is null, SyncAsync returns before any push, pull or apply code that
    /// dereferences it can run.
    /// </summary>
    private readonly IPhotoTransport? _transport;
    private readonly SyncSettings _settings;

    // The local database is SQLite for the desktop client, so the connection
    // name is fixed here.
    private const string LocalConn = "Default";

    // Photos are small individually but a first sync can be hundreds of them.
    // Bounding a pass keeps one click from being an unbounded network job; the
    // remainder waits for the next pass. The cursor only advances past what was
    // actually handled, so nothing is lost to the cap.
    private const int MaxTransfersPerPass = 25;

    /// <summary>How many change rows are asked for per server request.</summary>
    private const int ChangePageSize = 200;

    /// <summary>
    /// The local store, folder and settings are required and throw on null. A missing transport is
    /// allowed and only turns syncing off through IsSupported.
    /// </summary>
    public PhotoSyncService(IDataAccess local, PhotoFolder folder,
                            SyncSettings settings, IPhotoTransport? transport = null)
    {
        _local = local ?? throw new ArgumentNullException(nameof(local));
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _transport = transport;
    }

    /// <summary>
    /// Whether this instance can actually move photos. False when no transport
    /// was given, in which case <see cref="SyncAsync"/> does nothing.
    /// </summary>
    public bool IsSupported => _transport != null;

    /// <summary>
    /// One push-then-pull pass.
    /// </summary>
    public async Task<PhotoSyncReport> SyncAsync(long schoolId, CancellationToken ct = default)
    {
        // The transport is checked only here, which is why the push, pull and apply paths use the
        // null-forgiving operator on it.
        if (_transport == null)
        {
            // No edge server for the photos route.
            return PhotoSyncReport.Nothing with
            {
                Note = "Photo sync needs the API connection."
            };
        }

        try
        {
            // Creates photoassets if it is absent. The scan and every record call query that
            // table, so this must run before PushAsync.
            await EnsureLocalIndexAsync(ct);

            // Push first, then pull, so our own uploads are already recorded
            // under their new hash when the server's changes are looked at.
            PhotoSyncReport push = await PushAsync(schoolId, ct);
            PhotoSyncReport pull = await PullAsync(schoolId, ct);

            // Merges the two partial reports. Push fills only Uploaded and DeletedThere, pull
            // fills only Downloaded and DeletedHere, and the failures from both are added
            // together.
            return new PhotoSyncReport(push.Uploaded, pull.Downloaded,
                pull.DeletedHere, push.DeletedThere, push.Failed + pull.Failed);
        }
        catch (OperationCanceledException)
        {
            // A cancelled pass reports nothing, but rows already written to photoassets stay
            // written. A pulled entry that comes again then finds a matching hash and is skipped.
            return PhotoSyncReport.Nothing;
        }
        catch (Exception ex)
        {
            // A manual sync must not take the screen down.
            return PhotoSyncReport.Nothing with { Note = ex.Message };
        }
    }

    // ================================================================== push

    /// <summary>
    /// Sends local changes the server has not seen: files that are new or
    /// edited since the index last recorded them, and index entries whose file
    /// is no longer there.
    ///
    /// When the server refuses an upload because it holds a newer copy, that
    /// copy is applied here instead, so the local file is not re-sent on every
    /// pass.
    /// </summary>
    private async Task<PhotoSyncReport> PushAsync(long schoolId, CancellationToken ct)
    {
        int uploaded = 0;
        int deletedThere = 0;
        int failed = 0;

        foreach (var change in await ScanAsync(schoolId, ct))
        {
            // Checked before each change, and it counts only successful uploads and remote
            // deletions. Failed and stale-refused items do not use it up, so with two early
            // failures the loop may touch 27 changes.
            if (uploaded + deletedThere >= MaxTransfersPerPass)
                break;

            // This sits outside the try, so cancellation ends the whole pass instead of being
            // counted as a failed item.
            ct.ThrowIfCancellationRequested();

            try
            {
                if (change.Deleted)
                {
                    // The deletion is recorded with the server's current seq when one comes back.
                    // With 0, the MAX in RecordLocalAsync keeps the row's earlier seq.
                    PhotoWriteResult r = await _transport!.DeletePhotoAsync(schoolId, change.Category,
                        change.FileName, change.ChangedAt, ct);

                    // Whether or not the server still held it, the picture is
                    // gone from here, so record that rather than retrying.
                    await RecordLocalAsync(schoolId, change.Category, change.FileName,
                        sha256: "", byteSize: 0, isDeleted: true, change.ChangedAt,
                        seq: r.Current?.Seq ?? 0, ct);
                    deletedThere++;
                    continue;
                }

                // If the file cannot be read, the exception lands in the catch below and nothing
                // is recorded, so the next scan reports the same change again.
                byte[] content = await _folder.ReadAsync(change.Category, change.FileName, ct);

                PhotoWriteResult w = await _transport!.UploadPhotoAsync(schoolId, change.Category,
                    change.FileName, content, change.ChangedAt, ct);

                // The server refused a local edit because it had its own, newer
                // copy. Take the server's version rather than recording it as
                // uploaded, so the local folder and the index agree with the
                // edge server in one pass.
                if (w.Outcome == PhotoWriteOutcome.SkippedStale && w.Current != null)
                {
                    // ApplyRemoteAsync writes the server copy and records its hash and seq, so the
                    // next scan finds the file matching the index.
                    await ApplyRemoteAsync(schoolId, w.Current, ct);
                    continue;
                }

                // Record the local hash of what was just sent.
                string recorded = change.Sha256;
                long bytes = content.Length;

                // Seq is 0 when the server returns no current entry, and the upsert keeps the
                // larger stored seq.
                await RecordLocalAsync(schoolId, change.Category, change.FileName,
                    recorded, bytes, false, change.ChangedAt, w.Current?.Seq ?? 0, ct);
                uploaded++;
            }
            catch (Exception)
            {
                // A failed item leaves its index row untouched, so the next pass retries it.
                failed++;
            }
        }

        return new PhotoSyncReport(uploaded, 0, 0, deletedThere, failed);
    }

    /// <summary>
    /// Everything to send: files on disk whose hash differs from the index,
    /// plus index entries whose file has gone.
    ///
    /// <b>Hashing is where the cost is</b>, so it is gated on the cheap
    /// <c>(byte count, timestamp)</c> stat the index records. A file whose byte
    /// count matches and whose timestamp lies within a second and a half of
    /// what the index recorded is treated as settled without hashing. A file
    /// with the same content but a new timestamp only refreshes its index row.
    /// </summary>
    private async Task<List<LocalChange>> ScanAsync(long schoolId, CancellationToken ct)
    {
        // The index is keyed by category plus lower-cased file name (see Key), so lookups ignore
        // file-name case.
        Dictionary<string, LocalRow> known = await LoadLocalIndexAsync(schoolId, ct);
        var changes = new List<LocalChange>();

        foreach (string category in PhotoCategories.SyncedOnDesktop)
        {
            // This set is case-insensitive like the index keys, so a file whose name differs only
            // in case is not reported as deleted.
            var onDisk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string fileName in _folder.Enumerate(category))
            {
                ct.ThrowIfCancellationRequested();

                // A half-written ".part" from a crashed transfer is not a photo;
                // indexing it would make the server hold a file that then never arrives.
                if (fileName.EndsWith(".part",
                                      StringComparison.OrdinalIgnoreCase))
                    continue;
                // ApplyRemoteAsync applies the same check, so an unsafe name is never indexed from
                // either direction.
                if (!PhotoFolder.IsSafeFileName(fileName))
                    continue;

                onDisk.Add(fileName);

                var stat = _folder.Stat(category, fileName);
                // A file that cannot be stat'ed, for instance one removed mid-scan, is already in
                // onDisk. It is therefore not reported as deleted this pass, and it is neither
                // sent nor re-indexed.
                if (!stat.HasValue)
                    continue;

                known.TryGetValue(Key(category, fileName), out LocalRow? row);

                // Byte count and timestamp both unchanged means the file is
                // treated as unchanged.
                if (row != null && !row.IsDeleted &&
                    row.ByteSize == stat.Value.Bytes &&
                    SameSecond(row.ChangedAt, stat.Value.ChangedAt))
                {
                    // Example: the index says 2048 bytes at 10:00:00.0 and the disk says 2048
                    // bytes at 10:00:01.2, so the file is skipped without hashing. A row marked
                    // deleted never takes this path, so a re-created file is always hashed.
                    continue;
                }

                // Only now is the content read. The hash is the whole point:
                // it is what stops a timestamp-only change from being sent and
                // then pulled straight back.
                string sha = await _folder.HashAsync(category, fileName, ct);

                // The comparison ignores case, so a hash stored in either hex case still matches.
                // A new file, or one without a live row, goes straight to the change list.
                if (row != null && !row.IsDeleted &&
                    string.Equals(row.Sha256, sha, StringComparison.OrdinalIgnoreCase))
                {
                    // Same content, new timestamp - quite plausible when a
                    // backup tool or an AV scan touches the file. Refresh the
                    // cached stat so the next pass stays cheap, and send nothing.
                    await RecordLocalAsync(schoolId, category, fileName, sha,
                        (int)stat.Value.Bytes, false, stat.Value.ChangedAt,
                        row.Seq, ct);
                    // The row's existing seq is passed back so that refreshing the stat does not
                    // change the server seq the index remembers.
                    continue;
                }

                // The file's own stat time travels as ChangedAt. It goes to the server with the
                // upload and is recorded in the index afterwards.
                changes.Add(new LocalChange(category, fileName, sha,
                    stat.Value.ChangedAt, Deleted: false));
            }

            // Gone from disk since the last pass. A rename reads as one delete
            // plus one create.
            foreach (var row in known.Values.Where(
                r => string.Equals(r.Category, category, StringComparison.Ordinal)
                     && !r.IsDeleted && !onDisk.Contains(r.FileName)))
            {
                // A local deletion has no file time, so the current UTC time is used. The empty
                // hash marks the row as having no content.
                changes.Add(new LocalChange(row.Category, row.FileName, "",
                    DateTime.UtcNow, Deleted: true));
            }
        }

        return changes;
    }

    // ================================================================== pull

    private async Task<PhotoSyncReport> PullAsync(long schoolId, CancellationToken ct)
    {
        int downloaded = 0;
        int deletedHere = 0;
        int failed = 0;

        // The cursor is 0 on the first pull, which asks the server for everything.
        long cursor = await GetCursorAsync(schoolId, ct);
        // Only one page of up to ChangePageSize entries is fetched per pass. Later entries wait
        // for the next pass because the cursor stops at the last entry handled.
        PhotoChangesResponse page = await _transport!.FetchPhotoChangesAsync(
            schoolId, cursor, ChangePageSize, ct);

        foreach (var entry in page.Entries)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // The applied kind decides which counter rises. Nothing covers foreign categories,
                // unsafe names, content that already matches and empty downloads.
                PhotoSyncService.AppliedAs applied = await ApplyRemoteAsync(schoolId, entry, ct);
                if (applied == PhotoSyncService.AppliedAs.Downloaded)
                    downloaded++;
                else if (applied == PhotoSyncService.AppliedAs.Deleted)
                    deletedHere++;

                // Advance past the row only once it has been handled: the
                // cursor is the highest seq actually seen.
                cursor = Math.Max(cursor, entry.Seq);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // The server has lost this file, so a retry would meet the same answer: the entry
                // is passed over and the cursor moves past it.
                failed++;
                cursor = Math.Max(cursor, entry.Seq);
            }
            catch (Exception)
            {
                // Stop here so the cursor stays before this entry and the next pass retries it.
                failed++;
                break;
            }

            // Checked after the entry, so the entry that reaches the cap is counted and its seq is
            // kept. Example: cursor 40 and a page of seqs 41 to 100 that all download; the loop
            // stops after seq 65, and the next pass fetches with cursor 65.
            if (downloaded + deletedHere >= MaxTransfersPerPass)
                break;
        }

        // Written once, after the loop. SetCursorAsync ignores 0 and keeps a larger stored value.
        await SetCursorAsync(schoolId, cursor, ct);

        return new PhotoSyncReport(0, downloaded, deletedHere, 0, failed);
    }

    /// <summary>
    /// Tells the pull loop which counter to raise. The push path ignores the value.
    /// </summary>
    private enum AppliedAs { Nothing, Downloaded, Deleted }

    /// <summary>
    /// Brings one server change onto this folder. Skips content that already
    /// matches - a change made here, echoed back by the server - by comparing
    /// hashes rather than timestamps, which would either re-download everything
    /// on every sync or restart the echo loop on the push direction.
    /// </summary>
    private async Task<AppliedAs> ApplyRemoteAsync(long schoolId,
        PhotoAssetEntry entry, CancellationToken ct)
    {
        // Serves both pulled entries and the server copy returned when an upload is refused as
        // stale.
        if (!PhotoCategories.SyncedOnDesktop.Contains(entry.Category))
            return AppliedAs.Nothing;   // not desktop-managed

        if (!PhotoFolder.IsSafeFileName(entry.FileName))
            return AppliedAs.Nothing;

        if (entry.IsDeleted)
        {
            // Checked before deleting, so a server deletion of a file never held here is not
            // counted, although its tombstone and seq are still recorded.
            bool had = _folder.Exists(entry.Category, entry.FileName);
            _folder.Delete(entry.Category, entry.FileName);

            await RecordLocalAsync(schoolId, entry.Category, entry.FileName,
                sha256: "", byteSize: 0, isDeleted: true, entry.ChangedAt, entry.Seq, ct);

            return had ? AppliedAs.Deleted : AppliedAs.Nothing;
        }

        // Already have exactly this content: nothing to transfer, but the seq
        // still has to be remembered.
        if (_folder.Exists(entry.Category, entry.FileName))
        {
            // The local content is hashed whenever the file exists, whatever the index says, so
            // matching content is not downloaded again even if the index row is missing.
            string local = await _folder.HashAsync(entry.Category, entry.FileName, ct);
            if (string.Equals(local, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                await RecordLocalAsync(schoolId, entry.Category, entry.FileName,
                    local, entry.ByteSize, false, entry.ChangedAt, entry.Seq, ct);
                return AppliedAs.Nothing;
            }
        }

        // Reached when the file is absent or its hash differs, and the server copy then replaces
        // the local one.
        byte[]? content = await _transport!.DownloadPhotoAsync(
            schoolId, entry.Category, entry.FileName, ct);

        // No content to write: do not record a hash for content that is not
        // actually held.
        if (content == null || content.Length == 0)
            return AppliedAs.Nothing;

        // The server's ChangedAt goes to the folder with the bytes and is also the timestamp
        // recorded just below.
        await _folder.WriteAsync(entry.Category, entry.FileName, content,
            entry.ChangedAt, ct);

        // The hash comes from the bytes actually received rather than from the entry, so the index
        // describes what was written.
        await RecordLocalAsync(schoolId, entry.Category, entry.FileName,
            PhotoFolder.Hash(content), content.Length, false, entry.ChangedAt, entry.Seq, ct);

        return AppliedAs.Downloaded;
    }

    /// <summary>
    /// Only the file name is lower-cased: Key("Cat", "A.JPG") gives "Cat/a.jpg", so categories
    /// still compare case-sensitively.
    /// </summary>
    private static string Key(string category, string fileName)
        => category + "/" + fileName.ToLowerInvariant();

    /// <summary>
    /// Allows a gap of up to 1.5 s. For example, 10:00:00.0 against 10:00:01.4 counts as the same
    /// time, but against 10:00:01.6 it does not.
    /// </summary>
    private static bool SameSecond(DateTime a, DateTime b)
        => Math.Abs((a - b).TotalSeconds) < 1.5;

    // ============================================================ local state

    private sealed record LocalChange(string Category, string FileName, string Sha256,
                               DateTime ChangedAt, bool Deleted);

    /// <summary>
    /// One photoassets row as LoadLocalIndexAsync maps it, with the ChangedAt column selected under
    /// the alias ChangedAtText.
    /// </summary>
    private sealed class LocalRow
    {
        public string Category { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long ByteSize { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Stored as round-trip text. Parsed on demand with
        /// <c>RoundtripKind</c> so a UTC timestamp written by
        /// <see cref="RecordLocalAsync"/> comes back as UTC and stays
        /// comparable against what was read from disk.
        /// </summary>
        public string ChangedAtText { get; set; } = "";
        public long Seq { get; set; }
        /// <summary>
        /// Text that does not parse yields DateTime.MinValue, which is never within 1.5 s of a real
        /// file time, so such a row always forces a hash.
        /// </summary>
        public DateTime ChangedAt => DateTime.TryParse(ChangedAtText,
            null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t)
            ? t : DateTime.MinValue;
    }

    private async Task<Dictionary<string, LocalRow>> LoadLocalIndexAsync(long schoolId,
                                                    CancellationToken ct)
    {
        // Only this school's rows are loaded, tombstones included. Tombstones stay out of the
        // deletion list because of the IsDeleted filter in ScanAsync.
        List<LocalRow> rows = await _local.LoadDataAsync<LocalRow, object>(
            @"SELECT Category, FileName, Sha256, ByteSize, IsDeleted,
                     ChangedAt AS ChangedAtText, Seq
                FROM photoassets
               WHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId }, LocalConn);


        return rows.GroupBy(r => Key(r.Category, r.FileName))
                   .ToDictionary(g => g.Key, g => g.OrderBy(r => r.IsDeleted).First());
    }

    private async Task RecordLocalAsync(long schoolId, string category, string fileName,
        string sha256, long byteSize, bool isDeleted, DateTime changedAt,
        long seq, CancellationToken ct)
    {
        // Upsert on the table's primary key, overwriting every column except Seq, which takes the
        // larger of the stored and new values. IsDeleted is stored as 0 or 1, and ChangedAt as
        // round-trip text that LocalRow.ChangedAt parses back.
        await _local.SaveDataAsync(
            @"INSERT INTO photoassets
                (SchoolId, Category, FileName, Sha256, ByteSize, IsDeleted, ChangedAt, Seq)
            VALUES
                (@SchoolId, @Category, @FileName, @Sha256, @ByteSize, @IsDeleted, @ChangedAt, @Seq)
            ON CONFLICT(SchoolId, Category, FileName) DO UPDATE SET
                Sha256    = excluded.Sha256,
                ByteSize  = excluded.ByteSize,
                IsDeleted = excluded.IsDeleted,
                ChangedAt = excluded.ChangedAt,
                Seq       = MAX(photoassets.Seq, excluded.Seq);",
            new

            {
                SchoolId = schoolId,
                Category = category,
                FileName = fileName,
                Sha256 = sha256,
                ByteSize = byteSize,
                IsDeleted = isDeleted ? 1 : 0,
                ChangedAt = changedAt.ToString("O"),
                Seq = seq
            }, LocalConn);
    }

    private async Task EnsureLocalIndexAsync(CancellationToken ct)
    {
        // The ON CONFLICT clause in RecordLocalAsync relies on the primary key (SchoolId,
        // Category, FileName) declared here.
        await _local.SaveDataAsync(
            @"CREATE TABLE IF NOT EXISTS photoassets (
                SchoolId  INTEGER NOT NULL,
                Category  TEXT    NOT NULL,
                FileName  TEXT    NOT NULL,
                Sha256    TEXT    NOT NULL DEFAULT '',
                ByteSize  INTEGER NOT NULL DEFAULT 0,
                IsDeleted INTEGER NOT NULL DEFAULT 0,
                ChangedAt TEXT    NOT NULL,
                Seq       INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (SchoolId, Category, FileName)
            );", new { }, LocalConn);
    }

    /// <summary>
    /// 0 on first ever pull, which asks for everything. A failure to read the
    /// <c>LastPhotoSeq</c> column (for instance "no such column") is treated
    /// as 0 as well, so we ask again for everything rather than not at all.
    /// </summary>
    private async Task<long> GetCursorAsync(long schoolId, CancellationToken ct)
    {
        try
        {
            // Reads the cursor for this device (from settings) and this school. No row gives an
            // empty list, which FirstOrDefault turns into 0.
            List<long> v = await _local.LoadDataAsync<long, object>(
                @"SELECT LastPhotoSeq FROM syncstate
                   WHERE DeviceId = @DeviceId AND SchoolId = @SchoolId;",
                new { _settings.DeviceId, SchoolId = schoolId }, LocalConn);
            return v.FirstOrDefault();
        }
        catch
        {
            // Missing table/column/row all mean "never pulled photos".
            return 0;
        }
    }

    private async Task SetCursorAsync(long schoolId, long seq, CancellationToken ct)
    {
        // Advancing is monotonic: the cursor never moves backwards.
        if (seq <= 0)
            return;

        // The ON CONFLICT clause needs a unique key on (DeviceId, SchoolId) in syncstate. MAX
        // keeps the stored value whenever it is larger than the new one.
        await _local.SaveDataAsync(
            @"INSERT INTO syncstate (DeviceId, SchoolId, LastPhotoSeq)
            VALUES (@DeviceId, @SchoolId, @Seq)
            ON CONFLICT(DeviceId, SchoolId) DO UPDATE SET
                LastPhotoSeq = MAX(syncstate.LastPhotoSeq, excluded.LastPhotoSeq);",
                new { _settings.DeviceId, SchoolId = schoolId, Seq = seq }, LocalConn);
    }
}
