/*
 * Runs the launcher's update and client-launch flow for ApplicationViewModel: the constructor
 * picks one of two update paths, their progress goes to bindable properties, and Stop methods end
 * them on request. Chunk updates are queued on the UI dispatcher through RunChunkUpdateAsync, and
 * ShowChunkProgress turns UpdateProgress reports into labels, percentages and the interrupt flag.
 * Archive updates run on a pool thread: they install the game if it is incomplete, then download
 * numbered .rar patches from the domain server one after another and extract each through
 * ExtractAndUpdate. Each path keeps its running task in a field (_activeChunkUpdate,
 * _activeArchiveUpdate), so the matching Stop method can cancel it and then await it.
 * StartChunkGameAsync shares the _stoppingChunkUpdate flag with the stop path, and calls
 * RepairGame when the client exits early on its last attempt.
 */
using EvdeVia.Patching;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.UI.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvdeVia.Services;
using EvdeVia.Services.Interfaces;
using System.Security.Principal;
using System.Windows;
using EvdeVia.UI.Services;
using EvdeVia.Helpers;
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using System.IO.Packaging;
using EvdeVia.Services;
using System.Runtime.CompilerServices;
using EvdeVia.Services.Interfaces;

namespace EvdeVia.ViewModel
{
    /// <summary>
    /// Application ViewModel
    /// </summary>
    public partial class ApplicationViewModel
    {
        /// <summary>
        /// Timing used by DoPatch, which resets and starts it before each chained patch download.
        /// As a field it is shared by every call on this view model.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Maps one UpdateProgress report from the chunk updater onto the bound status properties.
        /// Nothing changes unless IsChunkUpdating is true.
        /// </summary>
        private void ShowChunkProgress(UpdateProgress progress)
        {
            if (!IsChunkUpdating)
                return;

            // Stored before the phase check, so it holds every accepted report, including reports
            // that only repeat the current phase.
            _lastChunkProgress = progress;

            // Telemetry is restarted only on a phase change, not on every report. Entering
            // downloading opens a new telemetry session sized to BytesTotal, and moving to any
            // other phase stops it, so each downloading phase gets its own session.
            if (!string.Equals(_chunkPhase, progress.Phase, StringComparison.Ordinal))
            {
                _chunkPhase = progress.Phase;
                if (progress.Phase == "downloading")
                    _chunkDownloadTelemetryId = BeginDownloadTelemetry(0, progress.BytesTotal);
                else
                    StopDownloadTelemetry();
            }

            // Every downloading report feeds completed and total bytes to the current session,
            // including the first report of the phase.
            if (progress.Phase == "downloading")
            {
                ReportDownloadTelemetry(
                    _chunkDownloadTelemetryId,
                    progress.BytesCompleted,
                    progress.BytesTotal);
            }

            // Interrupting is allowed in every phase except applying and complete. Any other phase
            // string, including unknown ones, leaves it allowed.
            CanInterruptChunkUpdate = progress.Phase is not ("applying" or "complete");

            // While paused, the localized Paused text replaces the phase label. Otherwise known
            // phases get fixed English labels, and any unknown phase falls back to Preparing
            // update.
            string phaseLabel = IsPaused ? _LocalizationService.GetValue("Paused", false) : progress.Phase switch
            {
                "checking" => "Checking files",
                "verifying" => "Verifying downloaded data",
                "reusing" => "Reusing installed data",
                "downloading" => "Downloading update",
                "staging" => "Preparing files",
                "applying" => "Installing update",
                "complete" => "Verifying completion",
                _ => "Preparing update"
            };

            // Byte counts take priority over file counts. For example, 250 of 1000 bytes gives 25.
            // With BytesTotal 0 and 3 of 12 files it also gives 25, now from files. With neither
            // total the bar stays at 0, and the clamp holds over-reported counts at 100.
            ProgressPercent = progress.BytesTotal > 0
                ? (float)Math.Clamp(100.0 * progress.BytesCompleted / progress.BytesTotal, 0, 100)
                : progress.FilesTotal > 0
                    ? (float)Math.Clamp(100.0 * progress.FilesCompleted / progress.FilesTotal, 0, 100)
                    : 0;
            // The CDN or Server suffix from DescribeDownloadSource is added only while downloading
            // and not paused.
            CurrentPatchAction = progress.Phase == "downloading" && !IsPaused
                ? phaseLabel + DescribeDownloadSource(progress.Message)
                : phaseLabel;
            // When there is a byte total, the status shows formatted completed and total bytes
            // plus the current Speed text on one line, with the updater's message on the next.
            // Otherwise it is just the label and the message.
            ChunkStatus = progress.BytesTotal > 0
                ? $"{phaseLabel}: " +
                  $"{TransferDisplay.FormatBytes(progress.BytesCompleted)} / {TransferDisplay.FormatBytes(progress.BytesTotal)} {Speed}\n" +
                  progress.Message
                : phaseLabel + ": " + progress.Message;
            // Paused takes precedence over the phase. Staging and applying show as extraction, and
            // every other phase, including checking and verifying, shows as downloading.
            PatchAction = IsPaused
                ? PatchAction.Paused
                : progress.Phase is "staging" or "applying"
                    ? PatchAction.Extracting
                    : PatchAction.Downloading;
        }

