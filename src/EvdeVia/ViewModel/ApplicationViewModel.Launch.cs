/*
 * Starts the game for the current install profile and reports any failure to the user in a dialog.
 * A launch first claims `_chunkOperationAdmission` by atomically moving it from 0 to 2, and
 * refuses if the field is already nonzero or the launcher is stopping. It then checks the install
 * and this profile's rules, holds an install-directory lock, builds the process start info, and
 * starts the game. Every exception after the claim is shown to the user, and the finally block
 * resets the admission to 0 and refreshes the update, repair, resume and account commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Net.Http;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Patching;
using EvdeVia.Patching.Seasonal;
using EvdeVia.UI.Controls.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Task = System.Threading.Tasks.Task;

namespace EvdeVia.ViewModel;

public partial class ApplicationViewModel
{
    /// <summary>
    /// Does nothing unless chunk updates are in use. Validation failures become status text and an
    /// error dialog rather than exceptions to the caller.
    /// </summary>
    private async Task LaunchGameAsync(bool easyLogin, string? loginGroup, EasyLoginModel? model)
    {
        if (!UsesChunkUpdates)
            return;

        // When `_stoppingChunkUpdate` is true, the CompareExchange is skipped by short-circuit, so
        // nothing is claimed. This early return sits outside the try, so the finally never resets
        // an admission this call did not take.
        if (_stoppingChunkUpdate ||
            Interlocked.CompareExchange(ref _chunkOperationAdmission, 2, 0) != 0)
        {
            // Only Easy Login explains the refusal; a plain launch returns silently.
            if (easyLogin)
            {
                await ShowErrorDialog(
                    "Unable to start game",
                    _stoppingChunkUpdate
                        ? "The launcher is closing. Reopen it before starting the game."
                        : "Wait for the current game launch or update to finish, then try Easy Login again.");
            }
            return;
        }

        try
        {
            // Commands re-read their availability now that the admission is held, so update
            // actions can disable during the launch.
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
            // Stopping is checked again because it may have been set between the first check and
            // the claim.
            if (_stoppingChunkUpdate || !IsPatched())
            {
                if (easyLogin)
                {
                    await ShowErrorDialog(
                        "Unable to start game",
                        "The game installation is not ready. Complete or resume the update before using Easy Login.");
                }
                return;
            }

            RepairGameCommand.NotifyCanExecuteChanged();
            ResumeDownloadCommand.NotifyCanExecuteChanged();
            var profile = GameProfile.Current;
            // The running-process check applies only to profiles without legacy features.
            if (!profile.SupportsLegacyFeatures &&
                profile.IsGameRunning())
            {
                throw new InvalidOperationException(
                    $"{profile.DisplayName} is already running from this installation.");
            }
            if (easyLogin && !profile.SupportsEasyLogin)
                throw new InvalidOperationException(
                    "Seasonal uses manual login and in-game server selection.");
            // The lock is disposed when the method exits, after the game has started or failed,
            // and before the finally releases the admission.
            using var installationLock = InstallRootLock.Acquire(
                profile.GameDirectory);

            if (ChunkUpdateService.HasPendingUpdate(profile.SharedUpdateStateDirectory))
                throw new InvalidOperationException(
                    "Finish the interrupted Zallavex UE update before playing.");

            if (profile.IsSeasonal && GameProfile.SeasonalSettings.HasOverlay)
                await SeasonalOverlayPolicy.ValidateInstalledCompatibilityAsync(
                    profile.GameDirectory,
                    profile.StateDirectory,
                    profile.SharedUpdateStateDirectory);
            // Profiles with native server selection skip writing the server configuration; for the
            // rest, any non-empty error string aborts the launch.
            if (!profile.UsesNativeServerSelection)
            {
                var serverConfigurationError = ServerConfiguration
                    .SetServerConfiguration(loginGroup);
                if (!string.IsNullOrEmpty(serverConfigurationError)) throw
                    new InvalidOperationException(serverConfigurationError);
            }

            if (easyLogin)
            {
                // This throw and the other throws below land in the catch, so the user sees the
                // message as a dialog.
                if (model == null) throw new ArgumentException("Select an Easy Login account before starting the game.");
                var loginGroupError = ServerConfiguration.ValidateLoginGroup(
                    model.EffectiveLoginGroup);
                if (!string.IsNullOrEmpty(loginGroupError)) throw
                    new InvalidOperationException(loginGroupError);
            }
            var overlayGameExecutable = profile.IsSeasonal &&
                GameProfile.SeasonalSettings.HasOverlay;
            // With a seasonal overlay the executable path is fixed; otherwise it comes from the
            // profile.
            var gameProcessExecutable = PathPolicy.Resolve(
                profile.GameDirectory,
                overlayGameExecutable
                    ? "ZallavexWorld/Binaries/Win64/ZallavexWorld-Seasonal-Win64-Shipping.exe"
                    : profile.GameExecutable);
            var easyAntiCheat = EasyAntiCheatPolicy.Detect(
                profile.GameDirectory,
                profile.IsSeasonal,
                File.Exists);
            // An Easy Anti-Cheat bootstrapper, when detected, is started instead of the game
            // executable. The working directory is the executable's folder only in the overlay
            // case.
            var processInfo = new ProcessStartInfo(
                easyAntiCheat?.BootstrapperPath ?? gameProcessExecutable)
            {
                WorkingDirectory = overlayGameExecutable
                    ? Path.GetDirectoryName(gameProcessExecutable)
                    : profile.GameDirectory,
                UseShellExecute = false
            };
            // At most one login argument is added: the Easy Login argument, or the normal
            // login-group argument when one is returned.
            if (easyLogin)
                processInfo.ArgumentList.Add(
                    EasyLoginLaunchArguments.Create(model));
            else if (!profile.UsesNativeServerSelection)
            {
                var loginGroupArgument = ServerConfiguration
                    .GetNormalLaunchArgument(loginGroup);
                if (loginGroupArgument != null)
                    processInfo.ArgumentList.Add(loginGroupArgument);
            }
            var settings = App.GetService<SettingsViewModel>();
            var pendingGraphicsApiArgument = settings?.GetPendingGraphicsApiArgument();
            if (pendingGraphicsApiArgument != null)
                processInfo.ArgumentList.Add(pendingGraphicsApiArgument);
            if (!GameProfile.IsGameAccessAllowed(profile.GameId))
                throw new InvalidOperationException("Access to this game has expired or been revoked. Refresh access in Settings.");
            if (easyAntiCheat != null)
                await EnsureEasyAntiCheatServiceAsync(profile, easyAntiCheat);

            using var gameProcess = Process.Start(processInfo)
                ?? throw new InvalidOperationException("The game could not be started.");
            // The pending graphics API change is marked complete only after Process.Start
            // succeeds, so a failed start leaves it pending for the next launch.
            if (pendingGraphicsApiArgument != null)
                settings?.CompletePendingGraphicsApi();
            // A plain launch always minimizes the main window. Easy Login minimizes it only when
            // the setting is explicitly true, so a missing setting in the chain counts as false.
            if ((!easyLogin ||
                App.GetService<SettingsViewModel>()?.AppSettings
                    ?.EasyLoginSettings?.MinimizeAfterGameStart == true) &&
                App.GetService<MainWindow>() is { } window)
            {
                window.WindowState = WindowState.Minimized;
            }
        }
        catch (Exception ex)
        {
            // The same message goes to the status text and the dialog.
            ChunkStatus = ex.Message;
            await ShowErrorDialog("Unable to start game", ex.Message);
        }
        finally
        {
            // Releases the admission whatever the outcome, then refreshes the commands so they
            // re-evaluate with the slot free.
            Interlocked.Exchange(ref _chunkOperationAdmission, 0);
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
            RepairGameCommand.NotifyCanExecuteChanged();
            ResumeDownloadCommand.NotifyCanExecuteChanged();
            StartAccountCommand.NotifyCanExecuteChanged();
        }
    }
}
