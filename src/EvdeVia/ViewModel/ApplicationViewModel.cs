/*
 * Keeps the launcher's state for switching games, running chunk-based updates and repairs, and
 * showing download progress and world access. The observable fields become bindable properties,
 * and their NotifyCanExecuteChangedFor lists re-evaluate the commands whose CanExecute reads them.
 * RepairGame passes the CanUpdateGame gate and runs RunChunkUpdateAsync in VerifyAll mode. That
 * method takes a single admission slot, resets the UI state, runs ChunkUpdateService on the thread
 * pool, then optionally applies a seasonal overlay and installs Easy Anti-Cheat, and finally
 * releases the slot and re-queries the commands. SwitchGame checks access, stops any running
 * update, saves settings and relaunches the launcher executable with the chosen game before
 * shutting down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvdeVia.Helpers;
using EvdeVia.UI.Formatting;
using EvdeVia.UI.Services;
using EvdeVia.Services;
using EvdeVia.Services.Interfaces;
using EvdeVia.Patching;
using EvdeVia.Patching.Seasonal;
using EvdeVia.Model;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.ViewModel
{
  [INotifyPropertyChanged]
  public partial class ApplicationViewModel
    {
        /// <summary>
        /// Task of the chunk run started by RepairGame, kept so the running update can be awaited.
        /// </summary>
        private Task? _activeChunkUpdate;
        /// <summary>
        /// Set only after every step of a run has finished without error; the finally block reads
        /// it to decide whether to leave the launcher in the paused, resumable state.
        /// </summary>
        private bool _chunkUpdateSucceeded;
        /// <summary>
        /// While set, new chunk runs are refused, error dialogs are suppressed and IsPaused stays
        /// false after the run ends. SwitchGame clears it again if the switch fails.
        /// </summary>
        private bool _stoppingChunkUpdate;

        /// <summary>
        /// Raised for the whole switch so that updates, repairs, launching and another switch
        /// cannot start while the launcher is being replaced.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(
            nameof(SwitchGameCommand),
            nameof(CheckForUpdatesCommand),
            nameof(StartAccountCommand),
            nameof(RepairGameCommand))]
        private bool _isSwitchingGame;

        /// <summary>
        /// True from the start of RunChunkUpdateAsync until its finally block; the commands listed
        /// here are re-queried each time it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(
            nameof(RepairGameCommand),
            nameof(StartAccountCommand),
            nameof(PauseDownloadCommand),
            nameof(ResumeDownloadCommand),
            nameof(CheckForUpdatesCommand))]
        private bool _isChunkUpdating;

        [ObservableProperty]
        private string? _chunkStatus = "Checking game installation…";

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PauseDownloadCommand), nameof(ResumeDownloadCommand))]
        private bool _canInterruptChunkUpdate;

        /// <summary>
        /// Admission slot for chunk runs: 0 means free and 1 means taken. It is claimed with
        /// CompareExchange and released with Exchange, so only one caller can enter even if two
        /// commands fire together.
        /// </summary>
        private int _chunkOperationAdmission;
        private string _chunkPhase = string.Empty;
        private long _chunkDownloadTelemetryId;
        /// <summary>
        /// Seeded at the start of a run with a "checking" entry whose counters are all zero, before
        /// any real progress arrives.
        /// </summary>
        private UpdateProgress? _lastChunkProgress;
        private readonly INewsService _newsService;
        private readonly IDialogService _dialogService;
        private readonly LocalizationService _LocalizationService;
        [ObservableProperty]
        private string _launcherTitle;
        [ObservableProperty]
        private string _logoPath;

        [ObservableProperty]
        private ApplicationPage _currentPage;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartAccountCommand))]
        private float _progressPercent;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartAccountCommand))]
        private PatchAction _patchAction;

        [ObservableProperty]
        private string _currentPatchAction = string.Empty;

        [ObservableProperty]
        private string _speed;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DownloadSizeText))]
        private long _downloadedBytes;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DownloadSizeText))]
        private long? _totalDownloadBytes;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DownloadSpeedText))]
        private double _downloadBytesPerSecond;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DownloadEtaText))]
        private TimeSpan? _estimatedDownloadTimeRemaining;

        [ObservableProperty]
        private bool _isDownloadTelemetryVisible;

        private readonly object _downloadTelemetryGate = new();
        private readonly DownloadTelemetryTracker _downloadTelemetry = new();
        private long _downloadTelemetryGeneration;
        private long _lastAppliedDownloadTelemetryGeneration;
        private long _lastAppliedDownloadTelemetrySequence;

        [ObservableProperty]
        private string _currentVersion;

        /// <summary>
        /// Replaced at the start of each chunk run after the previous source is disposed. The catch
        /// filters test this source to tell a user cancellation apart from any other
        /// OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task? _activeArchiveUpdate;
        private volatile bool _stoppingArchiveUpdate;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SwitchGameCommand), nameof(StartAccountCommand), nameof(CheckForUpdatesCommand))]
        private bool _isArchiveUpdating;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PauseDownloadCommand))]
        private bool _isDownloading;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ResumeDownloadCommand))]
        private bool _isPaused;

        [ObservableProperty]
        private bool _isPatchingComplete;

        private const int MaxRetries = 3;
        private const string InstallationCompleteFile = "Launcher/InstallationComplete.txt";
        private const string InstallationPathFile = "Launcher/InstallationPath.txt";
        private const string InstallationFileName = "GameInstallation.rar";

        private const string EasyAntiCheatInstallingStatus = "Installing Easy Anti-Cheat…";
        /// <summary>
        /// Count of one with a maximum of one, so only one holder can enter at a time.
        /// </summary>
        private readonly SemaphoreSlim _easyAntiCheatInstallGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Volatile because the UI thread writes it while the WaitWhilePaused delegate polls it
        /// from the update's thread-pool work.
        /// </summary>
        private volatile bool pauseRequested = false;
        private bool _refreshingLoginServers;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartAccountCommand))]
        private string? _selectedLoginGroup;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowServerSelector))]
        private string _loginServerStatus = "Server status unknown";

        /// <summary>
        /// While set, CanUpdateGame returns false, so neither repair nor update checks can start.
        /// </summary>
        private bool _initialChunkUpdatePending;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand), nameof(StartAccountCommand), nameof(RepairGameCommand), nameof(SwitchGameCommand))]
        private bool _isCheckingForUpdates;

        private CancellationTokenSource _worldAccessMonitoringCancellation;
        private bool _worldAccessMonitoring;
        private int _worldAccessRefreshTicks;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WorldAccessRefreshLabel))]
        [NotifyPropertyChangedFor(nameof(BetaAccessStatus))]
        [NotifyCanExecuteChangedFor(nameof(RefreshWorldAccessCommand))]
        private bool _isRefreshingWorldAccess;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WorldAccessRequestToggleLabel))]
        [NotifyCanExecuteChangedFor(nameof(SendWorldAccessRequestCommand))]
        private bool _isWorldAccessRequestOpen;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanChooseWorldAccessRequestCharacter))]
        [NotifyCanExecuteChangedFor(nameof(ToggleWorldAccessRequestCommand))]
        [NotifyCanExecuteChangedFor(nameof(SendWorldAccessRequestCommand))]
        private bool _isSubmittingWorldAccessRequest;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SendWorldAccessRequestCommand))]
        private string? _worldAccessRequestName;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SendWorldAccessRequestCommand))]
        private string? _worldAccessRequestNote;

        [ObservableProperty]
        private string _worldAccessRequestFeedback = string.Empty;

        [ObservableProperty]
        private IReadOnlyList<WorldAccessRequestCharacterOption> _worldAccessRequestCharacters = Array.Empty<WorldAccessRequestCharacterOption>();

        [ObservableProperty]
        private WorldAccessRequestCharacterOption? _selectedWorldAccessRequestCharacter;

        [ObservableProperty]
        private string? _selectedAccessProfile;

        private bool _worldAccessBlocked;

        public bool UsesChunkUpdates => GameProfile.Current.UsesChunkUpdates;

        public bool SupportsLegacyFeatures => GameProfile.Current.SupportsLegacyFeatures;

        /// <summary>
        /// Constant true, so CanSwitchGame depends only on its remaining conditions.
        /// </summary>
        public bool CanChooseGame => true;

        public bool IsZallavexWorldSelected => GameProfile.Current.GameId == "zallavexworld";

        public bool IsLegacySelected => GameProfile.Current.GameId == "zallavex";

        public bool IsSeasonalSelected => GameProfile.Current.IsSeasonal;

        public bool SupportsEasyLogin => GameProfile.Current.SupportsEasyLogin;

        [RelayCommand(CanExecute = nameof(CanSwitchGame))]
        private async Task SwitchGame(string gameId)
        {
            // Repeats the CanExecute test so that a call made after the state has changed returns
            // without effect.
            if (!CanSwitchGame(gameId)) return;
            IsSwitchingGame = true;
            try
            {
                // Access for this game is refreshed before it is checked. A refused check throws,
                // and the catch block turns it into an error dialog without stopping anything.
                if (gameId == "zallavexworld")
                {
                    await LauncherWorldAccess.RefreshAsync();
                    if (!GameProfile.IsGameAccessAllowed(gameId))
                        throw new InvalidOperationException("ZallavexWorld access is not enabled. Refresh access in Settings after your beta approval.");
                }
                if (gameId == "zallavex-seasonal")
                {
                    await LauncherSeasonalAccess.RefreshAsync();
                    if (!GameProfile.IsGameAccessAllowed(gameId))
                        throw new InvalidOperationException("Seasonal access is not enabled. Refresh access in Settings.");
                }
                // The status text changes only when a download is actually running; the stops
                // below are awaited either way.
                if (IsChunkUpdating || IsArchiveUpdating) CurrentPatchAction = _LocalizationService.GetValue("Stopping the current download to switch games…");
                // Both kinds of update are stopped before settings are saved and the new process
                // is started.
                await StopChunkUpdateAsync();
                await StopArchiveUpdateAsync();
                // Settings and the easy-login stream are written here because Shutdown follows
                // shortly after.
                SettingsViewModel settings = App.GetService<SettingsViewModel>();
                if (settings is not null) await settings.SaveAppSettingsAsync();
                EasyLoginViewModel easyLogin = App.GetService<EasyLoginViewModel>();
                if (easyLogin is not null) await easyLogin.SaveEasyLoginStream();
                // Relaunches the current launcher executable. A null ProcessPath throws into the
                // catch block, which restores the command state.
                ProcessStartInfo startInfo = new(Environment.ProcessPath ?? throw new InvalidOperationException("Unable to locate the launcher executable."))
                {
                    WorkingDirectory = GameProfile.Current.LauncherDirectory,
                    UseShellExecute = false,
                };
                // ArgumentList passes each item as its own argument, for example "--game" and
                // "zallavex-seasonal", so the game id needs no quoting.
                startInfo.ArgumentList.Add("--game");
                startInfo.ArgumentList.Add(gameId);
                // The selection is persisted before the new process is started.
                GameProfile.SaveSelection(gameId);
                using Process process = Process.Start(startInfo)
                    ?? throw new InvalidOperationException("Unable to switch games. Reopen the launcher and try again.");
                // Disposing the Process object at the end of the scope only releases the handle.
                // The started launcher keeps running while this one shuts down.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // These plain fields raise no change notifications, so the commands that read them
                // are re-queried by hand after they are cleared.
                _stoppingChunkUpdate = false;
                _stoppingArchiveUpdate = false;
                IsSwitchingGame = false;
                RepairGameCommand.NotifyCanExecuteChanged();
                ResumeDownloadCommand.NotifyCanExecuteChanged();
                StartAccountCommand.NotifyCanExecuteChanged();
                CheckForUpdatesCommand.NotifyCanExecuteChanged();
                await ShowErrorDialog("Unable to switch games", ex.Message);
            }
        }

        /// <summary>
        /// Example: with the current game "zallavex", a request for "zallavex" is refused. So is an
        /// id that has no entry in AvailableGames or one whose access is not allowed.
        /// </summary>
        private bool CanSwitchGame(string gameId) => CanChooseGame && !IsSwitchingGame && GameProfile.IsGameAccessAllowed(gameId)
            && gameId != GameProfile.Current.GameId && GameProfile.AvailableGames.Any(game => game.GameId == gameId);

        /// <summary>
        /// Every condition must hold. For example, a pending initial chunk update, or a nonzero
        /// admission slot left by a run in progress, disables repair and update checks even when
        /// IsChunkUpdating is false.
        /// </summary>
        private bool CanUpdateGame() => UsesChunkUpdates
            && GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId)
            && !IsChunkUpdating
            && !_stoppingChunkUpdate
            && !IsCheckingForUpdates
            && !_initialChunkUpdatePending
            && !IsSwitchingGame
            && Volatile.Read(ref _chunkOperationAdmission) == 0;

        [RelayCommand(CanExecute = nameof(CanUpdateGame))]
        private async Task RepairGame()
        {
            if (!CanUpdateGame()) return;
            // The task is stored before it is awaited so that other code can observe the running
            // update.
            _activeChunkUpdate = RunChunkUpdateAsync(UpdateVerificationMode.VerifyAll);
            await _activeChunkUpdate;
        }

        private async Task RunChunkUpdateAsync(UpdateVerificationMode verificationMode = UpdateVerificationMode.ChangedFiles)
        {
            // Without access, the locked state is shown and nothing is downloaded.
            if (!GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId))
            {
                HandleWorldAccessChanged();
                return;
            }
            // The return comes before the try, so a refused caller never reaches the finally block
            // that would release a slot held by another run. A nonzero value from CompareExchange
            // means another run has taken the slot.
            if (IsChunkUpdating || _stoppingChunkUpdate || Interlocked.CompareExchange(ref _chunkOperationAdmission, 1, 0) != 0) return;
            try
            {
                // The whole UI state is reset before any work, so leftovers from a failed or
                // paused run do not show through.
                IsChunkUpdating = true;
                CanInterruptChunkUpdate = true;
                IsDownloading = true;
                IsPaused = false;
                IsPatchingComplete = false;
                _chunkUpdateSucceeded = false;
                pauseRequested = false;
                _chunkPhase = string.Empty;
                StopDownloadTelemetry();
                ProgressPercent = 0;
                PatchAction = PatchAction.Downloading;
                ChunkStatus = verificationMode == UpdateVerificationMode.VerifyAll
                    ? "Checking all installed game files…" : "Checking published game version…";
                CurrentPatchAction = ChunkStatus;
                _lastChunkProgress = new UpdateProgress("checking", 0, 0, 0, 0, ChunkStatus);
                // The previous source is disposed here and replaced, giving this run its own
                // token.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                GameProfile profile = GameProfile.Current;
                // Thrown inside the try block, so the message ends up in ChunkStatus and in an
                // error dialog.
                if (profile.IsGameRunning())
                    throw new InvalidOperationException($"Close {profile.DisplayName} before updating or repairing the game, then select Resume download.");
                ChunkProfileConfiguration configuration = profile.LoadChunkConfiguration();
                // A missing executable forces a full verification, whatever mode the caller asked
                // for.
                if (!File.Exists(profile.GameExecutablePath)) { verificationMode = UpdateVerificationMode.VerifyAll; CurrentPatchAction = ChunkStatus = "Checking all installed game files…"; }
                // The Easy Anti-Cheat state is captured before the update, so the install step
                // afterwards can compare it with the updated files.
                EasyAntiCheatUpdateState easyAntiCheatBefore = CaptureEasyAntiCheatUpdateState(profile);
                using HttpClient httpClient = new(new HttpClientHandler { AllowAutoRedirect = false })
                {
                    Timeout = TimeSpan.FromMinutes(5),
                };
                ChunkUpdateService updater = new(httpClient);
                // This pass uses the shared update id and state directory. The seasonal overlay
                // below uses the profile's own ones.
                UpdateOptions options = new()
                {
                    GameId = profile.SharedUpdateGameId,
                    InstallDirectory = profile.GameDirectory,
                    StateDirectory = profile.SharedUpdateStateDirectory,
                    ChannelUri = new Uri(configuration.ChannelUrl, UriKind.Absolute),
                    FallbackChannelUris = configuration.FallbackChannelUris,
                    VerificationMode = verificationMode,
                    MaxParallelDownloads = 32,
                    RequestTimeout = TimeSpan.FromMinutes(5),
                    IsGameRunning = profile.IsGameRunning,
                    UseInstallRootLock = true,
                    WaitWhilePaused = async cancellationToken =>
                    {
                        // Pausing holds the updater inside this loop, which checks the flag every
                        // 150 ms. Task.Delay observes the token, so cancelling still ends a paused
                        // run.
                        while (pauseRequested)
                            await Task.Delay(150, cancellationToken);
                    },
                };
                // Progress<T> captures the synchronization context that is current when it is
                // created, so reports from the thread-pool work are posted back to that context.
                Progress<UpdateProgress> progress = new(ShowChunkProgress);
                CancellationToken token = _cancellationTokenSource.Token;
                // The update runs on the thread pool so the awaiting context stays responsive. The
                // same token is also passed to Task.Run.
                UpdateResult result = await Task.Run(() => updater.UpdateAsync(options, progress, token), token);
                // These checks after the update turn an incomplete result into an error rather
                // than reporting success.
                if (!File.Exists(profile.GameExecutablePath))
                    throw new InvalidOperationException($"{profile.GameExecutable} is still missing after verification. Publish the complete {profile.DisplayName} game directory.");
                if (ChunkUpdateService.HasPendingUpdate(profile.SharedUpdateStateDirectory))
                    throw new InvalidOperationException("The update has unfinished installation work. Select Resume download to recover it.");
                // Access is checked again because it may have been revoked during a long download.
                if (!GameProfile.IsGameAccessAllowed(profile.GameId))
                {
                    HandleWorldAccessChanged();
                    return;
                }
                // The seasonal overlay is a second pass over the same install directory. It always
                // verifies all files and reuses the pause delegate, the progress sink and the
                // token. Compatibility is then validated while the install root lock is held.
                if (profile.IsSeasonal && GameProfile.SeasonalSettings.HasOverlay)
                {
                    var overlayOptions = new UpdateOptions
                    {
                        GameId = profile.GameId,
                        InstallDirectory = profile.GameDirectory,
                        StateDirectory = profile.StateDirectory,
                        ChannelUri = new Uri(GameProfile.SeasonalSettings.ChannelUrl, UriKind.Absolute),
                        VerificationMode = UpdateVerificationMode.VerifyAll,
                        MaxParallelDownloads = 32,
                        IsGameRunning = profile.IsGameRunning,
                        UseInstallRootLock = true,
                        WaitWhilePaused = options.WaitWhilePaused,
                    };
                    await Task.Run(() => updater.UpdateAsync(overlayOptions, progress, token), token);
                    using (InstallRootLock.Acquire(profile.GameDirectory))
                        await SeasonalOverlayPolicy.ValidateInstalledCompatibilityAsync(profile.GameDirectory, profile.StateDirectory, profile.SharedUpdateStateDirectory, token);
                }
                // The Easy Anti-Cheat install comes after all file changes and before success is
                // recorded, so a failure here marks the whole run as failed.
                await InstallEasyAntiCheatAfterUpdateAsync(profile, easyAntiCheatBefore, verificationMode, token);
                _chunkUpdateSucceeded = true;
                IsPatchingComplete = true;
                // The login servers are refreshed only after a successful run.
                RefreshLoginServers(refreshAccounts: true);
                CurrentVersion = result.BuildId;
                ProgressPercent = 100;
                PatchAction = PatchAction.Done;
                ChunkStatus = $"Ready to play. Downloaded {TransferDisplay.FormatBytes(result.DownloadedBytes)}; reused {TransferDisplay.FormatBytes(result.ReusedBytes)}.";
                CurrentPatchAction = "Ready to play";
                // For seasonal profiles, a non-empty login server status replaces the ready
                // message.
                if (profile.IsSeasonal && !string.IsNullOrEmpty(LoginServerStatus)) CurrentPatchAction = ChunkStatus = LoginServerStatus;
            }
            catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                ChunkStatus = "Update cancelled. Verified downloads are kept. Select Resume download to continue.";
                CurrentPatchAction = "Update cancelled — resume to continue";
                PatchAction = PatchAction.Error;
            }
            catch (OperationCanceledException)
            {
                ChunkStatus = "The update server took too long to respond. Verified downloads are kept. Select Resume download to try again.";
                CurrentPatchAction = "Connection timed out — resume to retry";
                PatchAction = PatchAction.Error;
                // No dialog appears while a stop is in progress. The dialog takes the run's token.
                if (!_stoppingChunkUpdate) await ShowErrorDialog("Update failed", ChunkStatus, false, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // The exception message becomes the visible status. The dialog adds a prompt to
                // resume.
                ChunkStatus = ex.Message;
                CurrentPatchAction = "Update failed — resume to retry";
                PatchAction = PatchAction.Error;
                if (!_stoppingChunkUpdate)
                    await ShowErrorDialog("Update failed", $"{ex.Message}\n\nSelect Resume download to try again.", false, _cancellationTokenSource.Token);
            }
            finally
            {
                try
                {
                    StopDownloadTelemetry();
                    Speed = string.Empty;
                    IsDownloading = false;
                    // Leaves a failed run paused so resuming is offered. Examples: a failure gives
                    // true; success gives false; a failure during a stop gives false.
                    IsPaused = !_chunkUpdateSucceeded && !_stoppingChunkUpdate;
                    pauseRequested = false;
                    IsChunkUpdating = false;
                    CanInterruptChunkUpdate = false;
                    // Even after success, losing access by this point shows the locked message and
                    // clears the success flag.
                    if (!GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId))
                    {
                        _chunkUpdateSucceeded = false;
                        IsPatchingComplete = false;
                        CurrentPatchAction = ChunkStatus = WorldAccessLockedMessage;
                        PatchAction = PatchAction.Error;
                    }
                }
                finally
                {
                    // Runs even if the reset above throws, so the admission slot is always
                    // released. The commands are re-queried because this field raises no change
                    // notification.
                    Interlocked.Exchange(ref _chunkOperationAdmission, 0);
                    CheckForUpdatesCommand.NotifyCanExecuteChanged();
                    RepairGameCommand.NotifyCanExecuteChanged();
                    ResumeDownloadCommand.NotifyCanExecuteChanged();
                    StartAccountCommand.NotifyCanExecuteChanged();
                }
            }
        }
    }
}
