/*
 * Downloads, resumes and unpacks the full game archive on first installation, and around updates
 * decides whether the Easy Anti-Cheat service must be reinstalled. DoInstallation drives the
 * sequence: it reads a relative archive path from a local file, probes HTTPS and then HTTP on the
 * domain server, gets the archive size with a HEAD request and reads an optional version sidecar,
 * then either extracts a complete local archive or downloads it with retries before extracting.
 * Extraction is handed to an external updater process whose structured standard output drives the
 * progress bar and labels. On success the sidecar patch version is stored, a completion marker is
 * written, and the archive and its resume state are deleted; every failure path calls
 * UpdateDownloadState(false) and returns false. The Easy Anti-Cheat pair is used in order: a
 * snapshot taken before an update is compared with the files afterwards.
 */
using EvdeVia.UI.Controls;
using EvdeVia.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Patching;
using EvdeVia.Services;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;

namespace EvdeVia.ViewModel
{
    public partial class ApplicationViewModel
    {
        /// <summary>
        /// Returns true only after the archive has been extracted; a false result means the reason
        /// has already been put in the labels, usually with a dialog too. Cancellation is checked
        /// between steps and surfaces as OperationCanceledException, caught at the bottom, and any
        /// other unhandled exception also ends in false instead of escaping to the caller.
        /// </summary>
        private async Task<bool> DoInstallation(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                UpdateDownloadState(true, false);

                string domain = App.DomainServer;
                string protoType = "https://";
                string installationPath = string.Empty;
                string installationUrl = string.Empty;
                // The archive lives under the Launcher folder relative to the working directory,
                // the same folder the extractor executable is started from.
                string installationFilePath = Path.Combine("Launcher", InstallationFileName);

                UpdateProgress(0, 0, PatchAction.Downloading);
                UpdateLabels(_LocalizationService.GetValue("Checking installation status..."), "", PatchAction.Downloading);

                try
                {
                    if (!File.Exists(InstallationPathFile))
                    {
                        string errorMessage = _LocalizationService.GetValue("Installation path file not found: {0}", InstallationPathFile);
                        await ShowErrorDialog("Error!", errorMessage);

                        UpdateLabels(errorMessage, "Error", PatchAction.Error);
                        UpdateDownloadState(false);

                        return false;
                    }

                    // Trim removes outer whitespace, and the Replace calls on the next line also
                    // strip line breaks inside the text, so a path split over several lines is
                    // joined into one URL segment.
                    installationPath = File.ReadAllText(InstallationPathFile).Trim();
                    installationPath = installationPath.Replace("\n", string.Empty).Replace("\r", string.Empty);
                }
                catch (Exception ex)
                {
                    string errorMessage = _LocalizationService.GetValue("Failed to read installation path file: {0}", ex.Message);
                    await ShowErrorDialog("Error!", errorMessage);

                    UpdateLabels(errorMessage, "Error", PatchAction.Error);
                    UpdateDownloadState(false);

                    return false;
                }

                // HTTPS is tried first; protoType is kept because the sidecar URL built below must
                // use whichever scheme answered.
                installationUrl = protoType + domain + "/" + installationPath;

                bool urlExists = await URLExistsAsync(installationUrl);
                if (!urlExists)
                {
                    // URLExistsAsync is not given the token here, so cancellation is checked again
                    // after each probe.
                    cancellationToken.ThrowIfCancellationRequested();

                    protoType = "http://";
                    installationUrl = protoType + domain + "/" + installationPath;
                    urlExists = await URLExistsAsync(installationUrl);
                    if (!urlExists)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        string errorMsg = _LocalizationService.GetValue("Could not connect to installation server! {0}", domain);
                        await ShowErrorDialog("Error!", errorMsg);

                        UpdateLabels(errorMsg, "Error", PatchAction.Error);
                        UpdateDownloadState(false);

                        return false;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                UpdateLabels(_LocalizationService.GetValue("Checking installation file status..."), "", PatchAction.Downloading);

                long serverFileSize;
                // A failure to get the size is fatal, because the size decides below whether a
                // local archive is complete and is compared against the sidecar.
                try
                {
                    serverFileSize = await GetFileSizeFromServer(installationUrl, cancellationToken);
                }
                catch (Exception ex)
                {
                    // A cancellation that arrived during the HEAD request is rethrown so it
                    // reaches the cancellation handler instead of being reported as a server
                    // error.
                    cancellationToken.ThrowIfCancellationRequested();

                    string errorMessage = _LocalizationService.GetValue("Could not access installation file. The download link may not be available. Please try again later. Error: {0}", ex.Message);
                    await ShowErrorDialog("Error!", errorMessage);

                    UpdateLabels(errorMessage, "Error", PatchAction.Error);
                    UpdateDownloadState(false);

                    return false;
                }

                // The sidecar sits beside the archive with the extension swapped: for the path
                // files/game.zip it is requested as files/game.version.txt on the same scheme and
                // host. A null result only means no patch version is saved after extraction.
                int? archivePatchVersion = await GetInstallationPatchVersionAsync(
                    $"{protoType}{domain}/{Path.ChangeExtension(installationPath, null)}.version.txt",
                    serverFileSize,
                    cancellationToken);

                bool alreadyExists = File.Exists(installationFilePath);
                bool foundComplete = false;
                if (alreadyExists)
                {
                    FileInfo fileInfo = new(installationFilePath);
                    long localFileSize = fileInfo.Length;

                    // A local archive counts as complete only when it is at least the server size
                    // and the range downloader reports no pending state for it; otherwise it is
                    // left for the download step below.
                    if (localFileSize >= serverFileSize
                        && !RangeDownloader.HasPendingState(installationFilePath))
                    {
                        foundComplete = true;
                        UpdateLabels(_LocalizationService.GetValue("Installation file found. Attempting to extract..."), "", PatchAction.Extracting);

                        cancellationToken.ThrowIfCancellationRequested();

                        // Extracts into the working directory.
                        bool extractionSuccess = await ExtractInstallation(installationFilePath, "./");
                        if (extractionSuccess)
                        {
                            ApplyInstallationPatchVersion(archivePatchVersion);
                            SaveInstallationComplete();

                            try
                            {
                                if (File.Exists(installationFilePath))
                                {
                                    DeleteInstallationFile(installationFilePath);
                                }
                            }
                            catch
                            {
                            }

                            UpdateLabels("", "", PatchAction.Done);
                            UpdateProgress(100, 100, PatchAction.Done);
                            UpdateDownloadState(false, true);

                            return true;
                        }

                        // An existing archive that fails to extract is not fatal: it is deleted
                        // together with its resume state and fetched again from scratch.
                        cancellationToken.ThrowIfCancellationRequested();

                        UpdateLabels(_LocalizationService.GetValue("Extraction failed. File may be corrupted. Re-downloading..."), "", PatchAction.Downloading);

                        try
                        {
                            DeleteInstallationFile(installationFilePath);
                        }
                        catch
                        {
                        }

                        foundComplete = false;
                    }
                    else
                    {
                        // Sizes are shown in whole megabytes by integer division: 524,288,000 of
                        // 1,073,741,824 bytes reads as 500MB of 1024MB.
                        UpdateLabels(_LocalizationService.GetValue("Resuming download from {0}MB of {1}MB...", localFileSize / (1024 * 1024), serverFileSize / (1024 * 1024)), "", PatchAction.Downloading);
                    }
                }

                if (!foundComplete)
                {
                    UpdateLabels(_LocalizationService.GetValue("Starting game installation download..."), "", PatchAction.Downloading);
                }

                // Up to MaxRetries attempts. After each failure it waits two seconds, and that
                // wait also runs after the last failure, before the error is shown, so cancelling
                // during it still ends as a cancellation.
                int retryCount = 0;
                bool downloadSuccess = false;
                while (retryCount < MaxRetries && !downloadSuccess)
                {
                    try
                    {
                        await DownloadInstallationFile(installationUrl, installationFilePath, cancellationToken);
                        downloadSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        // A failure caused by cancellation is rethrown rather than counted as a
                        // retry.
                        cancellationToken.ThrowIfCancellationRequested();

                        retryCount++;
                        UpdateLabels(_LocalizationService.GetValue("Download failed (Attempt {0}/{1}). Retrying...", retryCount, MaxRetries), "", PatchAction.Downloading);

                        await Task.Delay(2000, cancellationToken);

                        if (retryCount >= MaxRetries)
                        {
                            string errorMessage = _LocalizationService.GetValue("Download failed after {0} attempts. Stopping installation. Error: {1}", MaxRetries, ex.Message);
                            await ShowErrorDialog("Error!", errorMessage);

                            UpdateLabels(errorMessage, "Error", PatchAction.Error);
                            UpdateDownloadState(false);

                            return false;
                        }
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                UpdateLabels(_LocalizationService.GetValue("Extracting game files..."), "", PatchAction.Extracting);

                // Unlike the local-archive case above, a failed extraction of the freshly
                // downloaded file ends the installation without another download.
                bool downloadedFileExtracted = await ExtractInstallation(installationFilePath, "./");
                if (!downloadedFileExtracted)
                {
                    string errorMessage = _LocalizationService.GetValue("Failed to extract installation file.");
                    await ShowErrorDialog("Error!", errorMessage);

                    UpdateLabels(errorMessage, "Error", PatchAction.Error);
                    UpdateDownloadState(false);

                    return false;
                }

                // The patch version is stored only after extraction succeeded and before the
                // completion marker is written, so a failed install never records the archive's
                // version.
                ApplyInstallationPatchVersion(archivePatchVersion);
                SaveInstallationComplete();

                // Removing the leftover archive is best effort; an error here does not turn a
                // finished installation into a failure.
                try
                {
                    if (File.Exists(installationFilePath))
                    {
                        DeleteInstallationFile(installationFilePath);
                    }
                }
                catch
                {
                }

                UpdateLabels("", "", PatchAction.Done);
                UpdateProgress(100, 100, PatchAction.Done);
                UpdateDownloadState(false, true);

                return true;

            }
            catch (OperationCanceledException)
            {
                // When _stoppingArchiveUpdate is set the cancellation is expected, so the
                // cancelled label is not shown.
                if (!_stoppingArchiveUpdate)
                {
                    UpdateLabels(_LocalizationService.GetValue("Installation was cancelled."), "Cancelled", PatchAction.Error);
                }

                UpdateDownloadState(false);

                return false;
            }
            catch (Exception ex)
            {
                string errorMsg = _LocalizationService.GetValue("Installation failed with error: {0}", ex.Message);
                UpdateLabels(errorMsg, "Error", PatchAction.Error);

                UpdateDownloadState(false);

                return false;
            }
        }

        /// <summary>
        /// Reads the version sidecar: one or two whitespace-separated tokens, a positive patch
        /// number and optionally the archive size in bytes it belongs to. "42" and "42 1073741824"
        /// with a 1,073,741,824-byte archive both give 42; "42 1000", "0", "abc" or three tokens
        /// give null.
        /// </summary>
        private static async Task<int?> GetInstallationPatchVersionAsync(
            string url,
            long archiveSize,
            CancellationToken cancellationToken)
        {
            try
            {
                using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
                string payload = await httpClient.GetStringAsync(url, cancellationToken);
                // Splitting on an empty separator array splits on any whitespace, so spaces, tabs
                // and line breaks around or between the tokens are all accepted.
                string[] parts = payload.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length is < 1 or > 2
                    || !int.TryParse(parts[0], out int patchVersion)
                    || patchVersion <= 0)
                {
                    return null;
                }

                // The size token ties the version to one particular archive; if the size in the
                // sidecar differs from the server's archive size, no version is applied.
                if (parts.Length == 2
                    && (!long.TryParse(parts[1], out long recordedSize) || recordedSize != archiveSize))
                {
                    return null;
                }

                return patchVersion;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }

        /// <summary>
        /// A null version leaves the previously saved patch version untouched.
        /// </summary>
        private static void ApplyInstallationPatchVersion(int? archivePatchVersion)
        {
            if (archivePatchVersion is int patchVersion)
            {
                SavePatchVersion(patchVersion);
            }
        }

        /// <summary>
        /// Gets the archive size with a HEAD request, preferring Content-Length and falling back to
        /// the total in a Content-Range header. A non-success status, or neither header, throws,
        /// which DoInstallation turns into the "could not access" error.
        /// </summary>
        private async Task<long> GetFileSizeFromServer(string url, CancellationToken cancellationToken)
        {
            using HttpClient httpClient = new HttpClient();
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Server returned status code: {response.StatusCode}. The installation file may not be available.");
            }

            if (response.Content.Headers.ContentLength.HasValue)
            {
                return response.Content.Headers.ContentLength.Value;
            }

            ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
            if (range != null && range.HasLength)
            {
                return range.Length!.Value;
            }

            throw new Exception("Could not determine installation file size from server. The download link may not be available. Please try again later.");
        }

        /// <summary>
        /// Downloads from a single CDN URI through RangeDownloader into destinationPath, with the
        /// full size supplied by the caller. Telemetry starts from the bytes RangeDownloader
        /// reports as already completed for this file.
        /// </summary>
        private async Task DownloadInstallationFromCdnAsync(
            HttpClient httpClient,
            Uri cdn,
            string destinationPath,
            long fullFileSize,
            CancellationToken cancellationToken)
        {
            long resumedFrom = RangeDownloader.CompletedBytes(
                destinationPath,
                fullFileSize);
            long downloadTelemetryId = BeginDownloadTelemetry(
                resumedFrom,
                fullFileSize);
            // Each progress report updates both bars and the label with megabytes done, percent
            // and current speed; the label is suffixed with " · CDN", while the sequential path
            // uses sourceHint instead.
            var progress = new InlineProgress<RangeDownloader.Progress>(p =>
            {
                double mbps = ReportDownloadTelemetry(
                    downloadTelemetryId,
                    p.BytesCompleted,
                    p.BytesTotal).BytesPerSecond / 1024d / 1024d;
                // Percent is computed in float: 250 MB of 1,000 MB gives 25, shown as 25.00.
                float pct = (float)p.BytesCompleted / p.BytesTotal * 100;
                UpdateProgress(pct, pct, PatchAction.Downloading);
                UpdateLabels(_LocalizationService.GetValue(
                        "Downloading game installation {0}MB/{1}MB ({2}%) @ {3} MB/s",
                        (p.BytesCompleted / 1048576), (p.BytesTotal / 1048576),
                        pct.ToString("0.00"), mbps.ToString("0.00")) + " · CDN",
                    "", PatchAction.Downloading);
            });
            await RangeDownloader.DownloadAsync(
                httpClient,
                new[] { cdn },
                destinationPath,
                fullFileSize,
                progress,
                async token =>
                {
                    // Pause hook passed to RangeDownloader: while pauseRequested stays set it
                    // keeps the paused label up and waits in 500 ms steps, and the token still
                    // ends the wait on cancellation.
                    while (pauseRequested)
                    {
                        UpdateLabels(_LocalizationService.GetValue("Paused installation..."),
                            "", PatchAction.Paused);
                        await Task.Delay(500, token);
                    }
                },
                token: cancellationToken);
        }

        /// <summary>
        /// Single-stream download that resumes by asking for the bytes after the current file
        /// length; sourceHint is appended to the progress label.
        /// </summary>
        private async Task DownloadInstallationFileSequential(string url, string destinationPath, CancellationToken cancellationToken, string sourceHint = "")
        {
            using HttpClient httpClient = new HttpClient();

            long existingFileSize = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0;

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            if (existingFileSize > 0)
            {
                // Open-ended range "bytes=N-": for a 300 MB partial file the server is asked for
                // everything from offset 314,572,800 onward.
                request.Headers.Range = new RangeHeaderValue(existingFileSize, null);
            }

            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // 416 means the requested start is at or past the end of the resource, as when the
            // local file is already whole; the file is left as it is.
            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                UpdateLabels(_LocalizationService.GetValue("Installation file already downloaded."), "", PatchAction.Downloading);
                return;
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK &&
                response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                throw new Exception($"Unexpected status code: {response.StatusCode}");
            }

            // A 200 reply to a ranged request means the server ignored the range and is sending
            // the whole file, so the local bytes are discarded: with existingFileSize at 0 the
            // FileStream below opens with Create, truncating instead of appending.
            if (existingFileSize > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                existingFileSize = 0;
            }

            long fullFileSize;
            // Content-Range carries the total size when present; otherwise Content-Length on a 206
            // is only the remainder, so the existing bytes are added: 300 MB on disk plus a 700 MB
            // body gives 1000 MB.
            System.Net.Http.Headers.ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
            if (range != null && range.HasLength)
            {
                fullFileSize = range.Length!.Value;
            }
            else if (response.Content.Headers.ContentLength.HasValue)
            {
                fullFileSize = response.StatusCode == System.Net.HttpStatusCode.PartialContent
                    ? existingFileSize + response.Content.Headers.ContentLength.Value
                    : response.Content.Headers.ContentLength.Value;
            }
            else
            {
                throw new Exception("Could not determine file size");
            }

            // Returns early when the file on disk already reaches the stated total.
            if (existingFileSize >= fullFileSize && fullFileSize > 0)
            {
                UpdateLabels(_LocalizationService.GetValue("Installation file already downloaded."), "", PatchAction.Downloading);
                return;
            }

            using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using FileStream fileStream = new FileStream(destinationPath, existingFileSize > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[65536];
            int bytesRead;
            long totalBytesReceived = existingFileSize;
            long downloadTelemetryId = BeginDownloadTelemetry(
                existingFileSize,
                fullFileSize);

            // Create a stopwatch to control UI update frequency
            var speedTimer = new Stopwatch();
            speedTimer.Start();

            while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // Writes are clamped to the expected total, so extra bytes in a response never
                // grow the file past fullFileSize: with 100 bytes left and 65,536 read, only 100
                // are written and the loop stops.
                long remainingBytes = fullFileSize - totalBytesReceived;
                if (remainingBytes <= 0)
                {
                    break;
                }

                int bytesToWrite = bytesRead > remainingBytes ? (int)remainingBytes : bytesRead;
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesToWrite), cancellationToken);
                totalBytesReceived += bytesToWrite;

