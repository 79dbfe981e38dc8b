/*
 * Progress window for a launcher download. It shares a CancellationTokenSource with its caller,
 * and Skip or a user-initiated close cancels it. The caller feeds Report with progress updates. It
 * can switch the window to a final install stage that disables Skip. It closes the window through
 * Dismiss, which sets closingInternally first so that closing the window does not cancel the work.
 */
using System.ComponentModel;
using System.Windows;
using EvdeVia.Patching.LauncherUpdates;
using EvdeVia.ViewModel;

namespace EvdeVia.View;

public partial class LauncherUpdateWindow : Window
{
    private readonly CancellationTokenSource cancellation;
    private bool closingInternally;

    public LauncherUpdateWindow(CancellationTokenSource cancellation)
        : this(cancellation, "Updating launcher", "Downloading the latest launcher…")
    {
    }

    public LauncherUpdateWindow(CancellationTokenSource cancellation, string heading, string status)
    {
        this.cancellation = cancellation;
        InitializeComponent();
        HeadingText.Text = heading; StatusText.Text = status; Title = heading;
    }

    /// <summary>
    /// Percent is downloaded over total, for example 50 MiB of 200 MiB gives 25. An unknown total
    /// is treated as 0, so the bar stays at 0 and the size shows "0.00 MiB".
    /// </summary>
    public void Report(LauncherUpdateProgress progress)
    {
        long total = progress.TotalBytes ?? 0L;
        DownloadProgress.Value = total > 0 ? 100d * progress.DownloadedBytes / total : 0d;
        DetailsText.Text = FormatSize(progress.DownloadedBytes) + " / " + FormatSize(total);
        if (progress.BytesPerSecond > 0)
        {
            // Remaining time is the bytes left divided by the speed, clamped at zero, and shown as
            // whole minutes and seconds.
            var remaining = TimeSpan.FromSeconds(Math.Max(0, (total - progress.DownloadedBytes) / progress.BytesPerSecond));
            DetailsText.Text += $"   ·   {FormatSize(progress.BytesPerSecond)}/s   ·   {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00} remaining";
        }
    }

    public void PreparingRestart()
    {
        StatusText.Text = "Installing launcher update and restarting…";
        DownloadProgress.Value = 100;
        SkipButton.IsEnabled = false;
    }

    public void PreparingThemeInstall()
    {
        StatusText.Text = "Applying launcher themes…";
        DownloadProgress.Value = 100;
        SkipButton.IsEnabled = false;
    }

    public void Dismiss()
    {
        closingInternally = true;
        Close();
    }

    /// <summary>
    /// Any close that does not come through Dismiss, such as the title-bar close button, cancels
    /// the shared token.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!closingInternally) cancellation.Cancel();
        base.OnClosing(e);
    }

    private void SkipClicked(object sender, RoutedEventArgs e) => cancellation.Cancel();

    /// <summary>
    /// Values from 1 GiB upward are shown in GiB and smaller values in MiB, for example
    /// 1,610,612,736 bytes gives "1.50 GiB".
    /// </summary>
    private static string FormatSize(double bytes) => bytes >= 1024 * 1024 * 1024
        ? $"{bytes / (1024 * 1024 * 1024):0.00} GiB"
        : $"{bytes / (1024 * 1024):0.00} MiB";
}
