    /*
     * Drives one update attempt from asking IUpdateService for a decision, through
     * IUpdateDownloader fetching or reusing the installer, to a status that IUpdateInstaller can
     * act on. The latest UpdateStatus lives in one field, and every change goes through Publish.
     * Publish stores the status before raising Changed, so Status and the event always agree.
     * Install only reads that stored status, so a CheckAndFetchAsync call must first have left an
     * installer path there. A one-slot semaphore keeps two checks from running at the same time.
     */
    #nullable enable

    using System.Threading;
    using Microsoft.Extensions.Logging;
    using ZalsaRen.Library.Models.Updates;

    namespace ZalsaRen.Library.Services.Updates;

    /// <summary>
    /// Carries an update from checking for one to handing over a file that is ready to run, publishing
    /// what is happening as it goes so a screen can show progress without knowing how downloading works.
    /// </summary>
    public sealed class UpdateCoordinator
    {
        private readonly IUpdateService _service;
        private readonly IUpdateDownloader _downloader;
        private readonly IUpdateInstaller _installer;
        private readonly ILogger<UpdateCoordinator>? _logger;
        /// <summary>
        /// The starting status, before any check has run; later `with` expressions copy its
        /// versions forward until a decision replaces them.
        /// </summary>
        private UpdateStatus _status = UpdateStatus.Idle(ReleaseVersion.None, "No update check has run yet.");
        /// <summary>
        /// A single slot, only ever taken without waiting, so it marks "a check is running" rather
        /// than queuing callers.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>Creates a coordinator over the checking, downloading and installing pieces.</summary>
        public UpdateCoordinator(
            IUpdateService service,
            IUpdateDownloader downloader,
            IUpdateInstaller installer,
            ILogger<UpdateCoordinator>? logger = null)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            _installer = installer ?? throw new ArgumentNullException(nameof(installer));
            _logger = logger;
        }

        /// <summary>What is happening now, so a screen opened a moment late can still show it.</summary>
        public UpdateStatus Status => _status;

        /// <summary>Raised each time the status changes, for a screen to marshal to its own thread.</summary>
        public event EventHandler<UpdateStatus>? Changed;

        /// <summary>
        /// Asks whether there is anything newer, bringing it down when there is, and returns where that
        /// leaves things. Safe to call more than once - a second call while one is running returns what
        /// is already known rather than starting a duplicate.
        /// </summary>
        public async Task<UpdateStatus> CheckAndFetchAsync(CancellationToken ct = default)
        {
            // Wait(0) tries the slot and returns false at once when it is taken, so a second
            // caller gets the current status instead of waiting behind the first.
            if (!_gate.Wait(0))
            {
                return _status;
            }

            try
            {
                // The `with` expression keeps the previous versions, manifest and path, changing
                // only stage and message.
                Publish(_status with { Stage = UpdateStage.Checking, Message = "Looking for an update..." });

                var decision = await _service.CheckAsync(ct);
                if (!decision.ShouldDownload)
                {
                    // A decision not to download is published with no installer path; an Unknown
                    // action counts as a failure, and any other action shows as UpToDate with the
                    // decision's own reason.
                    return Publish(new UpdateStatus(
                        Stage: decision.Action == UpdateAction.Unknown ? UpdateStage.Failed : UpdateStage.UpToDate,
                        Message: decision.Reason,
                        Installed: decision.Installed,
                        Offered: decision.Offered,
                        Manifest: decision.Manifest,
                        Progress: 0,
                        InstallerPath: null));
                }

                var manifest = decision.Manifest;

                // A verified file from an earlier run skips the network entirely.
                var existing = _downloader.AlreadyFetched(manifest);
                if (existing != null)
                {
                    return Publish(Ready(decision, manifest, existing));
                }

                Publish(new UpdateStatus(UpdateStage.Downloading, $"Downloading version {decision.Offered}...", decision.Installed, decision.Offered, manifest, 0, null));
                // Reports arrive on whatever thread the downloader uses, and are published only
                // while the stage is still Downloading, so a late report cannot overwrite a
                // failure or a ready status; a fraction of 0.42 appears as a whole-number
                // percentage.
                var inline = new Inline(p => { if (_status.Stage == UpdateStage.Downloading) Publish(_status with { Progress = p.Fraction, Message = $"Downloading version {decision.Offered} ({p.Fraction:P0})..." }); });

                var downloaded = await _downloader.FetchAsync(manifest, inline, ct);
                if (!downloaded.Ready)
                {
                    return Publish(new UpdateStatus(UpdateStage.Failed, downloaded.Reason, decision.Installed, decision.Offered, manifest, 0, null));
                }

                // Path! relies on UpdateDownloadResult carrying a path whenever Ready is true.
                return Publish(Ready(decision, manifest, downloaded.Path!));
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns to Idle but keeps the versions and manifest already
                // learned.
                return Publish(_status with { Stage = UpdateStage.Idle, Message = "The update check was stopped." });
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "UPDATE_COORDINATOR_FAILED");
                // The exception goes only to the debug log; the screen gets a general message.
                return Publish(_status with { Stage = UpdateStage.Failed, Message = "The update could not be checked. This will be tried again later." });
            }
            finally
            {
                // Released in finally, so every exit, cancellation included, frees the slot for
                // the next check.
                _gate.Release();
            }
        }

        /// <summary>
        /// Every branch carries the path and progress 1, so Install can use any of them. Elevation
        /// is tested first, so a required update on a computer that cannot elevate shows
        /// NeedsAdministrator rather than Blocked.
        /// </summary>
        private UpdateStatus Ready(UpdateDecision decision, UpdateManifest manifest, string path)
        {
            if (!_installer.CanElevate)
            {
                return new UpdateStatus(UpdateStage.NeedsAdministrator,
                    $"Version {decision.Offered} has been downloaded and is ready to install. It needs a Windows administrator on this computer.",
                    decision.Installed, decision.Offered, manifest, 1, path);
            }

            if (decision.Action == UpdateAction.Required)
            {
                return new UpdateStatus(UpdateStage.Blocked, decision.Reason, decision.Installed, decision.Offered, manifest, 1, path);
            }

            return new UpdateStatus(UpdateStage.ReadyToInstall, $"Version {decision.Offered} is ready to install.", decision.Installed, decision.Offered, manifest, 1, path);
        }

        /// <summary>
        /// Hands over the update that is ready to the installer. Nothing is closed here; the caller
        /// closes once <see cref="UpdateApplyResult.Started"/> is true.
        /// </summary>
        public UpdateApplyResult Install()
        {
            // One snapshot, so the path that is checked and the path that is applied come from the
            // same status even if a check publishes meanwhile.
            var current = _status;
            if (current.InstallerPath is null)
            {
                return UpdateApplyResult.Failed("There is no downloaded update to install.");
            }

            // Checked again at the moment of installing, not only when the status was built.
            if (!_installer.CanElevate)
            {
                return UpdateApplyResult.Failed("Installing this update needs a Windows administrator on this computer.");
            }

            var result = _installer.Apply(current.InstallerPath);
            if (!result.Started)
            {
                // On failure only the message changes and the path is kept, so installing can be
                // tried again; a successful start publishes nothing because the caller closes.
                Publish(current with { Message = result.Reason });
            }

            return result;
        }

        private UpdateStatus Publish(UpdateStatus status)
        {
            // Stored before the event fires, so a handler reading Status sees the value it was
            // passed; handlers run on the publishing thread.
            _status = status;
            Changed?.Invoke(this, status);
            return status;
        }

        // A progress sink that publishes on the thread that reports. The screen that asks marshals across.
        private sealed class Inline : IProgress<UpdateDownloadProgress>
        {
            private readonly Action<UpdateDownloadProgress> _report;
            public Inline(Action<UpdateDownloadProgress> report) => _report = report;
            public void Report(UpdateDownloadProgress value) => _report(value);
        }
    }