                if (totalBytesReceived >= fullFileSize)
                {
                    break;
                }

                // While paused the response stays open but nothing is read; the flag is checked
                // every 500 ms, and cancellation during the wait throws out of the method.
                while (pauseRequested)
                {
                    await Task.Delay(500, cancellationToken);
                    UpdateLabels(_LocalizationService.GetValue("Paused installation..."), "", PatchAction.Paused);
                }

                float percent = (float)totalBytesReceived / fullFileSize * 100;

                // Update UI only every ~200ms instead of every iteration
                if (speedTimer.ElapsedMilliseconds >= 200)
                {
                    // Speed comes from the telemetry record started above and is turned from bytes
                    // per second into MB/s by dividing by 1024 twice.
                    double mbps = ReportDownloadTelemetry(
                        downloadTelemetryId,
                        totalBytesReceived,
                        fullFileSize).BytesPerSecond / 1024d / 1024d;

                    speedTimer.Restart();

                    UpdateProgress(percent, percent, PatchAction.Downloading);
                    UpdateLabels(_LocalizationService.GetValue("Downloading game installation {0}MB/{1}MB ({2}%) @ {3} MB/s", (totalBytesReceived / (1024 * 1024)), (fullFileSize / (1024 * 1024)), percent.ToString("0.00"), mbps.ToString("0.00")) + sourceHint, "", PatchAction.Downloading);
                }
            }

