/*
 * Downloads game patches with HTTP range requests so that interrupted transfers resume, hands each
 * finished patch to an external updater process, and decides when the game is ready to launch. The
 * download loop and the pause, resume and cancel commands share the pauseRequested flag and a
 * cancellation token source. Transfer speed and progress go through a telemetry session whose
 * generation number is bumped on every begin and stop. Reports and queued UI updates that carry an
 * older generation are dropped, so a finished or cancelled download cannot overwrite newer UI
 * state. All view-model properties are written on the WPF dispatcher thread.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Patching;
using EvdeVia.Services;
using EvdeVia.UI.Controls.Interfaces;
using Microsoft.Win32;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;

namespace EvdeVia.ViewModel
{
    public partial class ApplicationViewModel
    {
        /// <summary>
        /// Resumes from the current length of destinationPath. For example, with 30 MB already on
        /// disk, the request asks for bytes from 31457280 onward, and the new bytes are appended to
        /// the file. The caller owns cancellation; cancelling while paused ends the wait inside the
        /// pause loop by throwing.
        /// </summary>
        private async Task DownloadFileResumable(string url, string destinationPath, int patchNumber, int totalPatches, CancellationToken cancellationToken)
        {
            using var httpClient = new HttpClient();
            long existingFileSize = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0;

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // An open-ended range such as "bytes=N-" is sent even when no file exists yet (N = 0).
            // This makes the server answer 206 with a Content-Range header, which is where the
            // full file size is read from.
            request.Headers.Range = new RangeHeaderValue(existingFileSize, null);
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (response.StatusCode != HttpStatusCode.PartialContent &&
                response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                throw new Exception($"Expected PartialContent, got {response.StatusCode}");
            }

            var contentRangeHeader = response.Content.Headers.ContentRange;
            if (contentRangeHeader == null || !contentRangeHeader.HasLength)
                throw new Exception("Content-Range header missing or invalid");

            long fullFileSize = contentRangeHeader.Length!.Value; // safe ! if HasLength is true

            // A local file at least as long as the remote one counts as complete. The method
            // returns before any telemetry session starts or any byte is written.
            if (existingFileSize >= fullFileSize)
            {
                UpdateLabels(_LocalizationService.GetValue("Patch {0} already downloaded. Skipping...", patchNumber), "", PatchAction.Downloading);
                return;
            }

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Append mode keeps the already downloaded prefix. FileShare.None blocks other writers
            // to the same file while the transfer runs.
            using var fileStream = new FileStream(destinationPath, FileMode.Append, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[65536]; // 64 KB buffer
            long totalBytesReceived = existingFileSize;
            // Starting a session bumps the telemetry generation. Every later report in this method
            // carries that generation and is ignored once something else stops or restarts
            // telemetry.
            var downloadTelemetryId = BeginDownloadTelemetry(existingFileSize, fullFileSize);

            var speedTimer = new Stopwatch();
            speedTimer.Start();

            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesReceived += bytesRead;

                // Pausing happens between chunks, so the response stream stays open while paused.
                // The flag is re-checked every 500 ms, and the paused label is pushed again on
                // each tick.
                while (pauseRequested)
                {
                    await Task.Delay(500, cancellationToken);
                    UpdateLabels(_LocalizationService.GetValue("Paused patching...", false), "", PatchAction.Paused);
                }

                // Progress within the current file, e.g. 52428800 of 104857600 bytes gives 50.
                // totalProgress is the share of patches counted by patch number, e.g. patch 2 of 4
                // gives 50. Only totalProgress reaches ProgressPercent.
                float overallProgress = (float)totalBytesReceived / fullFileSize * 100f;
                var totalProgress = (float)patchNumber / totalPatches * 100;

                // UI and telemetry updates are throttled to one every 200 ms or more, so a fast
                // stream does not flood the dispatcher. Speed is bytes per second divided by 1024
                // twice, e.g. 3145728 B/s shows as 3.00 MB/s.
                if (speedTimer.ElapsedMilliseconds >= 200)
                {
                    var speed = ReportDownloadTelemetry(downloadTelemetryId, totalBytesReceived, fullFileSize).BytesPerSecond;
                    var speedMb = speed / 1024d / 1024d;
                    speedTimer.Restart();
                    UpdateProgress(overallProgress, totalProgress, PatchAction.Downloading);
                    UpdateLabels(_LocalizationService.GetValue("Downloading Patch {0} of {1} {2}MB/{3}MB ({4}%) @ {5} MB/s", patchNumber,totalPatches, totalBytesReceived / 1024 / 1024, fullFileSize / 1024 / 1024, overallProgress.ToString("0.00"), speedMb.ToString("0.00")), "", PatchAction.Downloading);
                }
            }

            // A final report after the stream ends publishes the last byte count. Without it, up
            // to 200 ms of progress would be missing from the display.
            ReportDownloadTelemetry(downloadTelemetryId, totalBytesReceived, fullFileSize);
            speedTimer.Stop();
        }

        /// <summary>
        /// Runs the external updater on a downloaded patch and returns true only when it exits with
        /// code 0. The updater receives the patch file, the target folder, the version in
        /// invariant-culture digits, the two-letter UI language and, when known, this launcher's
        /// own executable path. The relative updater path resolves against the working directory.
        /// </summary>
        private async Task<bool> ExtractAndUpdate(string patch_file, string destination_folder, int patch_version_current)
        {
            try
            {
                using var proc = new Process();
                proc.StartInfo.FileName = "Launcher/launcher_update.exe";
                proc.StartInfo.ArgumentList.Add(patch_file);
                proc.StartInfo.ArgumentList.Add(destination_folder);
                proc.StartInfo.ArgumentList.Add(patch_version_current.ToString(CultureInfo.InvariantCulture));
                proc.StartInfo.ArgumentList.Add(_LocalizationService.CurrentCulture.TwoLetterISOLanguageName);
                if (!string.IsNullOrEmpty(Environment.ProcessPath))
                    proc.StartInfo.ArgumentList.Add(Environment.ProcessPath);
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                var errors = new StringBuilder();
                var output = new StringBuilder();
                bool hadErrors = false;

                proc.EnableRaisingEvents = true;

                // The updater reports on stdout with ";;"-separated lines. "PROGRESS;;42.5" drives
                // both progress values with 42.5. "STATUS;;a;;b" shows "a:b", because the
                // remaining parts are rejoined with a colon. Lines of any other form are only
                // collected.
                proc.OutputDataReceived += (s, d) => {
                    if (!string.IsNullOrEmpty(d.Data))
                    {
                        output.Append(d.Data);
                        var parts = d.Data.Split(";;");
                        if (parts.Length >= 2)
                        {
                            if (parts[0] == "PROGRESS")
                            {
                                if (float.TryParse(parts[1],NumberStyles.Float, CultureInfo.InvariantCulture, out float progress))
                                {
                                    UpdateProgress(progress, progress, PatchAction.Extracting);
                                }
                            }
                            else if (parts[0] == "STATUS")
                            {
                                var status = string.Join(":",parts.Skip(1));
                                UpdateLabels(status, "", PatchAction.Extracting);
                            }
                        }
                    }
                };

                // hadErrors latches to true on the first non-empty stderr line. Stderr is still
                // collected as one unseparated string for the error dialog.
                proc.ErrorDataReceived += (s, d) => {
                    if (!hadErrors)
                        hadErrors = !string.IsNullOrEmpty(d.Data);

                    errors.Append(d.Data);
                };

                proc.Start();
                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();
                // The parameterless WaitForExit also waits for the redirected output events to
                // drain, so errors and hadErrors are complete when read. It blocks the calling
                // thread until the updater exits.
                proc.WaitForExit();
                var result = errors.ToString();
                if (proc.ExitCode != 0)
                {
                    // A failing exit code with an empty stderr skips the dialog and only sets the
                    // failure label and Error state.
                    if(hadErrors) await ShowErrorDialog(_LocalizationService.GetValue("Error!",false), result);
                    UpdateLabels(_LocalizationService.GetValue("Could not install patch",false), "Failed", PatchAction.Error);
                    return false;
                }
                return true;

            }
            catch (Exception e)
            {
                await ShowErrorDialog(_LocalizationService.GetValue("Error!",false), e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Returns -1 when the version file is missing, unreadable or not an integer, so callers
        /// can treat -1 as "no known patch". Surrounding whitespace such as a trailing newline
        /// still parses.
        /// </summary>
        public int GetPatchVersion()
        {
            try
            {
                var patchversionText = File.ReadAllText("Launcher/PatchVersion.txt");
                if (int.TryParse(patchversionText, out var result))
                    return result;
                return -1;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Any I/O failure is turned into false rather than an exception.
        /// </summary>
        public static bool SavePatchVersion(int version)
        {
            try
            {
                File.WriteAllText("Launcher/PatchVersion.txt", version.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The game counts as patched only when access is allowed and no update check or game
        /// switch is running. In chunk mode the last chunk update must have succeeded, none may be
        /// running, and the shared state must have no pending update. The per-game state is also
        /// checked for a pending update, but only for a seasonal game with an overlay. In archive
        /// mode, no archive update may be running or stopping and the action must be Done.
        /// </summary>
        internal bool IsPatched()
        {
            if (!GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId))
                return false;

            if (IsCheckingForUpdates || IsSwitchingGame)
                return false;

            if (UsesChunkUpdates)
            {
                return _chunkUpdateSucceeded
                    && !IsChunkUpdating
                    && !ChunkUpdateService.HasPendingUpdate(GameProfile.Current.SharedUpdateStateDirectory)
                    && (!GameProfile.Current.IsSeasonal
                        || !GameProfile.SeasonalSettings.HasOverlay
                        || !ChunkUpdateService.HasPendingUpdate(GameProfile.Current.StateDirectory));
            }

            return !IsArchiveUpdating && !_stoppingArchiveUpdate && PatchAction == PatchAction.Done;
        }
        [RelayCommand(CanExecute = nameof(CanStartSelectedGame))]
        async Task StartAccount(string? loginGroup)
        {
            // A null argument falls back to the selected login group. The CanExecute rule is
            // re-checked because the command can also be invoked directly.
            loginGroup ??= SelectedLoginGroup;
            if (!CanStartSelectedGame(loginGroup))
                return;

            if (UsesChunkUpdates)
            {
                await StartChunkGameAsync(loginGroup ?? string.Empty);
                return;
            }

            var exeName = GameProfile.Current.GameExecutable;
            Process? proc = null;
            try
            {
                // A non-empty string from the legacy launch preparation is treated as an error
                // message and ends up in the error dialog through the catch below.
                var prepareError = ServerConfiguration.PrepareLegacyLaunch();
                if (!string.IsNullOrEmpty(prepareError))
                    throw new InvalidOperationException(prepareError);

                var antiCheat = EasyAntiCheatPolicy.Detect(
                    GameProfile.Current.GameDirectory,
                    GameProfile.Current.IsSeasonal,
                    File.Exists);
                // When the anti-cheat policy detects a bootstrapper, that bootstrapper is launched
                // instead of the game executable. The game directory is the working directory
                // either way.
                var info = new ProcessStartInfo(antiCheat?.BootstrapperPath ?? Path.Combine(GameProfile.Current.GameDirectory, exeName))
                {
                    WorkingDirectory = GameProfile.Current.GameDirectory,
                    UseShellExecute = false
                };
                #pragma warning disable CA1416 // This call site is reachable on all platforms. 'Process.Start(ProcessStartInfo)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                // The anti-cheat service is awaited before Process.Start, so it is in place before
                // the game begins.
                if (antiCheat != null)
                    await EnsureEasyAntiCheatServiceAsync(GameProfile.Current, antiCheat);
                proc = Process.Start(info);
                #pragma warning restore CA1416 // This call site is reachable on all platforms. 'Process.Start(ProcessStartInfo)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                MainWindow mainWindow = App.GetService<MainWindow>();
                if (mainWindow != null)
                    mainWindow.WindowState = WindowState.Minimized;
            }
            catch (Exception e)
            {
                await ShowErrorDialog("Unable to start game", e.Message);
                return;
            }
            // Process.Start can return null without throwing. That case gets its own message
            // naming the expected executable.
            if (proc == null)
            {
                await ShowErrorDialog("Error!", _LocalizationService.GetValue("Unable to start game! Check if Game/{0} is missing.", exeName));
            }
        }
        
        /// <summary>
        /// Shows the version as 1.0.N, where N is the patch version, e.g. 57 becomes "Version
        /// 1.0.57". The label is set through the dispatcher because callers may run off the UI
        /// thread.
        /// </summary>
        private void UpdatePatchVersionLabel(int version)
        {
            Application.Current?.Dispatcher.BeginInvoke(() => {
                CurrentVersion = _LocalizationService.GetValue("Version {0}.{1}.{2}", "1", "0",version.ToString());
            });
        }
        /// <summary>
        /// Any action other than Downloading or Paused stops download telemetry, which bumps the
        /// generation and hides the speed display. The optional generation is checked before
        /// queuing and again inside the queued call, because a stop can happen while the update
        /// waits on the dispatcher.
        /// </summary>
        private void UpdateLabels(string message, string title, PatchAction patchAction, long? telemetryGeneration = null)
        {
            if (telemetryGeneration.HasValue && !IsCurrentDownloadTelemetry(telemetryGeneration.Value))
                return;

            if (patchAction is not PatchAction.Downloading and not PatchAction.Paused)
                StopDownloadTelemetry();

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (telemetryGeneration.HasValue && !IsCurrentDownloadTelemetry(telemetryGeneration.Value))
                    return;

                CurrentPatchAction = message;
                PatchAction = patchAction;
            });
        }
        private void UpdateProgress(float progress, float total, PatchAction patchAction, long? telemetryGeneration = null)
        {
            if (telemetryGeneration.HasValue && !IsCurrentDownloadTelemetry(telemetryGeneration.Value))
                return;

            if (patchAction is not PatchAction.Downloading and not PatchAction.Paused)
                StopDownloadTelemetry();

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (telemetryGeneration.HasValue && !IsCurrentDownloadTelemetry(telemetryGeneration.Value))
                    return;

                // ProgressPercent takes the total value; a Done action also clears the speed text.
                ProgressPercent = total;
                PatchAction = patchAction;
                if (patchAction == PatchAction.Done)
                    Speed = string.Empty;
            });
        }
        /// <summary>
        /// A null isPatchingComplete leaves IsPatchingComplete unchanged and updates only
        /// IsDownloading.
        /// </summary>
        private void UpdateDownloadState(bool isDownloading, bool? isPatchingComplete = null)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                IsDownloading = isDownloading;
                if (isPatchingComplete.HasValue)
                    IsPatchingComplete = isPatchingComplete.Value;
            });
        }

        /// <summary>
        /// Monotonic time in seconds, taken from the high-resolution timestamp, so speed maths is
        /// unaffected by wall-clock changes.
        /// </summary>
        private static double DownloadTelemetryTime =>
            Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read outside the lock, also on 32-bit processes.
        /// </summary>
        private bool IsCurrentDownloadTelemetry(long generation) =>
            generation == Interlocked.Read(ref _downloadTelemetryGeneration);

        /// <summary>
        /// Opens a new session and returns its generation. If a pause was already requested, the
        /// session starts paused, so paused time does not count against the speed.
        /// </summary>
        private long BeginDownloadTelemetry(long existingBytes, long? totalBytes)
        {
            long generation;
            DownloadTelemetrySnapshot snapshot;
            lock (_downloadTelemetryGate)
            {
                generation = ++_downloadTelemetryGeneration;
                snapshot = _downloadTelemetry.Start(
                    existingBytes,
                    totalBytes,
                    DownloadTelemetryTime);
                if (pauseRequested || IsPaused)
                    snapshot = _downloadTelemetry.SetPaused(true, DownloadTelemetryTime);
            }

            PublishDownloadTelemetry(generation, snapshot);
            return generation;
        }

        private DownloadTelemetrySnapshot ReportDownloadTelemetry(
            long generation,
            long downloadedBytes,
            long? totalBytes)
        {
            DownloadTelemetrySnapshot snapshot;
            lock (_downloadTelemetryGate)
            {
                // A report from a superseded session does not touch the telemetry. It returns a
                // snapshot built from zeros, false and nulls and publishes nothing, so the
                // download loop then shows a speed of 0.
                if (generation != _downloadTelemetryGeneration)
                    return new DownloadTelemetrySnapshot(0, false, 0, null, 0d, null);

                snapshot = _downloadTelemetry.Report(
                    downloadedBytes,
                    totalBytes,
                    DownloadTelemetryTime);
            }

            PublishDownloadTelemetry(generation, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Pausing and resuming keep the current generation. The same session continues, and
        /// reports from the running download are still accepted.
        /// </summary>
        private void SetDownloadTelemetryPaused(bool paused)
        {
            long generation;
            DownloadTelemetrySnapshot snapshot;
            lock (_downloadTelemetryGate)
            {
                generation = _downloadTelemetryGeneration;
                snapshot = _downloadTelemetry.SetPaused(
                    paused,
                    DownloadTelemetryTime);
            }

            PublishDownloadTelemetry(generation, snapshot);
        }

        /// <summary>
        /// Bumping the generation invalidates every outstanding report, queued publish and later
        /// report from the stopped session.
        /// </summary>
        private void StopDownloadTelemetry()
        {
            long generation;
            DownloadTelemetrySnapshot snapshot;
            lock (_downloadTelemetryGate)
            {
                generation = ++_downloadTelemetryGeneration;
                snapshot = _downloadTelemetry.Stop();
            }

            PublishDownloadTelemetry(generation, snapshot);
        }

        /// <summary>
        /// Applies a snapshot directly when already on the UI thread, otherwise queues it. The
        /// generation is compared again when Publish runs, so a snapshot queued before a stop or
        /// restart is discarded. Nothing happens when no WPF application is running.
        /// </summary>
        private void PublishDownloadTelemetry(
            long generation,
            DownloadTelemetrySnapshot snapshot)
        {
            void Publish()
            {
                if (generation != _downloadTelemetryGeneration)
                    return;

                Speed = snapshot.IsActive
                    ? FormatDownloadSpeed(snapshot.EffectiveBytesPerSecond)
                    : string.Empty;
                DownloadedBytes = snapshot.DownloadedBytes;
                TotalDownloadBytes = snapshot.TotalBytes;
                DownloadBytesPerSecond = snapshot.EffectiveBytesPerSecond;
                EstimatedDownloadTimeRemaining = snapshot.EstimatedTimeRemaining;
                IsDownloadTelemetryVisible = snapshot.IsActive;
                _lastAppliedDownloadTelemetryGeneration = generation;
                _lastAppliedDownloadTelemetrySequence = snapshot.Sequence;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
                return;

            if (dispatcher.CheckAccess())
                Publish();
            else
                dispatcher.BeginInvoke((Action)Publish);
        }

        private static string FormatDownloadSpeed(double bytesPerSecond)
        {
            // NaN, infinity and rates under 1 B/s give an empty string, so the display shows no
            // speed rather than "0 B/s".
            if (!double.IsFinite(bytesPerSecond) || bytesPerSecond < 1)
                return string.Empty;

            // Rates at or above long.MaxValue are clamped before the cast, which would otherwise
            // overflow. Smaller rates are truncated, e.g. 1536.9 becomes 1536.
            if (bytesPerSecond >= long.MaxValue)
                return EvdeVia.UI.Formatting.TransferDisplay.FormatBytes(long.MaxValue) + "/s";

            var representableBytes = (long)bytesPerSecond;
            return EvdeVia.UI.Formatting.TransferDisplay.FormatBytes(representableBytes) + "/s";
        }


        private bool CanSwitchPage(ApplicationPage page) => page != ApplicationPage.EasyLogin || SupportsEasyLogin;
        [RelayCommand(CanExecute = nameof(CanSwitchPage))]
        void SwitchPage(ApplicationPage newPage) => SwitchToPage(newPage);
        /// <summary>
        /// A request for EasyLogin when it is not supported falls back to News, so the setter
        /// cannot land on that page.
        /// </summary>
        public void SwitchToPage(ApplicationPage newPage)
        {
            CurrentPage = newPage == ApplicationPage.EasyLogin && !SupportsEasyLogin
                ? ApplicationPage.News
                : newPage;
        }
        /// <summary>
        /// Archive mode allows pausing unless an archive update is stopping. Chunk mode also needs
        /// a running, interruptible chunk update that is currently downloading.
        /// </summary>
        bool CanPauseDownload() =>
            !_stoppingArchiveUpdate
            && (!UsesChunkUpdates || (IsChunkUpdating && CanInterruptChunkUpdate && IsDownloading));
        bool CanResumeDownload() => GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId)
            && !_stoppingArchiveUpdate
            && (!UsesChunkUpdates || (IsPaused && !_stoppingChunkUpdate && (!IsChunkUpdating || CanInterruptChunkUpdate)));
        /// <summary>
        /// Setting pauseRequested makes the download loop wait after its current chunk. Telemetry
        /// is paused at once, so the idle time does not drag the speed down. In chunk mode the
        /// paused state and the last chunk progress are shown immediately.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPauseDownload))]
        void PauseDownload()
        {
            if (!IsDownloading || !CanPauseDownload())
                return;

            IsPaused = true;
            IsDownloading = false;
            pauseRequested = true;
            SetDownloadTelemetryPaused(true);
            if (UsesChunkUpdates)
            {
                PatchAction = PatchAction.Paused;
                CurrentPatchAction = _LocalizationService.GetValue("Paused", false);
                ChunkStatus = CurrentPatchAction;
                Speed = string.Empty;
                if (_lastChunkProgress is not null)
                    ShowChunkProgress(_lastChunkProgress);
            }
        }
        [RelayCommand(CanExecute = nameof(CanResumeDownload))]
        async Task ResumeDownload()
        {
            if (!IsPaused || !CanResumeDownload())
                return;

            // A chunk update that is paused but no longer running cannot simply continue. A new
            // run that verifies changed files is started instead, kept in _activeChunkUpdate and
            // awaited.
            if (UsesChunkUpdates && !IsChunkUpdating)
            {
                _activeChunkUpdate = RunChunkUpdateAsync(UpdateVerificationMode.ChangedFiles);
                await _activeChunkUpdate;
                return;
            }

            IsPaused = false;
            IsDownloading = true;
            // Clearing the flag lets the waiting download loop continue on its next 500 ms check.
            pauseRequested = false;
            SetDownloadTelemetryPaused(false);
            if (UsesChunkUpdates && _lastChunkProgress is not null)
                ShowChunkProgress(_lastChunkProgress);
        }

        /// <summary>
        /// Telemetry is stopped first, so reports still arriving from the download are dropped. The
        /// pause flag is then cleared, and the cancellation ends both a running read and a paused
        /// wait.
        /// </summary>
        [RelayCommand]
        public void CancelDownload()
        {
            StopDownloadTelemetry();
            pauseRequested = false;
            IsPaused = false;
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Installation counts as complete when the marker file exists. Any exception while
        /// checking is treated as not installed.
        /// </summary>
        bool IsInstallationComplete()
        {
            try { return File.Exists(InstallationCompleteFile); }
            catch { return false; }
        }
    }
}