        /// <summary>
        /// Derives a source suffix from the updater's message. Only messages beginning with From
        /// count as source lines. A message containing (backup; means the server, and any other
        /// From message means the CDN. For example, From x (backup; y) gives · Server, From x gives
        /// · CDN, and null or other text gives an empty string.
        /// </summary>
        internal static string DescribeDownloadSource(string message)
        {
            if (string.IsNullOrEmpty(message) || !message.StartsWith("From ", StringComparison.Ordinal))
                return string.Empty;

            return message.Contains(" (backup; ", StringComparison.Ordinal) ? " · Server" : " · CDN";
        }

        /// <summary>
        /// Cancels a running chunk update and waits for it to finish.
        /// </summary>
        public async Task StopChunkUpdateAsync()
        {
            // Applies only to the chunk path. Archive updates are stopped through
            // StopArchiveUpdateAsync instead.
            if (!UsesChunkUpdates)
                return;

            // Set before the command refreshes below. RetryAfterCooldown in StartChunkGameAsync
            // reads this flag and stops retrying once it is set.
            _stoppingChunkUpdate = true;
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
            RepairGameCommand.NotifyCanExecuteChanged();
            ResumeDownloadCommand.NotifyCanExecuteChanged();
            // CancelDownload requests cancellation. The await below then waits for the running
            // update task, so the caller resumes only after it has ended.
            CancelDownload();

            // The task is awaited only when one was started. If it ended with an exception, that
            // exception surfaces to the caller here.
            if (_activeChunkUpdate != null)
                await _activeChunkUpdate;

        }

        /// <summary>
        /// Both launch entry points lead into LaunchGameAsync. They differ in the easy-login flag,
        /// where the login group comes from, and whether a model is passed.
        /// </summary>
        private Task StartChunkGameAsync(string loginGroup)
            => LaunchGameAsync(false, loginGroup, null);

        public Task StartChunkEasyLoginAsync(EasyLoginModel model)
            => LaunchGameAsync(true, model.EffectiveLoginGroup, model);

