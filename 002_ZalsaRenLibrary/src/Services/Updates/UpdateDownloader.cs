    /*
     * Downloads the installer named by an UpdateManifest into a per-version file and proves it by
     * SHA-256 before anything may use it. FetchAsync resolves an HTTPS address, returns an already
     * verified file when there is one, and otherwise streams into a ".part" file. It resumes from
     * the partial file's length with a byte range and starts again from zero when the range is not
     * honoured. WriteAsync copies the body in chunks, reporting progress and pausing through
     * Throttle. Finish then hashes the result and renames it to the final path, so only a proven
     * file ever carries that name.
     */
    #nullable enable

    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using Microsoft.Extensions.Logging;
    using ZalsaRen.Library.Models.Updates;

    namespace ZalsaRen.Library.Services.Updates;

    /// <summary>
    /// Brings the published installer down while the application is open, so an update is waiting before
    /// anyone is asked about it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A file can only be used once it has been proven to be the file that was published. The manifest
    /// names a SHA-256 and the downloaded file is hashed before it is used, so a corrupted or
    /// substituted download is discarded here rather than handed to the installer.
    /// </para>
    /// <para>
    /// Downloads resume: a fetch that dropped part way asks for the rest with a byte range rather than
    /// starting again; if the server will not honour a range, the download is restarted cleanly and the
    /// partial file is thrown away.
    /// </para>
    /// </remarks>
    public sealed class UpdateDownloader : IUpdateDownloader
    {
        private readonly HttpClient _http;
        private readonly UpdateSettings _settings;
        private readonly ILogger<UpdateDownloader>? _logger;
        /// <summary>
        /// The size of each read and of the file stream's buffer, and therefore the step at which
        /// progress is reported and the throttle counts.
        /// </summary>
        private const int ChunkBytes = 64 * 1024;

        /// <summary>Creates a downloader over the HTTPS client the application has already constructed.</summary>
        public UpdateDownloader(HttpClient http, UpdateSettings settings, ILogger<UpdateDownloader>? logger = null)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _logger = logger;
        }

        private string Directory_ => !string.IsNullOrWhiteSpace(_settings.DownloadDirectory)
            ? _settings.DownloadDirectory!
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaRen", "updates");

        /// <summary>The file a version is downloaded to, named so two different versions cannot collide and so "no hash" has a distinct name from any real one.</summary>
        public string PathFor(UpdateManifest manifest) => System.IO.Path.Combine(Directory_, $"ZalsaRen-Setup-{Sanitise(manifest.Version)}-{Short(manifest.Sha256)}.exe");

        /// <summary>
        /// The in-progress file sits beside the final one with ".part" added, so a half-written
        /// file never has the name AlreadyFetched looks for.
        /// </summary>
        private string PartialPath(UpdateManifest manifest) => PathFor(manifest) + ".part";

        /// <summary>
        /// The file from an earlier run, but only when it still proves to be that version - a file is not
        /// taken on trust from its name alone, since this is an executable that will be run.
        /// </summary>
        public string? AlreadyFetched(UpdateManifest manifest)
        {
            try
            {
                var path = PathFor(manifest);
                // Hashes the whole file on every call; an error while building the path or reading
                // the file is treated as "not fetched".
                return File.Exists(path) && Matches(path, manifest.Sha256) ? path : null;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "UPDATE_ALREADY_FETCHED_CHECK_FAILED");
                return null;
            }
        }

        /// <summary>
        /// Brings the file down, or finishes one that an earlier run began, and proves it before
        /// reporting it ready. A file that cannot be proven is deleted rather than kept, so the next
        /// attempt starts from a clean file instead of resuming one that is known to be wrong; a partial
        /// file left by a failed transfer survives, so what arrived is not thrown away.
        /// </summary>
        public async Task<UpdateDownloadResult> FetchAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(manifest);

            // Checked first because Matches rejects every file when there is no checksum, so a
            // download would be wasted.
            if (string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                return UpdateDownloadResult.Failed("The update was published without a checksum, so it cannot be verified and will not be used.");
            }

            // The address needs settling before anything else, because the manifest may name the
            // published file with a path, which only means something against the feed's own address.
            if (!TryResolve(manifest.Url, out var address))
            {
                return UpdateDownloadResult.Failed("The update address '" + manifest.Url + "' is not usable.");
            }

            // Reached only with a usable address; a verified earlier file is returned without
            // sending any request.
            var already = AlreadyFetched(manifest);
            if (already != null)
            {
                return new UpdateDownloadResult(true, already, "The update has already been downloaded.");
            }

            try
            {
                System.IO.Directory.CreateDirectory(Directory_);

                var partial = PartialPath(manifest);
                // The partial file's length is the byte offset to resume from, or 0 when there is
                // none.
                var resumeFrom = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
                // A partial file longer than the published size cannot be the right file; for
                // example, with SizeBytes 1000 a 1200-byte partial is deleted and the download
                // starts from zero.
                if (manifest.SizeBytes > 0 && resumeFrom > manifest.SizeBytes)
                {
                    SafeDelete(partial);
                    resumeFrom = 0;
                }

                // A file that already has the right length is taken on faith until the hash below says
                // otherwise, so a download that finished on an earlier run is not fetched again.
                if (manifest.SizeBytes > 0 && resumeFrom == manifest.SizeBytes)
                {
                    return Finish(partial, manifest, progress);
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, address);
                if (resumeFrom > 0)
                {
                    // Sends "bytes=N-" to ask for everything from byte N to the end; a 400000-byte
                    // partial asks from byte 400000.
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                }

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks rather than held in memory.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // Anything but 206 after asking for a range means the server has ignored it and is sending
                // the whole file from the start, so the partial file has to go or the two would be glued together.
                if (resumeFrom > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    _logger?.LogDebug("UPDATE_RESUME_NOT_HONOURED: starting again from zero.");
                    SafeDelete(partial);
                    resumeFrom = 0;

                    // A fresh request with no Range header.
                    using var retry = new HttpRequestMessage(HttpMethod.Get, address);
                    using var full = await _http.SendAsync(retry, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!full.IsSuccessStatusCode)
                    {
                        return UpdateDownloadResult.Failed($"The update server answered {(int)full.StatusCode}.");
                    }

                    await WriteAsync(full, partial, 0, manifest, progress, ct);
                    return Finish(partial, manifest, progress);
                }

                // Reached only for a fresh request or a 206, since any other answer to a range
                // request took the restart path above.
                if (!response.IsSuccessStatusCode)
                {
                    return UpdateDownloadResult.Failed($"The update server answered {(int)response.StatusCode}.");
                }

                await WriteAsync(response, partial, resumeFrom, manifest, progress, ct);
                return Finish(partial, manifest, progress);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown so the caller sees cancellation rather than a failure; the partial file
                // stays for a later resume.
                throw;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "UPDATE_DOWNLOAD_FAILED: {Url}", manifest.Url);
                return UpdateDownloadResult.Failed("The update could not be downloaded. What arrived has been kept, and it will carry on later.");
            }
        }

        private async Task WriteAsync(HttpResponseMessage response, string partial, long resumeFrom, UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
        {
            // The manifest size is preferred; otherwise Content-Length is used, which for a 206
            // counts only the remainder, so resumeFrom is added: 400000 already held plus 600000
            // sent gives 1000000. A fresh download with neither value gives 0, and Fraction stays
            // 0.
            var total = manifest.SizeBytes > 0 ? manifest.SizeBytes : (response.Content.Headers.ContentLength ?? 0) + resumeFrom;

            await using var source = await response.Content.ReadAsStreamAsync(ct);
            // Append continues after the bytes already held, while Create truncates any old file;
            // FileShare.None keeps other opens out while writing.
            await using var target = new FileStream(partial, resumeFrom > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, ChunkBytes, useAsync: true);

            var buffer = new byte[ChunkBytes];
            var written = resumeFrom;
            var throttle = new Throttle(_settings.MaxKilobytesPerSecond);

            // Reported before the first chunk, so a resumed download shows the bytes it already
            // has.
            progress?.Report(new UpdateDownloadProgress(written, total));

            while (true)
            {
                var read = await source.ReadAsync(buffer, ct);
                // A read of 0 bytes marks the end of the body.
                if (read == 0)
                {
                    break;
                }

                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                written += read;

                progress?.Report(new UpdateDownloadProgress(written, total));
                // The pause comes after the chunk is written and reported.
                await throttle.AfterAsync(read, ct);
            }

            // Flushed before Finish opens the file to hash it.
            await target.FlushAsync(ct);
        }

        private UpdateDownloadResult Finish(string partial, UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress)
        {
            if (!File.Exists(partial))
            {
                return UpdateDownloadResult.Failed("The download did not produce a file.");
            }

            // A mismatch deletes the partial file, so the next attempt starts clean instead of
            // resuming wrong bytes.
            if (!Matches(partial, manifest.Sha256))
            {
                SafeDelete(partial);
                _logger?.LogWarning("UPDATE_CHECKSUM_MISMATCH: version {Version} did not match the published checksum and was discarded.", manifest.Version);
                return UpdateDownloadResult.Failed("The downloaded update did not match the checksum the publisher listed, so it was discarded. It will be tried again later.");
            }

            var final = PathFor(manifest);
            try
            {
                // An existing final file is removed first, since File.Move without an overwrite
                // flag fails when the target exists.
                if (File.Exists(final))
                {
                    SafeDelete(final);
                }

                File.Move(partial, final);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "UPDATE_MOVE_FAILED");
                return UpdateDownloadResult.Failed("The update was downloaded but could not be put in place.");
            }

            // Both numbers are the real file size, so Fraction reads 1 even when the total was
            // unknown.
            var size = new FileInfo(final).Length;
            progress?.Report(new UpdateDownloadProgress(size, size));
            return new UpdateDownloadResult(true, final, "The update has been downloaded and verified.");
        }

        /// <summary>
        /// Accepts an absolute HTTPS address, or a relative path resolved against FeedUrl; anything
        /// else gives false.
        /// </summary>
        private bool TryResolve(string? url, out Uri? address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            if (Uri.TryCreate(url, UriKind.Absolute, out var absolute))
            {
                // No plain-HTTP fallback: only an HTTPS address is accepted.
                if (!string.Equals(absolute.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                address = absolute;
                return true;
            }

            // The published file may be named with a relative path, which is resolved against the feed's
            // own address so the two stay in step.
            if (Uri.TryCreate(_settings.FeedUrl, UriKind.Absolute, out var feed) && Uri.TryCreate(feed, url, out var relative))
            {
                address = relative;
                // A relative path takes its scheme from the feed, so this is true only when
                // FeedUrl itself is HTTPS.
                return string.Equals(relative.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>Hashes the file with SHA-256, which is what the manifest names, and compares it with the published value.</summary>
        internal static bool Matches(string path, string? expected)
        {
            // A missing checksum never matches, so a manifest without one can never pass.
            if (string.IsNullOrWhiteSpace(expected))
            {
                return false;
            }

            try
            {
                using var stream = File.OpenRead(path);
                // Convert.ToHexString gives uppercase hex; the comparison ignores case and trims
                // the published value, so lowercase or padded checksums still match.
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                return actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A file that cannot be opened or read counts as a mismatch.
                return false;
            }
        }

        /// <summary>
        /// Best effort: a failed delete is ignored and the caller carries on.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the first 12 characters in lower case, so "ABCDEF1234567890" becomes
        /// "abcdef123456"; a missing checksum becomes "nohash".
        /// </summary>
        private static string Short(string? sha)
        {
            if (string.IsNullOrWhiteSpace(sha))
            {
                return "nohash";
            }

            return new string(sha.Trim().Take(12).ToArray()).ToLowerInvariant();
        }

        private static string Sanitise(string? version)
        {
            // Keeps only letters, digits, '-' and '.', so "2.4.1 beta/2" becomes "2.4.1beta2" and
            // a version cannot add path separators.
            var safe = new string((version ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray());
            return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
        }

        /// <summary>
        /// Keeps the transfer under the budget the settings name, so fetching an installer does not take
        /// the whole line away from everything else.
        /// </summary>
        /// <remarks>
        /// It sleeps when a chunk has arrived too quickly rather than when one was requested, because the
        /// cost that matters is what the network has already carried.
        /// </remarks>
        internal sealed class Throttle
        {
            /// <summary>
            /// Bytes allowed per second; 0 turns throttling off.
            /// </summary>
            private readonly long _allowance;
            private readonly System.Diagnostics.Stopwatch _clock;
            /// <summary>
            /// Bytes counted since the clock last restarted.
            /// </summary>
            private long _sinceClock;

            public Throttle(int kilobytesPerSecond)
            {
                // 512 kilobytes per second becomes 524288 bytes.
                _allowance = kilobytesPerSecond <= 0 ? 0 : (long)kilobytesPerSecond * 1024;
                _clock = System.Diagnostics.Stopwatch.StartNew();
            }

            public async Task AfterAsync(int bytes, CancellationToken ct)
            {
                if (_allowance <= 0)
                {
                    return;
                }

                _sinceClock += bytes;
                if (_sinceClock < _allowance)
                {
                    return;
                }

                // At 512 KB/s with 64 KB chunks, the eighth chunk reaches the allowance; if that
                // took 300 ms, the count resets, 700 ms is slept, and then the clock restarts.
                var elapsedMilliseconds = _clock.ElapsedMilliseconds;
                _sinceClock = 0;

                // The remainder of the second is slept off; a long pause while something else ran does
                // not get queued up and served all at once afterwards.
                if (elapsedMilliseconds < 1000)
                {
                    // Cancelling during the delay throws OperationCanceledException out through
                    // WriteAsync.
                    await Task.Delay((int)(1000 - elapsedMilliseconds), ct);
                }
                // Restarted after the sleep, so the sleep does not count toward the next window.
                _clock.Restart();
            }
        }
    }
