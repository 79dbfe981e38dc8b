/*
 * Carries out the helper side of a launcher self-update, driven by a staged request.json. Before
 * doing anything, it checks the request, the staged payload hash and version, the installed
 * launcher hash, and that the parent process really is the launcher. It then writes a ready flag
 * and polls until the launcher both drops an apply flag and exits. After that it re-checks
 * everything, swaps the staged executable in with File.Replace while keeping a backup, and
 * restarts the launcher. If a step fails after the swap, it swaps back and restarts the original.
 * Every outcome is written as a log line and a result JSON in the stage, and the return value is 0
 * on success and 1 on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using EvdeVia.Patching;
using EvdeVia.Patching.LauncherUpdates;

namespace EvdeVia.Update;

public static class LauncherReplacement
{
    private static readonly TimeSpan ParentExitTimeout = TimeSpan.FromSeconds(60);

    public static int Run(string requestPath)
    {
        // These locals are set as the run progresses and steer the catch block: applyRequested
        // records a rejected release, and swapped triggers rollback.
        ValidatedLauncherReplacementPaths? paths = null;
        LauncherReplacementRequest? request = null;
        var applyRequested = false;
        var swapped = false;
        var rolledBack = false;
        FileStream? targetLock = null;
        Process? parent = null;
        int? restartedProcessId = null;
        try
        {
            request = ReadRequest(requestPath);
            paths = LauncherUpdateValidator.ValidateReplacementRequest(request, requestPath);
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Launcher replacement requires Windows.");
            if (Environment.ProcessPath is null ||
                !Path.GetFullPath(Environment.ProcessPath).Equals(paths.HelperPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Replacement helper must run from the exact staged replacement-helper.exe.");
            // If any of these files already exist, this stage has already run, so each stage can
            // be applied at most once.
            if (File.Exists(paths.BackupPath) || File.Exists(paths.ReadyPath) || File.Exists(paths.ApplyPath) ||
                File.Exists(paths.ResultPath)) throw new InvalidDataException("Launcher replacement stage has already been used.");
            // The lock is opened with FileShare.None and held until finally, so a second helper on
            // the same stage fails right here and returns 1.
            targetLock = new FileStream(paths.LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            VerifyOriginal(paths, request);
            LauncherUpdateValidator.VerifyPayload(paths.StagedPath, request.Size, request.Sha256, true);
            VerifyNativeVersion(paths, request);
            // The parent may still be running the target, so its id is the only exception passed
            // to the process check below.
            parent = OpenExactParent(request, paths.TargetPath);
            EnsureNoOtherTargetProcess(paths.TargetPath, parent.Id);
            Log(paths, "Payload, original launcher and exact parent identity verified.");
            WriteFlag(paths, paths.ReadyPath);
            Log(paths, "Ready; waiting for explicit apply and orderly launcher exit.");
            var timer = Stopwatch.StartNew();
            // The loop polls every 100 ms and ends only when the parent exits. Once the apply flag
            // has been seen, applyRequested stays true even if the file later vanishes. The
            // 60-second limit is counted from the moment the ready flag is written.
            while (true)
            {
                PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.ApplyPath);
                if (File.Exists(paths.ApplyPath)) applyRequested = true;
                if (parent.HasExited)
                {
                    if (!applyRequested) throw new InvalidOperationException("Launcher exited without authorizing replacement.");
                    break;
                }
                if (timer.Elapsed >= ParentExitTimeout)
                    throw new TimeoutException("Launcher did not authorize replacement and exit within 60 seconds.");
                System.Threading.Thread.Sleep(100);
            }
            // Now that the parent is gone, no process other than this helper may be running the
            // target.
            EnsureNoOtherTargetProcess(paths.TargetPath);
            // Paths and versions are checked again because the files may have changed while the
            // helper waited.
            paths = LauncherUpdateValidator.ValidateReplacementRequest(request, requestPath);
            VerifyNativeVersion(paths, request);
            // Both hashes are taken from these open handles, which other processes cannot write to
            // while the handles are open.
            using (var targetCheck = new FileStream(paths.TargetPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (var payloadCheck = new FileStream(paths.StagedPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                VerifyOriginal(targetCheck, request);
                LauncherUpdateValidator.VerifyPayload(payloadCheck, request.Size, request.Sha256, true);
            }
            // This check is repeated just before the swap, to shorten the gap in which a new
            // launcher process could start.
            EnsureNoOtherTargetProcess(paths.TargetPath);
            PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.TargetPath);
            PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.StagedPath);
            PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.BackupPath);
            if (File.Exists(paths.BackupPath)) throw new InvalidDataException("Launcher backup path already exists.");
            // Afterward the target holds the new build, the backup holds the original, and the
            // staged file name no longer exists.
            File.Replace(paths.StagedPath, paths.TargetPath, paths.BackupPath, false);
            swapped = true;
            Log(paths, "Launcher atomically replaced; original preserved as previous.exe.");
            // Because swapped is already true, a mismatch here goes through the rollback path.
            if (!LauncherUpdateValidator.ComputeSha256(paths.BackupPath).Equals(request.OriginalSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Original launcher changed during atomic replacement; restart cancelled.");
            LauncherUpdateValidator.VerifyPayload(paths.TargetPath, request.Size, request.Sha256, true);
            restartedProcessId = StartLauncher(paths, request);
            Log(paths, "Updated launcher restarted.");
            WriteResult(paths, request, success: true, rolledBack: false, "Launcher updated and restarted.", restartedProcessId);
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Launcher replacement failed: " + exception.Message);
            if (paths is not null && request is not null)
            {
                TryLog(paths, "Replacement failed: " + exception.Message);
                // A failed release is recorded only if the launcher had authorized the apply.
                if (applyRequested) TryWriteFailedRelease(paths, request);
                if (swapped)
                {
                    try
                    {
                        EnsureNoOtherTargetProcess(paths.TargetPath);
                        PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.BackupPath);
                        PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.TargetPath);
                        if (!LauncherUpdateValidator.ComputeSha256(paths.BackupPath).Equals(request.OriginalSha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Original launcher backup hash changed; rollback aborted.");
                        if (!LauncherUpdateValidator.ComputeSha256(paths.TargetPath).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Replacement target changed; rollback aborted.");
                        // The reverse Replace puts the original back and moves the new build to
                        // the staged path.
                        File.Replace(paths.BackupPath, paths.TargetPath, paths.StagedPath, false);
                        rolledBack = true;
                        VerifyOriginal(paths, request);
                        restartedProcessId = StartLauncher(paths, request);
                        TryLog(paths, "Original launcher restored and restarted after failed update.");
                    }
                    catch (Exception rollbackException)
                    {
                        TryLog(paths, "Rollback/restart failed: " + rollbackException.Message);
                        // Wrapping both exceptions lets the result message carry the update
                        // failure and the rollback failure together.
                        exception = new AggregateException(exception, rollbackException);
                    }
                }
                TryWriteResult(paths, request, rolledBack, exception.Message, restartedProcessId);
                // Removing the ready flag means a failed stage does not go on advertising that it
                // is ready.
                TryDeleteReady(paths);
            }
            return 1;
        }
        finally
        {
            // Runs on every path, releasing the parent handle and the stage lock.
            parent?.Dispose();
            targetLock?.Dispose();
        }
    }

    /// <summary>
    /// The path must be inside a valid stage directory and be named request.json. An empty file or
    /// one over MaxRequestBytes is rejected before it is parsed, and a JSON literal null throws
    /// "empty".
    /// </summary>
    private static LauncherReplacementRequest ReadRequest(string path)
    {
        var canonicalPath = PathPolicy.NormalizeRoot(path, requireExisting: true);
        LauncherUpdateValidator.ValidateStageDirectory(Path.GetDirectoryName(canonicalPath));
        if (!Path.GetFileName(canonicalPath).Equals("request.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Replacement descriptor must be the staged request.json.");
        using var stream = new FileStream(canonicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > LauncherUpdateProtocol.MaxRequestBytes) throw new InvalidDataException("Replacement descriptor exceeds its size limit.");
        return JsonSerializer.Deserialize<LauncherReplacementRequest>(stream, LauncherUpdateProtocol.JsonOptions) ??
               throw new InvalidDataException("Replacement descriptor is empty.");
    }

    /// <summary>
    /// The process id alone is not trusted: its UTC start-time ticks and main-module path must also
    /// match, which rules out a reused process id. On failure the process handle is disposed here;
    /// on success the caller owns it.
    /// </summary>
    private static Process OpenExactParent(LauncherReplacementRequest request, string target)
    {
        var process = Process.GetProcessById(request.ParentProcessId);
        try
        {
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != request.ParentStartTimeUtcTicks ||
                process.MainModule?.FileName is not { } fileName ||
                !Path.GetFullPath(fileName).Equals(target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Replacement parent PID, start time or executable path does not match the launcher.");
            return process;
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Processes are found by the file name without extension, then confirmed by their full path.
    /// The default id of -1 exempts nobody but this helper. An InvalidOperationException is ignored
    /// only if that process has exited in the meantime.
    /// </summary>
    private static void EnsureNoOtherTargetProcess(string target, int allowedParentId = -1)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
        using (process)
        {
            if (process.Id == allowedParentId || process.Id == Environment.ProcessId) continue;
            try
            {
                if (process.HasExited) continue;
                var fullPath = process.MainModule?.FileName ?? throw new InvalidOperationException("Unable to establish another launcher's executable path.");
                if (Path.GetFullPath(fullPath).Equals(target, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Another process is running the exact launcher target; replacement cancelled.");
            }
            catch (InvalidOperationException) when (process.HasExited) { }
        }
    }

    private static void VerifyOriginal(ValidatedLauncherReplacementPaths paths, LauncherReplacementRequest request)
    {
        PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.TargetPath);
        using var original = new FileStream(paths.TargetPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        VerifyOriginal(original, request);
    }

    /// <summary>
    /// The stream is rewound so that a handle which was already read is hashed from the start. The
    /// hex string is uppercase, so the comparison ignores case.
    /// </summary>
    private static void VerifyOriginal(Stream stream, LauncherReplacementRequest request)
    {
        stream.Position = 0;
        var sha = Convert.ToHexString(SHA256.HashData(stream));
        if (!sha.Equals(request.OriginalSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed launcher changed after staging; replacement cancelled.");
    }

    /// <summary>
    /// The staged FileVersion must parse to the same value as request.Version. The installed
    /// version is compared only if it parses; for example, an expected version equal to the
    /// installed one is rejected as not newer.
    /// </summary>
    private static void VerifyNativeVersion(ValidatedLauncherReplacementPaths paths, LauncherReplacementRequest request)
    {
        var expected = LauncherUpdateValidator.ParseVersion(request.Version);
        if (FileVersionInfo.GetVersionInfo(paths.StagedPath).FileVersion is not { } nativeVersion ||
            LauncherUpdateValidator.ParseVersion(nativeVersion) != expected)
            throw new InvalidDataException("Staged launcher native file version differs from the requested update version.");
        var current = FileVersionInfo.GetVersionInfo(paths.TargetPath);
        if (Version.TryParse(current.FileVersion, out var currentVersion) &&
            expected <= LauncherUpdateValidator.ParseVersion(currentVersion.ToString()))
            throw new InvalidDataException("Launcher replacement must be newer than the installed executable.");
    }

    /// <summary>
    /// The working directory must exist. Arguments go through ArgumentList one by one, so no
    /// quoting is needed. If the process exits within 1 second, that is treated as a failed start.
    /// Otherwise the method returns its id, and disposing the handle leaves the process running.
    /// </summary>
    private static int StartLauncher(ValidatedLauncherReplacementPaths paths, LauncherReplacementRequest request)
    {
        PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.TargetPath);
        PathPolicy.NormalizeRoot(request.WorkingDirectory, requireExisting: true);
        var startInfo = new ProcessStartInfo(paths.TargetPath)
        {
            UseShellExecute = false,
            WorkingDirectory = request.WorkingDirectory
        };
        foreach (var argument in request.Arguments) startInfo.ArgumentList.Add(argument);
        var started = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to restart launcher.");
        try
        {
            if (started.WaitForExit(1_000)) throw new InvalidOperationException("Restarted launcher exited before startup completed (exit code " + started.ExitCode + ").");
            return started.Id;
        }
        finally { started?.Dispose(); }
    }

    /// <summary>
    /// CreateNew throws if the flag already exists. The flag is flushed to disk before the caller
    /// logs that it is ready.
    /// </summary>
    private static void WriteFlag(ValidatedLauncherReplacementPaths paths, string path)
    {
        PathPolicy.RejectReparsePoints(paths.RootDirectory, path);
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        file.Write("ready"u8);
        file.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Each line starts with a UTC round-trip ("O") timestamp.
    /// </summary>
    private static void Log(ValidatedLauncherReplacementPaths paths, string message)
    {
        PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.LogPath);
        File.AppendAllText(paths.LogPath, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
    }

    private static void WriteResult(ValidatedLauncherReplacementPaths paths, LauncherReplacementRequest request, bool success, bool rolledBack,
        string message, int? restarted)
    {
        PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.ResultPath);
        File.WriteAllText(paths.ResultPath, JsonSerializer.Serialize(new LauncherReplacementResult
        {
            ChannelId = request.ChannelId, Version = request.Version, Success = success, RolledBack = rolledBack,
            Message = message, CompletedAtUtc = DateTime.UtcNow, RestartedProcessId = restarted
        }, LauncherUpdateProtocol.JsonOptions));
    }

    /// <summary>
    /// Stores the version and hash of the rejected build. A failure here is only reported on
    /// stderr, so the failure path can carry on.
    /// </summary>
    private static void TryWriteFailedRelease(ValidatedLauncherReplacementPaths paths, LauncherReplacementRequest request)
    {
        try
        {
            PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.FailedReleasePath);
            File.WriteAllText(paths.FailedReleasePath, JsonSerializer.Serialize(new FailedLauncherRelease
            {
                Version = request.Version, Sha256 = request.Sha256
            }, LauncherUpdateProtocol.JsonOptions));
        }
        catch (Exception exception) { Console.Error.WriteLine("Could not record rejected launcher release: " + exception.Message); }
    }
    /// <summary>
    /// The Try helpers below swallow their own errors, so that writing the log, the result or the
    /// flag cannot hide the original failure.
    /// </summary>
    private static void TryLog(ValidatedLauncherReplacementPaths paths, string message)
    { try { Log(paths, message); } catch (Exception exception) { Console.Error.WriteLine(exception.Message); } }
    private static void TryWriteResult(ValidatedLauncherReplacementPaths paths, LauncherReplacementRequest request,
        bool rolledBack, string message, int? restarted)
    { try { WriteResult(paths, request, false, rolledBack, message, restarted); } catch (Exception exception) { Console.Error.WriteLine(exception.Message); } }
    private static void TryDeleteReady(ValidatedLauncherReplacementPaths paths)
    { try { PathPolicy.RejectReparsePoints(paths.RootDirectory, paths.ReadyPath); File.Delete(paths.ReadyPath); } catch { } }
}