        /// <summary>
        /// Starts the game client for one login group, retrying a bounded number of times. It
        /// retries while the executable or the protection is not ready, or when the client exits
        /// within two seconds. Each retry reports a staging message through ShowChunkProgress and
        /// waits a cooldown.
        /// </summary>
        private async Task StartChunkGameAsync(
            EasyLoginModel? model,
            bool easyLogin,
            string loginGroup)
        {
            // Whether integrity protection exists sets the cooldown: 30 seconds when it exists,
            // otherwise the easy-login or normal security cooldown from FslSettings.
            bool protection = FslSettings.DoesIntegrityExist(easyLogin);
            int cooldown = protection
                ? 30
                : easyLogin
                    ? FslSettings.EasyLoginSecurityCooldownSeconds
                    : FslSettings.SecurityCooldownSeconds;

            // Reports the problem as a staging message, then waits the cooldown. It returns true
            // only when no stop was requested and integrity protection exists after the wait, so a
            // stop or absent protection ends the launch instead of retrying.
            async Task<bool> RetryAfterCooldown(string problem)
            {
                ShowChunkProgress(new UpdateProgress(
                    "staging",
                    1,
                    1,
                    0,
                    0,
                    $"{problem} Retrying in {cooldown} seconds."));
                await Task.Delay(TimeSpan.FromSeconds(cooldown));
                return !_stoppingChunkUpdate && FslSettings.DoesIntegrityExist(easyLogin);
            }

            // Every pass uses up one attempt, including passes that only waited for the file or
            // the protection, so MaximumSecurityStartAttempts bounds the whole sequence.
            for (int attempt = 0; attempt < MaximumSecurityStartAttempts; attempt++)
            {
                // Easy-login clients are prepared on every attempt, before the executable check.
                if (easyLogin)
                    PrepareEasyLoginClientForLaunch(loginGroup);

                // A missing executable is treated as not yet delivered to this account rather than
                // as a failure, so the loop waits and tries again.
                if (!FslSettings.DoesExecutableExist(easyLogin))
                {
                    if (!await RetryAfterCooldown(
                        _LocalizationService.GetValue(
                            "The game file has not reached this account yet.",
                            false)).ConfigureAwait(true))
                    {
                        return;
                    }

                    continue;
                }

                // ProtectClientPadded is required only when protection exists. If it fails, the
                // attempt is also retried after the cooldown.
                if (protection && !FslSettings.ProtectClientPadded(easyLogin, loginGroup))
                {
                    if (!await RetryAfterCooldown(
                        _LocalizationService.GetValue(
                            "Security is still changing this account.",
                            false)).ConfigureAwait(true))
                    {
                        return;
                    }

                    continue;
                }

                // A false result from StartProtectedClient ends the launch here, with no retry and
                // no message.
                if (!FslSettings.StartProtectedClient(easyLogin, loginGroup, out var process))
                    return;

                // The two-second pause gives an early exit time to show. A null process counts as
                // started because there is nothing to observe.
                await Task.Delay(TimeSpan.FromSeconds(2));
                bool started = process == null || !process.HasExited;
                if (started)
                {
                    // Easy-login tapping runs only when a model was passed, and it is awaited
                    // before ExitAfterClientStart is called.
                    if (easyLogin && model != null)
                        await StartEasyLoginTappingAsync(model, process, loginGroup);

                    if (process != null)
                        ExitAfterClientStart(process);

                    return;
                }

                // The client exited early. Its exit code is read, and the entry matching this
                // group's client executable is removed from ClientLoginServerResolver for the
                // active login server. That field is then cleared.
                int exitCode = SafeExitCode(process);
                _ = await ClientLoginServerResolver.RemoveMatchingClientAsync(
                    $"Brasatec_{loginGroup}.exe",
                    _activeClientLoginServer,
                    ex => Debug.WriteLine(ex.Message)).ConfigureAwait(true);
                _activeClientLoginServer = null;

                // retry is false on the last attempt. For example, with three attempts, attempt
                // index 2 gives 3 < 3, which is false.
                bool retry = attempt + 1 < MaximumSecurityStartAttempts;
                string message = _LocalizationService.GetValue(
                    retry
                        ? "Security integrity failed (Error Number :2 ) " +
                          $"The client closed before the login window. Retrying in {cooldown} seconds."
                        : "Security integrity failed (Error Number :2 ) " +
                          "Download the game again to fix all the files.",
                    false);
                // The exit code is shown as eight uppercase hex digits; for example, exit code 1
                // appears as 0x00000001.
                ShowChunkProgress(new UpdateProgress(
                    "staging",
                    1,
                    1,
                    0,
                    0,
                    $"{message} (exit code 0x{exitCode:X8})"));

                // The loop ends on the last attempt, or when the cooldown retry is abandoned. Only
                // the last-attempt case starts RepairGame.
                if (!retry || !await RetryAfterCooldown(message + $" (0x{exitCode:X8})").ConfigureAwait(true))
                {
                    if (!retry)
                        await RepairGame();

                    return;
                }
            }
        }

        /// <summary>
        /// Resolved from the service container on every read. The null-conditional yields null when
        /// GetService returns null.
        /// </summary>
        public static AppSettings AppSettings
        {
            get
            {
                return App.GetService<SettingsViewModel>()?.AppSettings;
            }
        }
        

        /// <summary>
        /// Shows only the downloaded amount when the total is unknown, otherwise downloaded /
        /// total.
        /// </summary>
        public string DownloadSizeText {
            get
            {
                if (TotalDownloadBytes == null)
                    return TransferDisplay.FormatBytes(DownloadedBytes);
                return $"{TransferDisplay.FormatBytes(DownloadedBytes)} / {TransferDisplay.FormatBytes(TotalDownloadBytes.Value)}";
            }
        }

        public string DownloadSpeedText => FormatDownloadSpeed(DownloadBytesPerSecond);
        /// <summary>
        /// Empty when no estimate is available, so the view shows nothing instead of a zero
        /// duration.
        /// </summary>
        public string DownloadEtaText => EstimatedDownloadTimeRemaining is { } eta ? TransferDisplay.FormatDuration(eta) : string.Empty;

        /// <summary>
        /// Dependencies are stored before ChangeTitle because it reads _LocalizationService. The
        /// culture subscription keeps the title in step with later language changes. The
        /// constructor then starts exactly one of the two update paths.
        /// </summary>
        public ApplicationViewModel(INewsService newsService,
                                    IDialogService dialogService,
                                    LocalizationService localizationService)
        {
            _newsService = newsService;
            _dialogService = dialogService;
            _LocalizationService = localizationService;
            Speed = "0 MB/s";
            ChangeTitle();
            _LocalizationService.OnCultureChanged += CultureChanged;

            this.LogoPath = GameProfile.Current.LogoPath;
            // Created here so that RunArchiveUpdateAsync and StopArchiveUpdateAsync share the same
            // token source.
            _cancellationTokenSource = new CancellationTokenSource();
            RefreshLoginServers(refreshAccounts: false);
            InitializeWorldAccessMonitoring();

            // Chunk updates are queued on the dispatcher rather than started inline, so they begin
            // after construction finishes. _initialChunkUpdatePending covers the gap until the
            // queued callback runs. The commands are refreshed once the task has been recorded.
            if (UsesChunkUpdates)
            {
                _initialChunkUpdatePending = true;
                Application.Current.Dispatcher.BeginInvoke(async () =>
                {
                    _initialChunkUpdatePending = false;
                    _activeChunkUpdate = RunChunkUpdateAsync(UpdateVerificationMode.ChangedFiles);
                    CheckForUpdatesCommand.NotifyCanExecuteChanged();
                    RepairGameCommand.NotifyCanExecuteChanged();
                    await Task.CompletedTask.ConfigureAwait(true);
                });
            }
            else
            {
                // IsArchiveUpdating is set before the pool-thread task starts, so it is already
                // true before the task can finish and clear it.
                IsArchiveUpdating = true;
                _activeArchiveUpdate = Task.Run(() => RunArchiveUpdateAsync(_cancellationTokenSource.Token));
            }

        }