            // A final report records the end position, because the iteration that reaches the full
            // size breaks out before its UI update.
            ReportDownloadTelemetry(
                downloadTelemetryId,
                totalBytesReceived,
                fullFileSize);
            speedTimer.Stop();
        }

        /// <summary>
        /// Maps an origin URL on either of the two portal host names, compared case-insensitively,
        /// to the same path under LegacyCdnBase; any other host gives null.
        /// </summary>
        private static Uri? LegacyCdnUri(Uri origin)
        {
            if (!origin.Host.Equals("www.game-portal.example", StringComparison.OrdinalIgnoreCase)
                && !origin.Host.Equals("game-portal.example", StringComparison.OrdinalIgnoreCase))
                return null;

            // The leading slash is trimmed because a relative reference starting with "/" replaces
            // the base URI's path instead of adding to it: /files/game.zip is resolved as
            // files/game.zip against LegacyCdnBase.
            return new Uri(LegacyCdnBase, origin.AbsolutePath.TrimStart('/'));
        }

        /// <summary>
        /// Removes the archive and its RangeDownloader state file together, so no resume state is
        /// left behind for an archive that no longer exists. File.Delete does not throw for a
        /// missing file, but it can throw for other I/O errors, which is why callers wrap this
        /// call.
        /// </summary>
        private static void DeleteInstallationFile(string path)
        {
            File.Delete(path);
            File.Delete(RangeDownloader.StatePath(path));
        }

        /// <summary>
        /// Runs the external updater executable to unpack installationFile into destinationFolder
        /// and returns whether it exited with code 0. Arguments go in this order: archive,
        /// destination, a fixed -1, the UI language's two-letter code and, when known, this
        /// launcher's own executable path.
        /// </summary>
        private async Task<bool> ExtractInstallation(string installationFile, string destinationFolder)
        {
            try
            {
                using Process proc = new();
                proc.StartInfo.FileName = "Launcher/launcher_update.exe";
                proc.StartInfo.ArgumentList.Add(installationFile);
                proc.StartInfo.ArgumentList.Add(destinationFolder);
                proc.StartInfo.ArgumentList.Add("-1");
                proc.StartInfo.ArgumentList.Add(_LocalizationService.CurrentCulture.TwoLetterISOLanguageName);
                if (!string.IsNullOrEmpty(Environment.ProcessPath))
                {
                    proc.StartInfo.ArgumentList.Add(Environment.ProcessPath);
                }
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;

                StringBuilder errors = new();
                StringBuilder output = new();
                bool hadErrors = false;

                proc.EnableRaisingEvents = true;
                proc.OutputDataReceived += (s, d) => 
                {
                     if (!string.IsNullOrEmpty(d.Data))
                     {
                         output.Append(d.Data);
                         
                         // Parse structured output: PROGRESS;;<percent> or STATUS;;<message>
                         var parts = d.Data.Split([";;"], StringSplitOptions.None);
                         // Lines with fewer than two fields are only collected; for STATUS any
                         // further ";;" separators are shown as ":", so "STATUS;;Copying;;data"
                         // displays "Copying:data".
                         if (parts.Length >= 2)
                         {
                             if (parts[0] == "PROGRESS")
                             {
                                 // The invariant culture makes "42.5" parse as 42.5 whatever the
                                 // user's locale is.
                                 if (float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
                                 {
                                     UpdateProgress(percent, percent, PatchAction.Extracting);
                                 }
                             }
                             else if (parts[0] == "STATUS")
                             {
                                 string status = string.Join(":", parts.Skip(1));
                                 UpdateLabels(status, "", PatchAction.Extracting);
                             }
                         }
                     }
                };
                // Standard error is only gathered here; it is shown to the user only when the
                // process exits with a non-zero code.
                proc.ErrorDataReceived += (s, d) =>
                {
                     if (!string.IsNullOrEmpty(d.Data))
                     {
                         if (!hadErrors)
                         {
                             hadErrors = true;
                         }
                         errors.Append(d.Data); 
                     }
                };

                proc.Start();
                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();
                
                // WaitForExit runs on a pool thread so the UI thread is not blocked; without a
                // timeout it also waits until the redirected streams have been fully delivered to
                // the handlers, so the errors text read next is complete.
                await Task.Run(() => proc.WaitForExit());

                string errorsText = errors.ToString();

                // Only the exit code decides failure; output on standard error with exit code 0
                // still counts as success.
                if (proc.ExitCode != 0)
                {
                    if (hadErrors)
                    {
                        await ShowErrorDialog(_LocalizationService.GetValue("Error!"), errorsText);
                    }
                    UpdateLabels(_LocalizationService.GetValue("Could not extract installation file"), "Failed", PatchAction.Error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures to start or run the process, such as a missing executable, show the
                // full exception text and return false.
                await ShowErrorDialog(_LocalizationService.GetValue("Error!"), ex.ToString());

                return false;
            }
        }

        /// <summary>
        /// Writes the local time as the marker's content; a write failure is ignored, so the
        /// installation still reports success.
        /// </summary>
        private void SaveInstallationComplete()
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.WriteAllText(InstallationCompleteFile, timestamp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snapshot taken before an update: whether an installed-build receipt already exists in
        /// the shared update state directory, and the file stamps EasyAntiCheatPolicy captures from
        /// the game directory. I/O, access and argument errors give null, which makes
        /// InstallEasyAntiCheatAfterUpdateAsync skip its check.
        /// </summary>
        private static EasyAntiCheatUpdateState? CaptureEasyAntiCheatUpdateState(
            GameProfile profile)
        {
            try
            {
                var service = new WindowsEasyAntiCheatSystem(
                    profile.LauncherDirectory);
                bool hadInstalledBuild = File.Exists(
                    Path.Combine(profile.SharedUpdateStateDirectory,
                        InstalledBuildStore.ReceiptFileName));
                return new EasyAntiCheatUpdateState(
                    hadInstalledBuild,
                    EasyAntiCheatPolicy.CaptureFileState(
                        profile.GameDirectory, service.GetFileStamp));
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the snapshot with the files after the update and lets EasyAntiCheatPolicy
        /// decide whether the service must be reinstalled, with a full verification run passed as
        /// its own flag. Nothing happens without a snapshot, while a chunk update is being stopped,
        /// or when no installation is detected.
        /// </summary>
        private async Task InstallEasyAntiCheatAfterUpdateAsync(
            GameProfile profile, EasyAntiCheatUpdateState? before,
            UpdateVerificationMode verificationMode, CancellationToken token)
        {
            if (before is null || _stoppingChunkUpdate) return;

            var system = new WindowsEasyAntiCheatSystem(profile.LauncherDirectory);
            EasyAntiCheatInstallation? installation =
                EasyAntiCheatPolicy.Detect(
                    profile.GameDirectory, profile.IsSeasonal, system.FileExists);
            var after = EasyAntiCheatPolicy.CaptureFileState(
                profile.GameDirectory, system.GetFileStamp);
            if (installation is null
                || !EasyAntiCheatPolicy.ShouldInstallAfterUpdate(
                    installation,
                    verificationMode == UpdateVerificationMode.VerifyAll,
                    before.HadInstalledBuild, before.Files, after))
            {
                return;
            }

            // Once installing begins the chunk update can no longer be interrupted, and the status
            // switches to the installing text.
            CanInterruptChunkUpdate = false;
            CurrentPatchAction = ChunkStatus = _LocalizationService.GetValue(
                EasyAntiCheatInstallingStatus);

            var installer = new EasyAntiCheatServiceInstaller(system);
            try
            {
                // Fingerprinting the entire installation is CPU/I/O heavy — never freeze UI.
                EasyAntiCheatInstallPlan plan = await Task.Run(
                    () => installer.PlanInstall(installation), token);
                // A null plan means there is nothing to install.
                if (plan is not null)
                    await installer.InstallAsync(plan, token);
            }
            catch (EasyAntiCheatException ex)
            {
                // Only EasyAntiCheatException is handled here, and its dialog is suppressed while
                // the chunk update is stopping; any other exception reaches the caller.
                if (!_stoppingChunkUpdate)
                {
                    await ShowErrorDialog(
                        _LocalizationService.GetValue("Easy Anti-Cheat"),
                        DescribeEasyAntiCheatFailure(ex) + "\n\n" +
                        _LocalizationService.GetValue(
                            "Easy Anti-Cheat is required to play. The launcher will try " +
                            "again when you start the game."),
                        false,
                        token);
                }
            }
        }
    }
}
