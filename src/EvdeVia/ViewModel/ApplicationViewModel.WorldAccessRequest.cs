/*
 * Handles the world-access request form and what follows from a change in access. Sending picks
 * the seasonal or regular access service by ViewingSeasonalAccess, turns the returned result into
 * localized feedback and clears the form on success. A second command copies the installation ID
 * to the clipboard. HandleWorldAccessChanged uses the locked notice built here to stop chunk
 * updates once the current profile loses access, then has the launch, repair, resume and update
 * commands re-check whether they can run.
 */
using EvdeVia.Model;
using EvdeVia.Services;
using EvdeVia.Helpers;
using EvdeVia.Patching;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Application = System.Windows.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using System.Runtime.InteropServices;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using ColorConverter = System.Windows.Media.ColorConverter;
using Path = System.IO.Path;
using Image = System.Windows.Controls.Image;
using System.Windows.Controls;
using System.Windows.Threading;

using LauncherAccess = EvdeVia.Patching.LauncherAccess;

namespace EvdeVia.ViewModel;

public partial class ApplicationViewModel
{
    [RelayCommand(CanExecute = nameof(CanSendWorldAccessRequest))]
    private async Task SendWorldAccessRequest()
    {
        // Besides the CanExecute check, a request needs the monitoring cancellation source; when
        // that is null the command returns without sending anything.
        if (!CanSendWorldAccessRequest() || _worldAccessMonitoringCancellation is not { } operationCancellation)
        {
            return;
        }

        var cancellationToken = operationCancellation.Token;
        var selectedCharacter = SelectedWorldAccessRequestCharacter;

        // A selection that is no longer in the character list is dropped, so the request goes out
        // with a null character name and server rather than a stale character.
        if (selectedCharacter is not null && !WorldAccessRequestCharacters.Contains(selectedCharacter))
        {
            selectedCharacter = null;
        }

        IsSubmittingWorldAccessRequest = true;
        WorldAccessRequestFeedback = _LocalizationService.GetValue("Sending request…");

        try
        {
            var result = ViewingSeasonalAccess
                ? await LauncherSeasonalAccess.RequestAccessAsync(
                    WorldAccessRequestName,
                    WorldAccessRequestNote,
                    cancellationToken,
                    selectedCharacter?.CharacterName,
                    selectedCharacter?.Server)
                : await LauncherWorldAccess.RequestAccessAsync(
                    WorldAccessRequestName,
                    WorldAccessRequestNote,
                    cancellationToken,
                    selectedCharacter?.CharacterName,
                    selectedCharacter?.Server);

            // If monitoring was cancelled during the await, the result is discarded and the
            // feedback keeps its sending text; the finally block still clears the submitting flag.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Any result other than the three named values falls to the generic unavailable
            // message.
            WorldAccessRequestFeedback = _LocalizationService.GetValue(result switch
            {
                LauncherAccess.LauncherWorldAccessRequestResult.Sent => "Request sent. Staff will review it.",
                LauncherAccess.LauncherWorldAccessRequestResult.InvalidInput => "Enter a valid name and optional note, then try again.",
                LauncherAccess.LauncherWorldAccessRequestResult.RateLimited => "Too many access requests. Please try again later.",
                _ => "The request service is unavailable. Please try again later."
            });

            if (result == LauncherAccess.LauncherWorldAccessRequestResult.Sent)
            {
                WorldAccessRequestName = string.Empty;
                WorldAccessRequestNote = string.Empty;
                // After a successful send the form is emptied and the first character is selected
                // again; with an empty list FirstOrDefault gives null.
                SelectedWorldAccessRequestCharacter = WorldAccessRequestCharacters.FirstOrDefault();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit path, including the early return on cancellation and the
            // swallowed cancellation exception, so the submitting state is always reset.
            IsSubmittingWorldAccessRequest = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopyWorldInstallationId))]
    private async Task CopyWorldInstallationId()
    {
        if (!CanCopyWorldInstallationId())
        {
            return;
        }

        try
        {
            // Clipboard.SetText can throw ExternalException when the clipboard is held elsewhere;
            // that case is reported in an error dialog instead of propagating.
            System.Windows.Clipboard.SetText(BetaInstallationId);
        }
        catch (ExternalException)
        {
            await ShowErrorDialog(
                _LocalizationService.GetValue("Unable to copy installation ID"),
                _LocalizationService.GetValue("The clipboard is busy. Select and copy the installation ID, or try again."));
        }
    }

    /// <summary>
    ///     Gets the launcher-owned notice shown while a profile lacks an allowed entitlement.
    /// </summary>
    private string WorldAccessLockedMessage
    {
        get
        {
            var currentProfile = GameProfile.Current;
            // The seasonal flag of the current profile decides which world name appears in the
            // notice.
            var worldLabel = currentProfile.IsSeasonal
                ? "Zallavex Seasonal"
                : "Zallavex UE";

            return $"{worldLabel} access is locked. Refresh access in Settings or switch to Zallavex.";
        }
    }

    /// <summary>
    ///     Blocks the Chunk-updates operation when its current profile loses access.
    /// </summary>
    private void HandleWorldAccessChanged()
    {
        if (!UsesChunkUpdates)
        {
            return;
        }

        // Regaining access clears the flag, so a later loss of access blocks the updates again.
        if (GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId))
        {
            _worldAccessBlocked = false;
            return;
        }

        // Once blocked, repeated notifications return here, so the download is not cancelled again
        // and the status is not reset a second time.
        if (_worldAccessBlocked)
        {
            return;
        }

        _worldAccessBlocked = true;
        _chunkUpdateSucceeded = false;
        IsPatchingComplete = false;
        // An update still in progress is cancelled so that it cannot finish for a profile without
        // access.
        if (IsChunkUpdating)
        {
            CancelDownload();
        }
        ChunkStatus = WorldAccessLockedMessage;
        CurrentPatchAction = ChunkStatus;
        // Each of these commands is asked to run its CanExecute check again now that the patch
        // state has changed.
        StartAccountCommand.NotifyCanExecuteChanged();
        RepairGameCommand.NotifyCanExecuteChanged();
        ResumeDownloadCommand.NotifyCanExecuteChanged();
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
    }
}