        /// <summary>
        /// Installs the game when it is incomplete, then applies outstanding patches. A false
        /// installation result ends the run before patching, but the finally block still marks the
        /// launcher ready.
        /// </summary>
        private async Task RunArchiveUpdateAsync(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsInstallationComplete() && !await DoInstallation(cancellationToken).ConfigureAwait(true))
                    return;
                await DoPatchResumable(cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Stopping is terminal. Do not overwrite it with a generic error or
                // apply the completion result while the owning window is closing.
            }
            catch (Exception ex)
            {
                // If cancellation was requested meanwhile, this throws OperationCanceledException
                // instead of reporting the error, and the finally block then skips the ready
                // state.
                cancellationToken.ThrowIfCancellationRequested();
                UpdateLabels($"Error downloading patch: {ex}", "Failed", PatchAction.Error);
                await ShowErrorDialog(_LocalizationService.GetValue("Error!", false), ex.ToString(), false);
            }
            finally
            {
                // The ready state is applied only when not cancelled, so nothing is set on the
                // view model after a stop.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Runs on a pool thread: IsArchiveUpdating notifies commands, which WPF accepts only on the UI thread.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        IsReadyToLaunch = true;
                        IsArchiveUpdating = false;
                    });
                }
            }
        }

        /// <summary>
        /// Stops the launcher's direct-download resume loop and waits for the
        /// cancelled operation before process shutdown closes its IO handle.
        /// </summary>
        public async Task StopArchiveUpdateAsync()
        {
            if (UsesChunkUpdates)
                return;

            // The stop flag is set and pauseRequested cleared before the token is cancelled. The
            // commands are refreshed after cancelling, so their state reflects the stop.
            _stoppingArchiveUpdate = true;
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
            pauseRequested = false;
            _cancellationTokenSource.Cancel();
            PauseDownloadCommand.NotifyCanExecuteChanged();
            ResumeDownloadCommand.NotifyCanExecuteChanged();
            StartAccountCommand.NotifyCanExecuteChanged();
            // The task is read into a local before awaiting. When it is null, nothing was started
            // and the method returns at once.
            Task? activeUpdate = _activeArchiveUpdate;
            if (activeUpdate != null)
                await activeUpdate;
        }

        private void ChangeTitle() =>
            LauncherTitle = _LocalizationService.GetValue("{0} Launcher", GameProfile.Current.DisplayName);

        private void CultureChanged(object? sender, OnCultureChangedArgs e)
        {
            ChangeTitle();
        }
        /// <summary>
        /// Blocking HEAD probe with a 1200 ms timeout. Any exception, including WebException for
        /// error status codes and timeouts, yields false. It returns true only when GetResponse
        /// returns.
        /// </summary>
        static bool URLExists(string url)
        {
            bool exists = false;

            var request = WebRequest.Create(url);
            request.Timeout = 1200;
            request.Method = "HEAD";

            HttpWebResponse? response = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
                exists = true;
            }
            catch
            {
                // If there was an error, it's likely the file doesn't exist.
            }
            finally
            {
                // Ensure response is always closed to release the network connection.
                if (response != null)
                {
                    response.Close();
                }
            }

            return exists;
        }

        /// <summary>
        /// Asynchronous HEAD probe with the same 1200 ms limit, using a new HttpClient for each
        /// call. A non-success status gives false, as do request errors and the timeout, which
        /// HttpClient reports as TaskCanceledException. Other exceptions propagate to the caller.
        /// </summary>
        static async Task<bool> URLExistsAsync(string url)
        {
            var httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1200) };
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Head, url);
                using var response = await httpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false; // Handle HTTP-specific errors
            }
            catch (TaskCanceledException)
            {
                // Timeout occurred
                return false;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// WebClient-based patch chain. It finds the local and server versions, then downloads the
        /// next patch. The completion handler extracts each patch and starts the following
        /// download, so the chain runs through event callbacks. The method awaits a
        /// TaskCompletionSource that the handler resolves only when the chain ends or fails.
        /// </summary>
        private async Task DoPatch(CancellationToken cancellationToken)
        {
            long downloadTelemetryId;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                string domain = App.DomainServer;
                string proto_type = "https://";
                string patch_full_path;
                int patch_version_current;
                int patch_version_server;

                string patch_web_path;

                // Reusing a WebClient for parallel downloads is invalid and can
                // route one file's progress/completion events to another file.
                using (var client = new WebClient())
                {
                // Cancelling the token cancels the WebClient transfer in flight. Disposing the
                // registration when the block ends removes that link.
                using var cancellationRegistration = cancellationToken.Register(client.CancelAsync);

                patch_version_current = -1;
                patch_version_server = -1;
                UpdateProgress(0, 0, PatchAction.Downloading);
                UpdateLabels(_LocalizationService.GetValue("Checking patch version...", false), "Determining...", PatchAction.Downloading);

                // A -1 from GetPatchVersion means the local version could not be read. It becomes
                // 0, so the first patch fetched is 1.
                patch_version_current = GetPatchVersion();
                UpdatePatchVersionLabel(patch_version_current);
                if (patch_version_current == -1)
                {
                    patch_version_current = 0;
                    UpdateLabels(_LocalizationService.GetValue("Invalid patch file, setting to first patch.", false), "Determining...", PatchAction.Downloading);
                }
                try
                {
                    // Tries https first and switches to http only when the response does not parse
                    // as an integer. The chosen scheme stays in proto_type for all patch URLs. Any
                    // exception on either attempt counts as unreachable (-1).
                    if (int.TryParse(Encoding.ASCII.GetString(client.DownloadData(proto_type + domain + "/" + (LanguageMngr.IsTestServer() ? "TestPatchVersion.txt" : "PatchVersion.txt"))), out patch_version_server))
                    {
                        UpdateLabels(_LocalizationService.GetValue("Connection is https://", false), "Determining...", PatchAction.Downloading);
                    }
                    else
                    {
                        proto_type = "http://";
                        if (int.TryParse(Encoding.ASCII.GetString(client.DownloadData(proto_type + domain + "/" + (LanguageMngr.IsTestServer() ? "TestPatchVersion.txt" : "PatchVersion.txt"))), out patch_version_server))
                        {
                            UpdateLabels(_LocalizationService.GetValue("Connection is http://", false), "Determining...", PatchAction.Downloading);
                        }
                        else
                        {
                            patch_version_server = -1;
                        }
                    }
                }
                catch
                {
                    patch_version_server = -1;
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A -1 from either attempt shows the error dialog and label, and the method ends
                // without downloading.
                if (patch_version_server == -1)
                {
                    await ShowErrorDialog("Error!", _LocalizationService.GetValue("Could not connect to web server! {0}", domain), false).ConfigureAwait(true);
                    UpdateLabels(_LocalizationService.GetValue("Error!", false) + _LocalizationService.GetValue("Could not connect to web server! {0}", domain), "Failed", PatchAction.Error);
                    return;
                }
                UpdateLabels(_LocalizationService.GetValue("Patch version is {0}", patch_version_server), "Determining...", PatchAction.Downloading);

                // Up to date when the local version is at or above the server's, for example 12
                // local against 12 on the server.
                if (patch_version_current >= patch_version_server)
                {
                    UpdateProgress(100, 100, PatchAction.Done);
                    UpdateLabels("", "", PatchAction.Done);
                    return;
                }

                if (LanguageMngr.IsTestServer())
                {
                    if (!Directory.Exists("TestPatches"))
                    {
                        Directory.CreateDirectory("TestPatches");
                    }
                }
                else if (!Directory.Exists("Patches"))
                {
                    Directory.CreateDirectory("Patches");
                }
                // The patch file name is the next version number plus the language extension. If
                // that URL does not answer, the plain number is used. For example, local 7 tries 8
                // with the extension, then falls back to 8.rar.
                patch_full_path = $"{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}{LanguageMngr.GetPatchingLanguageExtension()}.rar";
                patch_web_path = $"{proto_type}{domain}/{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}{LanguageMngr.GetPatchingLanguageExtension()}.rar";
                if (URLExists(patch_web_path) == false)
                {
                    
                        patch_full_path = $"{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}.rar";
                        patch_web_path = $"{proto_type}{domain}/{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}.rar";

                }

                UpdateLabels(_LocalizationService.GetValue("{0} {1}MB/{2}MB ({3}%) @ {4}", patch_full_path, 0, 0, 0, Speed), "", PatchAction.Downloading);

                // RunContinuationsAsynchronously keeps the awaiting code from running inside the
                // WebClient callback that completes this source.
                var completion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                // Each transfer gets a telemetry id, which is passed as UserState. The handlers
                // compare against this variable and read it with Interlocked, because the
                // completion handler rewrites it when it starts the next patch.
                downloadTelemetryId = 0;

                AsyncCompletedEventHandler handle_completed = async (sender, e) =>
                {
                    // Ignores callbacks from a transfer that is no longer the current one. A
                    // callback whose telemetry session is no longer current is still accepted when
                    // cancellation was requested, so a cancelled transfer can end the chain.
                    if (e.UserState is not long callbackDownloadId ||
                        callbackDownloadId !=
                        Interlocked.Read(ref downloadTelemetryId) ||
                        (!IsCurrentDownloadTelemetry(callbackDownloadId) &&
                        !cancellationToken.IsCancellationRequested))
                        return;

                    // terminal stays true unless a next download is started, so every early return
                    // below still resolves completion in the finally block.
                    bool terminal = true;
                    Exception? callbackError = null;
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A cancelled or failed transfer returns here. No exception is captured,
                        // so the finally block resolves completion with true.
                        if (e.Cancelled)
                            return;

                        if (e.Error != null)
                        {
                            await ShowErrorDialog(
                                _LocalizationService.GetValue("Error!", false),
                                e.Error.ToString(),
                                false).ConfigureAwait(true);
                            UpdateLabels($"Error downloading patch: {e.Error}", "Failed", PatchAction.Error);
                            return;
                        }

                        UpdateLabels(
                            _LocalizationService.GetValue(
                                "Installing patch {0} {1}/{2}",
                                patch_full_path,
                                patch_version_current + 1,
                                patch_version_server),
                            "",
                            PatchAction.Extracting);

                        cancellationToken.ThrowIfCancellationRequested();
                        // patch_version_current is incremented before the call, so extraction
                        // receives the version of the patch just downloaded.
                        var archiveExtracted = await ExtractAndUpdate(
                            patch_full_path,
                            "./",
                            ++patch_version_current).ConfigureAwait(true);

                        // A false extraction result ends the chain, and completion is still
                        // resolved with true.
                        if (!archiveExtracted)
                            return;

                        UpdatePatchVersionLabel(patch_version_current);

                        cancellationToken.ThrowIfCancellationRequested();
                        // More patches remain. The next paths are built with the same language
                        // fallback, timing and telemetry are restarted, and the next transfer
                        // starts with its new id.
                        if (patch_version_current < patch_version_server)
                        {
                            patch_full_path = $"{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}{LanguageMngr.GetPatchingLanguageExtension()}.rar";
                            patch_web_path = $"{proto_type}{domain}/{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}{LanguageMngr.GetPatchingLanguageExtension()}.rar";
                            if (URLExists(patch_web_path) == false)
                            {

                                patch_full_path = $"{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}.rar";
                                patch_web_path = $"{proto_type}{domain}/{(LanguageMngr.IsTestServer() ? "TestPatches" : "Patches")}/{patch_version_current + 1}.rar";

                            }
                            stopwatch.Reset();
                            stopwatch.Start();
                            downloadTelemetryId = BeginDownloadTelemetry(0, null);
                            cancellationToken.ThrowIfCancellationRequested();
                            client.DownloadFileAsync(
                                new Uri(patch_web_path),
                                patch_full_path,
                                downloadTelemetryId);

                            if (cancellationToken.IsCancellationRequested)
                                client.CancelAsync();

                            // Clearing terminal leaves completion pending until a later callback
                            // ends the chain.
                            terminal = false;
                            // Overall progress is versions applied over the server version; for
                            // example, 3 of 10 gives 30.
                            UpdateProgress(100, (float)patch_version_current / patch_version_server * 100, PatchAction.Downloading);
                        }
                        else
                        {
                            UpdateLabels("", "", PatchAction.Done);
                            UpdateProgress(100, (float)patch_version_current / patch_version_server * 100, PatchAction.Done);
                        }
                    }
                    catch (OperationCanceledException)
                        when (cancellationToken.IsCancellationRequested)
                    {
                        // Archive updates are resumed on the next launch; this
                        // callback must not report an OK/update message after Stop.
                        return;
                    }
                    catch (Exception exception)
                    {
                        // Any other exception is captured and passed to completion, so the
                        // awaiting DoPatch receives it.
                        callbackError = exception;
                    }
                    finally
                    {
                        if (terminal)
                        {
                            if (callbackError != null)
                                completion.TrySetException(callbackError);
                            else
                                completion.TrySetResult(true);
                        }
                    }
                };
                DownloadProgressChangedEventHandler handle_progress = (s, e) =>
                {
                    // Progress callbacks are dropped unless they belong to the current transfer
                    // and its telemetry session is still current.
                    if (e.UserState is not long callbackDownloadId ||
                        callbackDownloadId !=
                        Interlocked.Read(ref downloadTelemetryId) ||
                        !IsCurrentDownloadTelemetry(callbackDownloadId))
                        return;

                    // A negative TotalBytesToReceive means the size is unknown, so it is passed as
                    // null.
                    DownloadTelemetrySnapshot telemetry = ReportDownloadTelemetry(
                        callbackDownloadId,
                        e.BytesReceived,
                        e.TotalBytesToReceive < 0 ? null : e.TotalBytesToReceive);
                    UpdateProgress(e.ProgressPercentage, (float)patch_version_current / patch_version_server * 100, PatchAction.Downloading, callbackDownloadId);
                    // The megabyte figures use integer division; for example, 5,767,168 bytes
                    // shows as 5.
                    UpdateLabels(_LocalizationService.GetValue("Downloading {0} {1}MB/{2}MB ({3}%) @ {4}", patch_full_path, e.BytesReceived / (1024 * 1024), e.TotalBytesToReceive / (1024 * 1024), e.ProgressPercentage, FormatDownloadSpeed(telemetry.BytesPerSecond)), "", PatchAction.Downloading, callbackDownloadId);
                };

                // The handlers are attached once for the whole chain and detached in the finally
                // block below, after the chain ends or fails.
                client.DownloadProgressChanged += handle_progress;
                client.DownloadFileCompleted += handle_completed;
                try
                {
                    stopwatch.Start();
                    downloadTelemetryId = BeginDownloadTelemetry(0, null);
                    cancellationToken.ThrowIfCancellationRequested();
                    client.DownloadFileAsync(
                        new Uri(patch_web_path),
                        patch_full_path,
                        downloadTelemetryId);
                    // Checked again after starting, so a cancellation requested during the start
                    // still cancels this transfer.
                    if (cancellationToken.IsCancellationRequested)
                        client.CancelAsync();

                    // Waits for the whole chain. A cancelled chain still resolves with true, so
                    // the check after the await turns it into OperationCanceledException.
                    await completion.Task.ConfigureAwait(true);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                finally
                {
                    client.DownloadFileCompleted -= handle_completed;
                    client.DownloadProgressChanged -= handle_progress;
                }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The top-level Stop is awaited by the shell so app shutdown
                // cannot race the transfer's temporary-file cleanup.
                throw;
            }
            catch (Exception ex)
            {
                UpdateLabels("Error: " + ex.Message, "Error", PatchAction.Error);
            }
        }

        /// <summary>
        /// Sequential patch loop. It checks versions, then for each missing patch downloads with
        /// retries through DownloadFileResumable and extracts it before moving on.
        /// UpdateDownloadState marks the start and then the outcome: true when complete, null on
        /// error.
        /// </summary>
        private async Task DoPatchResumable(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Marked as downloading before any network call, so the state covers the version
                // check as well.
                UpdateDownloadState(isDownloading: true, isPatchingComplete: false);

                string domain = App.DomainServer;
                string protoType = "https://";
                int patchVersionCurrent = GetPatchVersion();
                int patchVersionServer = -1; // Default

                using HttpClient httpClient = new HttpClient();

                // Step 1: Initial Progress Setup
                UpdateProgress(0, 0, PatchAction.Downloading);
                UpdateLabels(_LocalizationService.GetValue("Checking patch version...", false), "Determining...", PatchAction.Downloading);

                if (patchVersionCurrent == -1)
                {
                    patchVersionCurrent = 0;
                    UpdateLabels(_LocalizationService.GetValue("Invalid patch file, setting to first patch.", false), "Determining...", PatchAction.Downloading);
                }

                // Check Server Version
                try
                {
                    string versionUrl = protoType + domain + "/" + (LanguageMngr.IsTestServer() ? "TestPatchVersion.txt" : "PatchVersion.txt");
                    // GetStringAsync throws on a non-success status. The catch turns that, and any
                    // other failure including cancellation, into -1, and the token check after the
                    // block rethrows if cancellation was the cause.
                    if (!int.TryParse(await httpClient.GetStringAsync(versionUrl, cancellationToken), out patchVersionServer))
                    {
                        protoType = "http://";
                        versionUrl = protoType + domain + "/" + (LanguageMngr.IsTestServer() ? "TestPatchVersion.txt" : "PatchVersion.txt");
                        if (!int.TryParse(await httpClient.GetStringAsync(versionUrl, cancellationToken), out patchVersionServer))
                            patchVersionServer = -1;
                    }
                }
                catch
                {
                    patchVersionServer = -1; // Signal error
                }

                // Step 3: Handle Server Version Error
                cancellationToken.ThrowIfCancellationRequested();
                if (patchVersionServer == -1)
                {
                    // A server version failure shows the error, clears the downloading state and
                    // leaves the patching result unset.
                    await ShowErrorDialog("Error!", _LocalizationService.GetValue("Could not connect to web server! {0}", domain), false).ConfigureAwait(true);
                    UpdateLabels(_LocalizationService.GetValue("Could not connect to web server! {0}", domain), "Failed", PatchAction.Error);
                    UpdateDownloadState(isDownloading: false, isPatchingComplete: null);
                    return;
                }

                // Step 4: Check if Up-to-Date
                if (patchVersionCurrent >= patchVersionServer)
                {
                    // Already current: progress is set to full, the label shows the local version,
                    // and patching is marked complete.
                    UpdateProgress(100, 100, PatchAction.Done);
                    UpdateLabels("", "", PatchAction.Done);
                    UpdatePatchVersionLabel(patchVersionCurrent);
                    UpdateDownloadState(isDownloading: false, isPatchingComplete: true);
                    return;
                }

                // Step 5: Prepare Patch Folder
                string patchFolder = LanguageMngr.IsTestServer() ? "TestPatches" : "Patches";
                if (!Directory.Exists(patchFolder))
                {
                    Directory.CreateDirectory(patchFolder);
                }

                // Step 6: Patch Loop with Resumable Downloads
                while (patchVersionCurrent < patchVersionServer)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // For example, local 3 and server 5 loops twice, fetching patch 4 and then
                    // patch 5. totalPatches is the server version, used as the total in labels.
                    int patchNumber = patchVersionCurrent + 1;
                    int totalPatches = patchVersionServer;

                    string fileName = $"{patchNumber}{LanguageMngr.GetPatchingLanguageExtension()}.rar";
                    string patchFullPath = Path.Combine(patchFolder, fileName);
                    string patchWebPath = $"{protoType}{domain}/{patchFolder}/{fileName}";

                    // Prefers the language-specific archive and falls back to the plain numbered
                    // one when the HEAD probe fails.
                    if (!await URLExistsAsync(patchWebPath))
                    {
                        fileName = $"{patchNumber}.rar";
                        patchFullPath = Path.Combine(patchFolder, fileName);
                        patchWebPath = $"{protoType}{domain}/{patchFolder}/{fileName}";
                    }

                    // Update Labels
                    UpdateLabels(_LocalizationService.GetValue("Starting download: Patch {0} of {1}", patchNumber, totalPatches), "", PatchAction.Downloading);

                    // Step 7: Download Patch File with Resumable Logic and Retries
                    int retryCount = 0;
                    bool success = false;

                    // Up to MaxRetries attempts per patch. Each retry calls DownloadFileResumable
                    // again with the same paths.
                    while (retryCount < MaxRetries && !success)
                    {
                        try
                        {
                            await DownloadFileResumable(patchWebPath, patchFullPath, patchNumber, totalPatches, cancellationToken);
                            success = true; // Mark success if download completes
                        }
                        catch (Exception ex)
                        {
                            // A failure caused by cancellation propagates instead of being counted
                            // as a retry.
                            cancellationToken.ThrowIfCancellationRequested();
                            retryCount++;
                            UpdateLabels($"Patch {patchNumber} failed (Attempt {retryCount}/{MaxRetries}). Retrying...", "", PatchAction.Downloading);
                            // The pause comes before the limit check, so the final failure also
                            // waits two seconds before it is reported.
                            await Task.Delay(2000, cancellationToken); // Wait before retry

                            if (retryCount >= MaxRetries)
                            {
                                string errorMessage = _LocalizationService.GetValue("Download failed after {0} attempts. Stopping patching process. Error: {1}", MaxRetries, ex.Message);
                                await ShowErrorDialog("Error!", errorMessage, false).ConfigureAwait(true);
                                UpdateLabels(errorMessage, "Error", PatchAction.Error);
                                UpdateDownloadState(isDownloading: false, isPatchingComplete: null);
                                return; // Halt patching if all retries fail
                            }
                        }
                    }

                    // Step 8: Extract and Apply Patch
                    cancellationToken.ThrowIfCancellationRequested();
                    UpdateLabels(_LocalizationService.GetValue("Installing patch {0}/{1}", patchNumber, totalPatches), "", PatchAction.Extracting);

                    // A false result stops patching here. Later patches are not attempted, and
                    // this method reports nothing further.
                    bool archiveExtracted = await ExtractAndUpdate(patchFullPath, "./", ++patchVersionCurrent).ConfigureAwait(true);
                    if (!archiveExtracted)
                        return;
                    UpdatePatchVersionLabel(patchVersionCurrent);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Step 9: All Patches Complete
                UpdateLabels("", "", PatchAction.Done);
                UpdateProgress(100, 100, PatchAction.Done);
                UpdateDownloadState(isDownloading: false, isPatchingComplete: true);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                // Stop is the resume signal for archive updates.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error ends patching, showing its message and leaving the patching
                // result unset.
                UpdateLabels("Error: " + ex.Message, "Error", PatchAction.Error);
                UpdateDownloadState(isDownloading: false, isPatchingComplete: null);
            }
        }
    }
}
