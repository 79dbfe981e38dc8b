/*
 * Handles four jobs for the launcher's main view model: installing the anti-cheat service before
 * launch, building the login server list and its selection, starting an update check, and watching
 * beta access for the UE and Seasonal editions. RefreshLoginServers reads the groups from
 * ServerConfiguration, merges them into the bound LoginServers collection, picks a selection and
 * saves a default. CheckForUpdates sends the check to either a chunk update or an archive update.
 * Access monitoring listens to both access objects' Changed events and a 15 second dispatcher
 * timer, and each path ends in PublishWorldAccessState. The shared _worldAccessMonitoring flag,
 * set by InitializeWorldAccessMonitoring and cleared by StopWorldAccessMonitoring, controls the
 * handlers and commands.
 */
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Patching;
using EvdeVia.Patching.LauncherAccess;
using EvdeVia.Services;
using EvdeVia.View.Controls;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EvdeVia.ViewModel
{
    public partial class ApplicationViewModel
    {
        /// <summary>
        /// Installs or updates the anti-cheat service, but never as a first install, and only after
        /// a plan says work is needed. The gate lets one caller run at a time. It is awaited before
        /// the try, so the finally only releases a gate that was actually acquired.
        /// </summary>
        internal async Task EnsureEasyAntiCheatServiceAsync(
            GameProfile profile,
            EasyAntiCheatInstallation installation)
        {
            var installer = new EasyAntiCheatServiceInstaller(new WindowsEasyAntiCheatSystem(profile.LauncherDirectory));
            var installingStatus = _LocalizationService.GetValue(EasyAntiCheatInstallingStatus);
            await _easyAntiCheatInstallGate.WaitAsync();
            // Captured after the gate is acquired, so it holds the status that was current when
            // this caller's turn began.
            var previousStatus = CurrentPatchAction;
            try
            {
                // The synchronous planning call runs on the thread pool, so the caller is not
                // blocked. A null plan means nothing needs installing, and the status is left
                // unchanged.
                var installPlan = await Task.Run(() => installer.PlanInstall(installation, allowFirstInstall: false));
                if (installPlan is null)
                {
                    return;
                }

                CurrentPatchAction = installingStatus;
                // No cancellation is passed, so once started the install runs until the installer
                // finishes or throws.
                await installer.InstallAsync(installPlan, CancellationToken.None);
            }
            catch (EasyAntiCheatException error)
            {
                // Turns a typed failure into an InvalidOperationException whose message is the
                // localized failure text plus launch advice. Profiles that use chunk updates also
                // get the repair hint. The original exception is kept as the inner exception.
                var launchDisposition = profile.UsesChunkUpdates
                    ? "Easy Anti-Cheat is required to play. Start the game again to retry. If the problem continues, select 'Repair game' in Settings."
                    : "Easy Anti-Cheat is required to play. Start the game again to retry.";
                throw new InvalidOperationException(
                    DescribeEasyAntiCheatFailure(error) + "\n\n" + _LocalizationService.GetValue(launchDisposition),
                    error);
            }
            finally
            {
                // The previous status is restored only if the installing text is still shown, so a
                // status that other code set meanwhile is not overwritten.
                if (CurrentPatchAction == installingStatus) CurrentPatchAction = previousStatus;
                _easyAntiCheatInstallGate.Release();
            }
        }

        /// <summary>
        /// Maps each failure kind to a localized message. A missing exit code is shown as -1. The
        /// timeout is shown in whole minutes, cut down, so a 90 second policy would read as 1.
        /// Unknown kinds show the inner exception's message, or the exception's own message when
        /// there is no inner one.
        /// </summary>
        private string DescribeEasyAntiCheatFailure(EasyAntiCheatException error) => error.Failure switch
        {
            EasyAntiCheatFailure.Cancelled => _LocalizationService.GetValue("The Windows permission prompt for the Easy Anti-Cheat installation was cancelled."),
            EasyAntiCheatFailure.InstallerFailed => _LocalizationService.GetValue("The Easy Anti-Cheat installation failed with exit code {0}.", error.ExitCode ?? -1),
            EasyAntiCheatFailure.TimedOut => _LocalizationService.GetValue("The Easy Anti-Cheat installation did not finish within {0} minutes.", (int)EasyAntiCheatPolicy.InstallTimeout.TotalMinutes),
            EasyAntiCheatFailure.MissingInstaller => _LocalizationService.GetValue("The Easy Anti-Cheat installer in the game folder is missing or cannot be read."),
            EasyAntiCheatFailure.InvalidSettings => _LocalizationService.GetValue("The Easy Anti-Cheat settings in the game folder are missing or invalid."),
            _ => _LocalizationService.GetValue("The Easy Anti-Cheat installer could not be started: {0}", error.InnerException?.Message ?? error.Message)
        };

        /// <summary>
        /// The bound collection is never replaced. Its contents change only through
        /// UpdateLoginServerOptions.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LoginServerOption> LoginServers { get; } = new();
        /// <summary>
        /// Hidden for seasonal profiles and for profiles that pick the server in the game.
        /// Otherwise it shows when a status message exists or when the number of available servers
        /// is not exactly one. For example, one available server and an empty status hides it,
        /// while zero or two shows it. Unavailable placeholder entries are not counted.
        /// </summary>
        public bool ShowServerSelector => !GameProfile.Current.IsSeasonal &&
                                          !GameProfile.Current.UsesNativeServerSelection &&
                                          (!String.IsNullOrEmpty(LoginServerStatus) ||
                                           LoginServers.Count(group => group.IsAvailable) != 1);

        public string PlayServerDescription =>
            GameProfile.Current.UsesNativeServerSelection
                ? "Choose your server inside the game."
                : "Selected Server: " + (SelectedLoginGroup ?? "No server selected");

        /// <summary>
        /// When called off the UI thread, the refresh is queued with BeginInvoke and this call
        /// returns before it runs. The refreshAccounts argument is carried along. On the UI thread,
        /// the flag drops nested calls made while a refresh is in progress.
        /// </summary>
        public void RefreshLoginServers(bool refreshAccounts = true)
        {
            if (Application.Current is { } application &&
                !application.Dispatcher.CheckAccess())
            {
                application.Dispatcher.BeginInvoke(new Action(() => RefreshLoginServers(refreshAccounts)));
                return;
            }

            if (_refreshingLoginServers)
            {
                return;
            }

            _refreshingLoginServers = true;
            try
            {
                // The live selection comes first, then the per-game choice stored in settings. A
                // seasonal profile always uses its fixed group instead.
                var savedGroup = SelectedLoginGroup ?? AppSettings?.SelectedLoginGroups
                    ?.GetValueOrDefault(GameProfile.Current.GameId);
                if (GameProfile.Current.IsSeasonal)
                {
                    savedGroup = GameProfile.SeasonalLoginGroup;
                }

                // The groups are used even when the call reports failure. The error text is
                // applied to the status further down.
                var availableGroups = ServerConfiguration.TryGetAvailableLoginGroups(out var groups, out var groupsError);
                var matchingGroup = groups.FirstOrDefault(group =>
                    String.Equals(group.Name, savedGroup, StringComparison.OrdinalIgnoreCase));
                // A saved group that is missing from the list is added back as a placeholder
                // marked unavailable, so the selector can still show it. For example, a saved "X"
                // that is no longer offered becomes an extra "X (unavailable)" entry.
                var savedGroupIsUnavailable = savedGroup is not null && matchingGroup is null;
                var options = savedGroupIsUnavailable
                    ? groups.Append(new LoginServerOption(savedGroup!, savedGroup + " (unavailable)", isAvailable: false)).ToArray()
                    : groups;
                // With no saved group, the first group is chosen, or null if the list is empty. A
                // matching saved group takes the list's spelling of the name. A saved group with
                // no match keeps the saved name, which points at the placeholder.
                var selectedGroup = savedGroup is null
                    ? groups.FirstOrDefault()?.Name
                    : matchingGroup?.Name ?? savedGroup;

                // The observable collection is updated in place so its identity is preserved.
                if (UpdateLoginServerOptions(options) && SelectedLoginGroup == selectedGroup)
                {
                    // The contents changed but the selection did not; notify so bound selectors re-evaluate.
                    OnPropertyChanged(nameof(SelectedLoginGroup));
                }
                else
                {
                    // Also the path when the contents were unchanged, or when the selection itself
                    // differs.
                    SelectedLoginGroup = selectedGroup;
                }

                // A load error takes precedence over the "no longer available" message. An empty
                // string means no status, which ShowServerSelector relies on.
                LoginServerStatus = !availableGroups ? groupsError : savedGroupIsUnavailable
                    ? "The selected server is no longer available. Choose another server." : String.Empty;
                // The default is saved only when nothing was saved before and a group was actually
                // chosen. A missing dictionary is created case-insensitive, matching how names are
                // compared above.
                if (savedGroup is null && SelectedLoginGroup is not null && AppSettings is not null)
                {
                    AppSettings.SelectedLoginGroups ??= new(StringComparer.OrdinalIgnoreCase);
                    AppSettings.SelectedLoginGroups[GameProfile.Current.GameId] = SelectedLoginGroup;
                    SaveLoginServerPreference();
                }

                // These properties are derived from the collection and the status, so they are
                // raised by hand once both are final.
                OnPropertyChanged(nameof(ShowServerSelector));
                OnPropertyChanged(nameof(PlayServerDescription));
                StartAccountCommand.NotifyCanExecuteChanged();
            }
            finally
            {
                _refreshingLoginServers = false;
            }

            // Runs after the finally has cleared the guard.
            if (refreshAccounts)
            {
                App.GetService<EasyLoginViewModel>()?.RefreshServerOptions();
            }
        }

        /// <summary>
        /// Updates the bound observable collection in place, preserving its identity.
        /// Returns true when the collection contents were changed.
        /// </summary>
        private bool UpdateLoginServerOptions(IReadOnlyList<LoginServerOption> options)
        {
            // After the loop, the first options.Count items equal options in order, and any
            // leftovers sit at the end and are trimmed. Each index is filled by inserting the
            // option or moving its existing copy there, and earlier positions are already correct.
            // Example: current [C-less A,B,C] to target [C,A] moves C from 2 to 0, giving [C,A,B];
            // A is already at 1; then B is removed.
            if (LoginServers.SequenceEqual(options))
            {
                return false;
            }

            for (var index = 0; index < options.Count; index++)
            {
                var existingIndex = LoginServers.IndexOf(options[index]);
                if (existingIndex < 0)
                {
                    LoginServers.Insert(index, options[index]);
                }
                else if (existingIndex != index)
                {
                    LoginServers.Move(existingIndex, index);
                }
            }

            while (LoginServers.Count > options.Count)
            {
                LoginServers.RemoveAt(LoginServers.Count - 1);
            }

            return true;
        }

        /// <summary>
        /// An exception thrown by the save call becomes a status message instead of leaving
        /// RefreshLoginServers.
        /// </summary>
        private void SaveLoginServerPreference()
        {
            try
            {
                App.GetService<SettingsViewModel>()?.SaveAppSettingsAsync();
            }
            catch
            {
                LoginServerStatus = "The server is selected, but its preference could not be saved.";
            }
        }

        /// <summary>
        /// Needs a patched game, and then either in-game server selection or an available server
        /// whose name matches the given group case-insensitively. A null group falls back to the
        /// current selection. Placeholder entries are never available, so they never qualify.
        /// </summary>
        private bool CanStartSelectedGame(string loginGroup)
        {
            return IsPatched() && (GameProfile.Current.UsesNativeServerSelection ||
                                   LoginServers.Any(group => group.IsAvailable &&
                                                             String.Equals(group.Name, loginGroup ?? SelectedLoginGroup, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Every busy state of the update paths blocks a new check. The admission counter is read
        /// with Volatile.Read so that a value written on another thread is seen.
        /// </summary>
        private bool CanCheckForUpdates() =>
            GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId) &&
            !IsCheckingForUpdates &&
            !_initialChunkUpdatePending &&
            !IsArchiveUpdating &&
            !IsChunkUpdating &&
            !IsSwitchingGame &&
            !_stoppingArchiveUpdate &&
            // Do not launch a second updater while a stopped chunk update has not yet completed.
            !_stoppingChunkUpdate &&
            Volatile.Read(ref _chunkOperationAdmission) == 0;

        /// <summary>
        /// The guard is checked again inside the command, because the state can change after
        /// CanExecute was last evaluated.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
        private async Task CheckForUpdates()
        {
            if (!CanCheckForUpdates())
            {
                return;
            }

            IsCheckingForUpdates = true;
            try
            {
                var profile = GameProfile.Current;
                // An update check is refused while the game process is running.
                if (profile.IsGameRunning())
                {
                    await ShowErrorDialog(
                        _LocalizationService.GetValue("Game is running"),
                        _LocalizationService.GetValue("Close {0} before checking for updates.", profile.DisplayName));
                    return;
                }

                // The task is stored before it is awaited, so other code can observe the running
                // chunk update. The early return still reaches the finally that clears
                // IsCheckingForUpdates.
                if (UsesChunkUpdates)
                {
                    _activeChunkUpdate = RunChunkUpdateAsync(UpdateVerificationMode.ChangedFiles);
                    await _activeChunkUpdate;
                    return;
                }

                // The archive path replaces the token source, disposing the old one first, and
                // resets the pause and completion flags before any progress is reported.
                StopDownloadTelemetry();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = _cancellationTokenSource.Token;
                pauseRequested = false;
                IsPaused = false;
                IsPatchingComplete = false;
                // Set before the update starts, which also makes CanCheckForUpdates false for as
                // long as the archive update runs.
                IsArchiveUpdating = true;

                UpdateProgress(0, 0, PatchAction.Downloading);
                UpdateLabels(
                    _LocalizationService.GetValue("Checking patch version..."),
                    String.Empty,
                    PatchAction.Downloading);
                // The token is captured in a local, so later replacement of the shared token
                // source does not affect this run. The task is stored for other code to await.
                _activeArchiveUpdate = Task.Run(() => RunArchiveUpdateAsync(cancellationToken));
                await _activeArchiveUpdate;
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }

        public IReadOnlyList<AccessProfileOption> AccessProfiles { get; } = AccessProfileOption.All;
        /// <summary>
        /// The selected profile key decides which edition's access object the beta-access
        /// properties read from.
        /// </summary>
        private bool ViewingSeasonalAccess => SelectedAccessProfile == "zallavex-seasonal";
        public string BetaAccessTitle => ViewingSeasonalAccess ? "Zallavex Seasonal beta access" : "Zallavex UE beta access";
        private string ViewedAccessStatus => ViewingSeasonalAccess ? LauncherSeasonalAccess.Status : LauncherWorldAccess.Status;
        private bool ViewedAccessCanRequest => ViewingSeasonalAccess
            ? LauncherSeasonalAccess.CanRequestAccess
            : LauncherWorldAccess.CanRequestAccess;
        /// <summary>
        /// A constant, so the access settings are shown whatever the access state.
        /// </summary>
        public bool ShowWorldAccessSettings => true;
        /// <summary>
        /// A choice stays visible while its edition is selected, even if the access object would
        /// hide its button.
        /// </summary>
        public bool ShowWorldChoice => LauncherWorldAccess.ShowWorldButton || IsZallavexWorldSelected;
        public bool ShowSeasonalChoice => LauncherSeasonalAccess.ShowWorldButton || IsSeasonalSelected;
        public bool ShowWorldSelector => ShowWorldChoice || ShowSeasonalChoice;
        public bool IsSeasonalAccessAllowed => LauncherSeasonalAccess.IsWorldAllowed;
        public bool IsWorldAccessAllowed => LauncherWorldAccess.IsWorldAllowed;
        public string WorldSwitchLabel => LauncherWorldAccess.IsWorldAllowed
            ? "Zallavex UE"
            : _LocalizationService.GetValue("Zallavex UE · Locked");
        /// <summary>
        /// An ID counts as known only when it is exactly 32 characters long. For example, with the
        /// seasonal view and an empty seasonal ID, the UE ID is shown instead.
        /// </summary>
        public string BetaInstallationId
        {
            // Prefer the viewed edition's identity and fall back to the other edition's while it is not yet known.
            get => ViewingSeasonalAccess
                ? (LauncherSeasonalAccess.InstallationId.Length == 32 ? LauncherSeasonalAccess.InstallationId
                    : LauncherWorldAccess.InstallationId)
                : (LauncherWorldAccess.InstallationId.Length == 32 ? LauncherWorldAccess.InstallationId
                    : LauncherSeasonalAccess.InstallationId);
        }
        public DateTimeOffset? WorldAccessExpiresAtUtc => ViewingSeasonalAccess ? LauncherSeasonalAccess.ExpiresAtUtc : LauncherWorldAccess.ExpiresAtUtc;
        /// <summary>
        /// Empty when there is no expiry or it has already passed. Otherwise the time is shown in
        /// local time with the general short date and time format.
        /// </summary>
        public string BetaAccessLeaseExpiry
        {
            get
            {
                var expiresAtUtc = WorldAccessExpiresAtUtc;
                return expiresAtUtc is { } expiry && expiry > DateTimeOffset.UtcNow
                    ? _LocalizationService.GetValue("Access checked until {0}", expiry.ToLocalTime().ToString("g"))
                    : string.Empty;
            }
        }
        public string WorldAccessRefreshLabel => _LocalizationService.GetValue(IsRefreshingWorldAccess ? "Checking…" : "Refresh access");
        public string WorldAccessRequestToggleLabel => _LocalizationService.GetValue(IsWorldAccessRequestOpen ? "Hide request form" : "Request access");
        public bool CanChooseWorldAccessRequestCharacter => !IsSubmittingWorldAccessRequest;
        /// <summary>
        /// Status codes map to messages worded for the UE edition. The text is localized first, and
        /// the edition name is then swapped for the seasonal view, so the swap only works where the
        /// translation keeps the name as written. Unknown or unchecked codes show a checking or
        /// not-checked message, depending on the refresh flag.
        /// </summary>
        public string BetaAccessStatus => _LocalizationService.GetValue(ViewedAccessStatus switch
        {
            "allowed" => "Zallavex UE access granted.",
            "disabled" => "Zallavex UE is not available yet.",
            "denied" => "Zallavex UE beta access has not been granted for this installation.",
            "update-required" => "Update this launcher before using Zallavex UE.",
            "expired" => "Zallavex UE access expired. Refresh to check again.",
            "unavailable" => "Zallavex UE access is unavailable. Zallavex remains available.",
            _ => IsRefreshingWorldAccess ? "Checking Zallavex UE access…" : "Zallavex UE access has not been checked."
        }).Replace("Zallavex UE", ViewingSeasonalAccess ? "Zallavex Seasonal" : "Zallavex UE", StringComparison.Ordinal);

        /// <summary>
        /// Does nothing if monitoring is already on or there is no WPF application. The flag is set
        /// before the events are subscribed, so the handlers do not drop early events. The final
        /// publish pushes the initial state to the bindings.
        /// </summary>
        public void InitializeWorldAccessMonitoring()
        {
            if (_worldAccessMonitoring || Application.Current is not { } application)
            {
                return;
            }
            if (GameProfile.Current.IsSeasonal)
            {
                SelectedAccessProfile = "zallavex-seasonal";
            }
            _worldAccessDispatcher = application.Dispatcher;
            _worldAccessMonitoringCancellation = new CancellationTokenSource();
            _worldAccessRefreshTicks = 0;
            _worldAccessMonitoring = true;
            LauncherWorldAccess.Changed += WorldAccessOnChanged;
            LauncherSeasonalAccess.Changed += WorldAccessOnChanged;
            // The timer runs at Background priority on the application's dispatcher, so its ticks
            // arrive on the UI thread.
            _worldAccessTimer = new DispatcherTimer(DispatcherPriority.Background, application.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _worldAccessTimer.Tick += WorldAccessTimerOnTick;
            _worldAccessTimer.Start();
            PublishWorldAccessState();
        }

        /// <summary>
        /// The flag is cleared first, so queued dispatcher callbacks and pending ticks do nothing.
        /// Cancelling the token stops refreshes that are in flight, and the request form is emptied
        /// so it reopens fresh.
        /// </summary>
        public void StopWorldAccessMonitoring()
        {
            _worldAccessMonitoring = false;
            LauncherWorldAccess.Changed -= WorldAccessOnChanged;
            LauncherSeasonalAccess.Changed -= WorldAccessOnChanged;
            if (_worldAccessTimer is not null)
            {
                _worldAccessTimer.Stop();
                _worldAccessTimer.Tick -= WorldAccessTimerOnTick;
                _worldAccessTimer = null;
            }
            _worldAccessMonitoringCancellation?.Cancel();
            _worldAccessMonitoringCancellation?.Dispose();
            _worldAccessMonitoringCancellation = null;
            WorldAccessRequestName = string.Empty;
            WorldAccessRequestNote = string.Empty;
            ClearWorldAccessRequestCharacters();
            ToggleWorldAccessRequestCommand.NotifyCanExecuteChanged();
            SendWorldAccessRequestCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Each tick rechecks expiry on both editions and republishes the state.
        /// </summary>
        private void WorldAccessTimerOnTick(object? sender, EventArgs e)
        {
            if (!_worldAccessMonitoring)
            {
                return;
            }
            // Expiry is local and cheap so the user loses Beta access exactly when the lease ends.
            LauncherWorldAccess.RecheckExpiry();
            LauncherSeasonalAccess.RecheckExpiry();
            PublishWorldAccessState();
            // Refresh from the service about every two minutes.
            if (++_worldAccessRefreshTicks >= 8)
            {
                // With 15 second ticks, eight ticks make 120 seconds between service refreshes.
                // The counter is reset to zero whenever monitoring starts.
                _worldAccessRefreshTicks = 0;
                RefreshWorldAccess();
            }
        }

        /// <summary>
        /// Changed can be raised off the UI thread, so those calls are queued onto the dispatcher,
        /// unless it is shutting down. The flag is checked again inside the callback, because
        /// monitoring may stop before the callback runs.
        /// </summary>
        private void WorldAccessOnChanged(object? sender, EventArgs e)
        {
            if (!_worldAccessMonitoring)
            {
                return;
            }
            if (_worldAccessDispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                if (!dispatcher.HasShutdownStarted)
                {
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_worldAccessMonitoring) PublishWorldAccessState();
                    }));
                }
                return;
            }
            PublishWorldAccessState();
        }

        /// <summary>
        /// Raises every derived access property and re-evaluates each command whose availability
        /// depends on access, then passes control to HandleWorldAccessChanged.
        /// </summary>
        private void PublishWorldAccessState()
        {
            OnPropertyChanged(nameof(ShowWorldSelector));
            OnPropertyChanged(nameof(ShowWorldChoice));
            OnPropertyChanged(nameof(ShowSeasonalChoice));
            OnPropertyChanged(nameof(IsSeasonalAccessAllowed));
            OnPropertyChanged(nameof(BetaAccessTitle));
            OnPropertyChanged(nameof(IsWorldAccessAllowed));
            OnPropertyChanged(nameof(WorldSwitchLabel));
            OnPropertyChanged(nameof(BetaInstallationId));
            OnPropertyChanged(nameof(BetaAccessStatus));
            OnPropertyChanged(nameof(BetaAccessLeaseExpiry));
            OnPropertyChanged(nameof(WorldAccessExpiresAtUtc));
            SwitchGameCommand.NotifyCanExecuteChanged();
            StartAccountCommand.NotifyCanExecuteChanged();
            RepairGameCommand.NotifyCanExecuteChanged();
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
            ResumeDownloadCommand.NotifyCanExecuteChanged();
            CopyWorldInstallationIdCommand.NotifyCanExecuteChanged();
            RefreshWorldAccessCommand.NotifyCanExecuteChanged();
            ToggleWorldAccessRequestCommand.NotifyCanExecuteChanged();
            SendWorldAccessRequestCommand.NotifyCanExecuteChanged();
            HandleWorldAccessChanged();
        }

        /// <summary>
        /// Blocks overlapping refreshes, and blocks all refreshes once monitoring has stopped.
        /// </summary>
        private bool CanRefreshWorldAccess() => !IsRefreshingWorldAccess && _worldAccessMonitoring;

        [RelayCommand(CanExecute = nameof(CanRefreshWorldAccess))]
        private async Task RefreshWorldAccess()
        {
            if (!CanRefreshWorldAccess())
            {
                return;
            }
            IsRefreshingWorldAccess = true;
            try
            {
                // Both editions refresh in parallel under the monitoring token, so
                // StopWorldAccessMonitoring can cancel them. CancellationToken.None is used when
                // no token source exists.
                await Task.WhenAll(
                    LauncherWorldAccess.RefreshAsync(_worldAccessMonitoringCancellation?.Token ?? CancellationToken.None),
                    LauncherSeasonalAccess.RefreshAsync(_worldAccessMonitoringCancellation?.Token ?? CancellationToken.None));
            }
            finally
            {
                // The flag is cleared even if a refresh throws. The state is republished only
                // while monitoring is still on.
                IsRefreshingWorldAccess = false;
                if (_worldAccessMonitoring) PublishWorldAccessState();
            }
        }

        /// <summary>
        /// Copying is allowed only once the displayed ID is a known, 32-character value.
        /// </summary>
        private bool CanCopyWorldInstallationId() => BetaInstallationId.Length == 32;

        /// <summary>
        /// An open form can always be closed, even after requesting is no longer allowed. Nothing
        /// changes while a submission is running.
        /// </summary>
        private bool CanToggleWorldAccessRequest()
        {
            if (!_worldAccessMonitoring)
                return false;
            return (IsWorldAccessRequestOpen || ViewedAccessCanRequest) && !IsSubmittingWorldAccessRequest;
        }

        [RelayCommand(CanExecute = nameof(CanToggleWorldAccessRequest))]
        private void ToggleWorldAccessRequest()
        {
            if (!CanToggleWorldAccessRequest())
            {
                return;
            }
            // Closing drops the character snapshot. Opening takes a fresh snapshot and selects
            // index 0, which always exists because the snapshot starts with the "None" entry.
            if (IsWorldAccessRequestOpen)
            {
                IsWorldAccessRequestOpen = false;
                ClearWorldAccessRequestCharacters();
                return;
            }
            WorldAccessRequestCharacters = SnapshotWorldAccessRequestCharacters();
            SelectedWorldAccessRequestCharacter = WorldAccessRequestCharacters[0];
            IsWorldAccessRequestOpen = true;
        }

        // Snapshot the known account characters when the inline form opens; character credentials
        // are never read by this flow.
        private IReadOnlyList<WorldAccessRequestCharacterOption> SnapshotWorldAccessRequestCharacters()
        {
            // The "None" entry has no name and no server, and it is always first.
            var options = new List<WorldAccessRequestCharacterOption>
            {
                new(_LocalizationService.GetValue("None"), null, null)
            };
            // Without easy login or an account list, only the "None" entry is offered.
            if (!GameProfile.Current.SupportsEasyLogin ||
                App.GetService<EasyLoginViewModel>()?.AccountsListView?.SourceCollection is not System.Collections.IEnumerable models)
            {
                return options.AsReadOnly();
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var model in models.OfType<EasyLoginModel>())
            {
                var characters = model.Characters;
                if (characters is null)
                {
                    continue;
                }
                var server = model.ServerDisplayName;
                // Each account's three character slots are trimmed. Empty slots, and names the
                // request client rejects for that server, are skipped.
                foreach (var raw in new[] { characters.Left, characters.Middle, characters.Right })
                {
                    var name = raw?.Trim();
                    if (name is null ||
                        !LauncherWorldAccessRequestClient.IsValidCharacterSelection(name, server))
                    {
                        continue;
                    }
                    var label = name + " · " + server;
                    // Labels are deduplicated case-insensitively, so the same character and server
                    // listed under two accounts appears only once.
                    if (seen.Add(label))
                    {
                        options.Add(new WorldAccessRequestCharacterOption(
                            label,
                            name,
                            server));
                    }
                }
            }
            return options.AsReadOnly();
        }

        private void ClearWorldAccessRequestCharacters()
        {
            SelectedWorldAccessRequestCharacter = null;
            WorldAccessRequestCharacters = Array.Empty<WorldAccessRequestCharacterOption>();
        }

        /// <summary>
        /// Sending also checks that requesting is allowed right now, because toggling alone passes
        /// whenever the form is open. The name and note must pass the client's form check.
        /// </summary>
        private bool CanSendWorldAccessRequest() =>
            CanToggleWorldAccessRequest() &&
            ViewedAccessCanRequest &&
            IsWorldAccessRequestOpen &&
            LauncherWorldAccessRequestClient.IsValidForm(
                WorldAccessRequestName,
                WorldAccessRequestNote);
    }
}
