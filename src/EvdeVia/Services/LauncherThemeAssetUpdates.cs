/*
 * Checks for launcher theme assets on a channel whose URL comes from an embedded JSON resource,
 * lets ThemeAssetUpdateService download them into a Content folder, then installs them as a
 * release. Each file named in the receipt is hashed again, copied into a release folder for that
 * build, and the catalog is validated there. A small active.json pointer is then replaced so that
 * it names the new release. The previous release is loaded from that pointer first, and a lock
 * file opened without sharing keeps two installs from running at once. Any failure except
 * out-of-memory is logged and returns false, leaving the old pointer in place.
 */
using System.IO;

using System.Net.Http;

using System.Security.Cryptography;

using System.Text.Json;

using EvdeVia.Model;

using EvdeVia.Patching;

using EvdeVia.Patching.LauncherUpdates;

using EvdeVia.Patching.ThemeAssets;

using EvdeVia.View;



namespace EvdeVia.Services;

/// <summary>Downloads, verifies, retains, and atomically activates launcher-only theme assets.</summary>
internal static class LauncherThemeAssetUpdates
{
  /// <summary>
  /// Limit for the whole update, both download and promotion, enforced through the linked
  /// cancellation source rather than an HTTP timeout.
  /// </summary>
  private const int TimeoutMinutes = 15;

