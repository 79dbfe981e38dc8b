using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Patching;
using EvdeVia.UI.Controls.Interfaces;
using Wpf.Ui.Common;

namespace EvdeVia.ViewModel;

/// <summary>The error dialog, the installation download and the steps around an Easy Login client start.</summary>
public partial class ApplicationViewModel
{
    private const int MaximumSecurityStartAttempts = 3;
    private DispatcherTimer? _worldAccessTimer;
    private Dispatcher? _worldAccessDispatcher;
    private string? _activeClientLoginServer;

    [ObservableProperty]
    private bool _isReadyToLaunch;

    /// <summary>Shows the window's dialog with one "Okay" button and the support link.</summary>
    private async Task<IDialogControl.ButtonPressed> ShowErrorDialog(string title, string message, bool canCloseByOuterArea = false, CancellationToken token = default)
    {
        // With no application object or an already cancelled token, this returns None and shows
        // nothing.
        if (Application.Current is not { } application || token.IsCancellationRequested)
            return IDialogControl.ButtonPressed.None;

        // The dialog control may only be touched on the UI thread. Invoke runs the async lambda
        // there and hands back its Task, which is then awaited.
        return await application.Dispatcher.Invoke(async () =>
        {
            var dialog = _dialogService.GetDialogControl();
            if (dialog is null)
                return IDialogControl.ButtonPressed.None;

            dialog.ButtonRightName = _LocalizationService.GetValue("Okay");
            dialog.ButtonLeftVisibility = Visibility.Collapsed;
            dialog.ButtonRightVisibility = Visibility.Visible;
            dialog.Message = message;
            dialog.Title = title;
            dialog.ButtonRightAppearance = ControlAppearance.Danger;
            dialog.Content = null;
            dialog.Footer = null;
            dialog.IsHyperlinkShown = true;
            dialog.HyperlinkUrl = App.SupportUrl;
            dialog.HyperlinkText = _LocalizationService.GetValue(App.SupportLocalizationText);
            dialog.DialogHeight = 550;
            dialog.DialogWidth = 500;
            dialog.CanCloseByOuterArea = canCloseByOuterArea;
            // Cancelling the token hides the dialog so the wait below ends. The registration is
            // disposed when the lambda returns, so a later cancel cannot hide the dialog when it
            // is reused.
            using var registration = token.Register(() => application.Dispatcher.BeginInvoke(dialog.Hide));
            var pressed = await dialog.ShowAndWaitAsync(true);
            // Hiding again after the wait closes the dialog however the wait ended: button, outer
            // click or cancellation.
            dialog.Hide();
            return pressed;
        });
    }

    /// <summary>Downloads the installation archive: ranged from the CDN when the origin has one,
    /// else (or when the CDN fails) in one resumable stream from the origin.</summary>
    private async Task DownloadInstallationFile(string url, string destinationPath, CancellationToken cancellationToken)
    {
        // Only the two portal hosts have a CDN mirror; any other origin goes straight to the
        // sequential download.
        if (LegacyCdnUri(new Uri(url, UriKind.Absolute)) is { } cdn)
        {
            // The length is declared outside the try so the catch knows how far the ranged layout
            // reaches and can trim the file to its completed prefix.
            long? length = null;
            try
            {
                using HttpClient httpClient = new();
                length = (await RangeDownloader.ProbeAsync(httpClient, cdn, cancellationToken)).Length;
                if (length is long fullFileSize)
                {
                    await DownloadInstallationFromCdnAsync(httpClient, cdn, destinationPath, fullFileSize, cancellationToken);
                    return;
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Only whole segments survive; the origin resumes after them.
                if (length is long fullFileSize) RangeDownloader.KeepCompletedPrefixOnly(destinationPath, fullFileSize);
            }
        }
        // This runs when there is no CDN, when the probe gave no length, or after a CDN failure.
        // Cancellation is not caught above and propagates instead.
        await DownloadInstallationFileSequential(url, destinationPath, cancellationToken);
    }

    /// <summary>Writes the account's login server for the client before an Easy Login start.</summary>
    private void PrepareEasyLoginClientForLaunch(string loginGroup)
    {
        // A non-empty return is an error message. Throwing stops the launch, and the active login
        // server is recorded only after a successful write.
        var error = ServerConfiguration.SetServerConfiguration(loginGroup);
        if (!string.IsNullOrEmpty(error))
            throw new InvalidOperationException(error);
        _activeClientLoginServer = loginGroup;
    }

    /// <summary>Waits until the started client shows its window, then brings it to the front for the login.</summary>
    private async Task StartEasyLoginTappingAsync(EasyLoginModel model, Process? process, string loginGroup)
    {
        if (process is null)
            return;
        // The wait is at most 60 × 500 ms, about 30 s, and ends early if the process exits. A
        // timeout is silent.
        for (int attempt = 0; attempt < 60 && !process.HasExited; attempt++)
        {
            // Refresh is needed because Process caches MainWindowHandle; without it the handle
            // would stay zero.
            process.Refresh();
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                CurrentPatchAction = _LocalizationService.GetValue("Starting {0} ({1})", model.AccountName, loginGroup);
                return;
            }
            await Task.Delay(500);
        }
    }

    /// <summary>Minimizes the launcher once the client runs, when the settings ask for it.</summary>
    private void ExitAfterClientStart(Process process)
    {
        // Comparing with != true treats missing settings as "don't minimize".
        if (process.HasExited || AppSettings?.EasyLoginSettings?.MinimizeAfterGameStart != true)
            return;
        if (App.GetService<MainWindow>() is { } window)
            window.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Yields 0 for a null or still-running process, and when the exit code cannot be read.
    /// </summary>
    private static int SafeExitCode(Process? process)
    {
        try { return process is { HasExited: true } ? process.ExitCode : 0; }
        catch (InvalidOperationException) { return 0; }
    }
}
