/*
 * Reacts to view-model property changes and keeps dependent state in step. Download telemetry
 * stops once the patch action leaves downloading or paused, a valid login group choice is saved
 * for the current game, and a new access profile clears the world-access request form. Small
 * helpers restart chunk updates, reset download flags when the login-server status check fails,
 * and republish world-access state while monitoring is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Patching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvdeVia.ViewModel;

public partial class ApplicationViewModel
{
    private static readonly Uri LegacyCdnBase = new("https://patch.gameserver.example/legacy/");

    partial void OnPatchActionChanged(PatchAction value)
    {
        switch (value)
        {
            case PatchAction.Downloading or PatchAction.Paused:
                break;
            default:
                // Telemetry stops only if the last applied generation still equals the atomically
                // read current counter, so a generation bumped since then keeps it running.
                if (IsDownloadTelemetryVisible && _lastAppliedDownloadTelemetryGeneration == Interlocked.Read(ref _downloadTelemetryGeneration))
                    StopDownloadTelemetry();
                break;
        }
    }

    partial void OnSelectedLoginGroupChanged(string? value)
    {
        // Ignores changes made during a server-list refresh, null values, and names that match no
        // available group (compared case-insensitively), so only real choices are saved.
        if (_refreshingLoginServers || value == null
            || !LoginServers.Any(group => group.IsAvailable
                && string.Equals(group.Name, value, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        OnPropertyChanged(nameof(PlayServerDescription));
        LoginServerStatus = string.Empty;

        if (AppSettings is { } settings)
        {
            // The dictionary is created case-insensitive on first use and keyed by game id, so
            // each game keeps its own group.
            settings.SelectedLoginGroups ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            settings.SelectedLoginGroups[GameProfile.Current.GameId] = value;
            SaveLoginServerPreference();
        }
    }

    partial void OnSelectedAccessProfileChanged(string value)
    {
        // The chained assignment clears name, note and feedback together before the request closes
        // and state is republished.
        WorldAccessRequestName = WorldAccessRequestNote = WorldAccessRequestFeedback = string.Empty;
        IsWorldAccessRequestOpen = false;
        ClearWorldAccessRequestCharacters();
        PublishWorldAccessState();
    }

    private sealed record EasyAntiCheatUpdateState(
        bool HadInstalledBuild,
        EasyAntiCheatFileState Files);
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private void ResumeWorldAccess()
    {
        _initialChunkUpdatePending = false;
        _activeChunkUpdate = RunChunkUpdateAsync(UpdateVerificationMode.ChangedFiles);
        // Both commands re-evaluate CanExecute after the pending flag and the active update
        // change.
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
        RepairGameCommand.NotifyCanExecuteChanged();
    }

    private Task RunActiveGameArchiveUpdateAsync()
        => RunArchiveUpdateAsync(_cancellationTokenSource.Token);

    private void OnLoginServerStatusFailure()
    {
        // Clears every download, pause and archive flag before the login servers are refreshed.
        IsDownloading = false;
        IsPaused = false;
        pauseRequested = false;
        Speed = string.Empty;
        IsArchiveUpdating = false;
        RefreshLoginServers(true);
    }

    private void RefreshWorldAccessAfterServerChange()
    {
        if (_worldAccessMonitoring)
            PublishWorldAccessState();
    }
}