  /// <summary>
  /// Returns true only when a new release was activated. It returns false when the updater reports
  /// nothing to apply and when any step fails.
  /// </summary>
  internal static async Task<bool> TryUpdateAsync(
    string? launcherDirectory = null,
    HttpClient? providedClient = null,
    bool showProgress = true,
    CancellationToken cancellationToken = default)
  {
    LauncherUpdateWindow? progressWindow = null;
    // Progress<T> can deliver reports after the method has returned, so the finally block sets
    // this flag to stop late reports from reopening the window.
    var finished = false;
    try
    {
      var directory = PathPolicy.NormalizeRoot(launcherDirectory ?? Path.GetDirectoryName(Environment.ProcessPath), true);
      var root = PathPolicy.Resolve(directory, "Launcher/ThemeAssets");
      var activePath = PathPolicy.Resolve(root, "active.json");
      // Runs before the lock and before any network work, so the last activated release still
      // loads when the rest of the update fails.
      LoadActive(root, activePath);
      Directory.CreateDirectory(root);
      // A second installer opening this file with FileShare.None throws IOException, which is
      // caught below, so that run returns false. The lock is held until the method exits.
      await using var lockStream = new FileStream(PathPolicy.Resolve(root, "theme-install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      await using var configurationStream = typeof(App).Assembly.GetManifestResourceStream("EvdeVia.LauncherThemeAssets.json")
        ?? throw new InvalidDataException("Theme update configuration is missing.");
      var configuration = JsonSerializer.Deserialize<ThemeChannelConfiguration>(configurationStream, LauncherUpdateProtocol.JsonOptions)
        ?? throw new InvalidDataException("Theme update configuration is empty.");
      var channelUrl = new Uri(configuration.ChannelUrl, UriKind.Absolute);
      var content = PathPolicy.Resolve(root, "Content");
      var state = PathPolicy.Resolve(root, "State");
      // A handler and client are created only when no client is supplied, with redirects off and
      // an infinite timeout because the token sets the limit. A supplied client is not disposed
      // here.
      using var handler = providedClient is null ? new HttpClientHandler { AllowAutoRedirect = false } : null;
      using var ownedClient = handler is null ? null : new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
      var client = providedClient ?? ownedClient!;
      using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      cancellation.CancelAfter(TimeSpan.FromMinutes(TimeoutMinutes));
      var watch = System.Diagnostics.Stopwatch.StartNew();
      var downloadStarted = TimeSpan.Zero;
      var progress = new Progress<UpdateProgress>(value =>
      {
        if (finished) return;
        if (showProgress && value.Phase is "downloading" && value.BytesTotal > 0)
        {
          if (progressWindow is null)
          {
            downloadStarted = watch.Elapsed;
            progressWindow = new(cancellation, "Updating launcher themes", "Downloading new backgrounds and theme colors…");
            progressWindow.Show();
          }
          // Speed is measured from when the window opened: 3,000,000 bytes after 2 s gives
          // 1,500,000 bytes/s. Math.Max keeps the first report from dividing by zero.
          progressWindow.Report(new(value.BytesCompleted, value.BytesTotal, value.BytesCompleted / Math.Max(0.01, (watch.Elapsed - downloadStarted).TotalSeconds)));
        }
        else if (progressWindow is not null && value.Phase is "applying") progressWindow.PreparingThemeInstall();
      });
      var updater = new ThemeAssetUpdateService(client);
      var updated = await updater.UpdateAsync(content, state, channelUrl, progress, cancellation.Token);
      // Null means there was nothing to install, and the active pointer stays as it is.
      if (updated is null) return false;
      cancellation.Token.ThrowIfCancellationRequested();
      LauncherThemeCatalog.ValidateCatalog(content);
      var installed = await InstalledBuildStore.LoadAsync(state, ThemeAssetGuard.GameId, cancellation.Token)
        ?? throw new InvalidDataException("Theme installation receipt is missing.");
      var identity = InstalledBuildStore.GetManifestHash(installed);
      // For example, build 1234 whose hash starts with ABCDEF0123456789 gives
      // "Releases/1234-ABCDEF0123456789". LoadActive only accepts a pointer with exactly one '/'.
      var relativeRelease = "Releases/" + installed.BuildId + "-" + identity[..16];
      var release = PathPolicy.Resolve(root, relativeRelease);
      Directory.CreateDirectory(release);
      foreach (var file in installed.Files)
      {
        cancellation.Token.ThrowIfCancellationRequested();
        var source = PathPolicy.Resolve(content, file.Path);
        var destination = PathPolicy.Resolve(release, file.Path);
        // Receipt-selected generations must be byte-identical before their names are trusted.
        await using (var verified = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          // Length is compared before hashing so that a size mismatch fails without reading the
          // file. Hex digests are compared without regard to case.
          if (verified.Length != file.Length || !Convert.ToHexString(await SHA256.HashDataAsync(verified, cancellation.Token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed theme asset changed before activation: " + file.Path);
          // Hashing has read the stream to its end, so it is rewound before the copy.
          verified.Position = 0;
          Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
          // A file left by an earlier run of the same release is reused only if it matches. A
          // mismatch aborts activation instead of overwriting the file.
          if (File.Exists(destination))
          {
            await using var existing = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (existing.Length != file.Length || !Convert.ToHexString(await SHA256.HashDataAsync(existing, cancellation.Token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
              throw new InvalidDataException("Cached theme generation is corrupt: " + file.Path);
          }
          else
          {
            // Promote beside release data, then publish with an atomic same-volume rename.
            var staged = PathPolicy.Resolve(root, $"promotion-{Guid.NewGuid():N}.tmp");
            try
            {
              await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
              {
                await verified.CopyToAsync(output, cancellation.Token);
                // Flush(true) forces the data to disk before the rename makes the file visible
                // under its final name.
                output.Flush(true);
              }
              cancellation.Token.ThrowIfCancellationRequested();
              // Without overwrite, Move throws if the destination appeared in the meantime. The
              // finally block removes the staged copy.
              File.Move(staged, destination);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
          }
        }
      }
      // Reparse the complete release before the only production selector changes.
      LauncherThemeCatalog.ValidateCatalog(release);
      // Pointer replacement is the sole production selector change.
      var temporary = PathPolicy.Resolve(root, $"active-{Guid.NewGuid():N}.tmp");
      // The pointer is written to a temporary file and then swapped in by an overwriting move, so
      // readers see either the old or the new pointer.
      await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new ActiveThemeRelease { Directory = relativeRelease }, LauncherUpdateProtocol.JsonOptions), cancellation.Token);
      PathPolicy.RejectReparsePoints(root, activePath);
      File.Move(temporary, activePath, overwrite: true);
      // The running process switches to the new catalog only after the pointer names it.
      LauncherCharacterThemes.LoadCatalog(release);
      return true;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      // Never block the already-promoted immutable launcher. A prior validated theme remains active.
      try
      {
        string diagnostics;
        // The log goes under the given launcher directory, or else under local application data.
        // One file is overwritten on each failure with a UTC timestamp and the exception.
        if (launcherDirectory != null) diagnostics = Path.Combine(launcherDirectory, "diagnostics");
        else diagnostics = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zallavex", "Launcher");
        Directory.CreateDirectory(diagnostics);
        File.WriteAllText(Path.Combine(diagnostics, "theme-update-last-error.log"), $"{DateTime.UtcNow:O}\n{ex}\n");
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      return false;
    }
    finally
    {
      // Set before the window is dismissed, so a queued progress report cannot show the window
      // again.
      finished = true;
      progressWindow?.Dismiss();
    }
  }

  /// <summary>Loads a previously installed active theme release, ignoring damaged state safely at startup.</summary>
  private static void LoadActive(string root, string activePath)
  {
    // Any error except out-of-memory leaves the catalog unloaded without failing startup.
    try
    {
      if (!File.Exists(activePath)) return;
      using var stream = new FileStream(activePath, FileMode.Open, FileAccess.Read, FileShare.Read);
      // Caps how much is parsed from a pointer file that may be damaged.
      if (stream.Length > 4096) throw new InvalidDataException("Theme activation pointer is too large.");
      var active = JsonSerializer.Deserialize<ActiveThemeRelease>(stream, LauncherUpdateProtocol.JsonOptions)
        ?? throw new InvalidDataException("Theme activation pointer is empty.");
      // Only "Releases/<name>" passes. "Releases/a/b", "../x" and a missing Directory are
      // rejected.
      if (active.Directory is null || !active.Directory.StartsWith("Releases/", StringComparison.Ordinal) || active.Directory.Split('/').Length != 2)
        throw new InvalidDataException("Theme activation pointer is outside the release directory.");
      LauncherCharacterThemes.LoadCatalog(PathPolicy.Resolve(root, active.Directory));
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      // Empty built-in data remains valid. A later successful update repairs the pointer.
    }
  }

  /// <summary>
  /// Shape of the embedded configuration. ChannelUrl must be absolute, or the Uri constructor
  /// throws and the update returns false.
  /// </summary>
  private sealed class ThemeChannelConfiguration
  {
    public string ChannelUrl { get; set; } = string.Empty;
  }

  /// <summary>
  /// Pointer document. Directory is relative to the ThemeAssets root.
  /// </summary>
  private sealed class ActiveThemeRelease
  {
    public string Directory { get; set; } = string.Empty;
  }
}
