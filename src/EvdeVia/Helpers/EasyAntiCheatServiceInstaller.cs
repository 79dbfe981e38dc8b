using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace EvdeVia.Helpers;

/// <summary>What the Easy Anti-Cheat installer needs from Windows: files, the service and the install record.</summary>
internal sealed class WindowsEasyAntiCheatSystem(string launcherDirectory)
{
    /// <summary>
    /// The Windows cancelled error, which Process.Start raises when the elevation prompt is
    /// declined.
    /// </summary>
    private const int CancelledByUser = 1223;

    public string RecordPath => EasyAntiCheatPolicy.GetInstallRecordPath(launcherDirectory);

    public bool FileExists(string path) => File.Exists(path);

    public EasyAntiCheatFileStamp? GetFileStamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? new EasyAntiCheatFileStamp(info.Length, info.LastWriteTimeUtc) : null;
    }

    public bool IsServiceInstalled()
    {
        // Off Windows the service is never reported installed.
        if (!OperatingSystem.IsWindows()) return false;
        // The service counts as installed when its registry key exists.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + EasyAntiCheatPolicy.ServiceName);
        return key is not null;
    }

    /// <summary>
    /// A missing record file reads as empty, which parses to no records.
    /// </summary>
    public string ReadRecordFile() => File.Exists(RecordPath) ? File.ReadAllText(RecordPath) : string.Empty;

    public void WriteRecordFile(string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        // Written beside the target and moved over it, so readers see the old record or the whole
        // new one, not a half-written file.
        File.WriteAllText(RecordPath + ".tmp", contents);
        File.Move(RecordPath + ".tmp", RecordPath, overwrite: true);
    }

    /// <summary>Runs the elevated installer; null when the permission prompt was cancelled.</summary>
    public async Task<int?> RunAsync(ProcessStartInfo start, TimeSpan timeout, CancellationToken token)
    {
        Process? process;
        try { process = Process.Start(start); }
        catch (Win32Exception error) when (error.NativeErrorCode == CancelledByUser) { return null; }
        if (process is null) throw new IOException("The Easy Anti-Cheat installer did not start.");
        using (process)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source fires on the caller's token or on the timeout, whichever comes
            // first.
            timeoutSource.CancelAfter(timeout);
            try { await process.WaitForExitAsync(timeoutSource.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException(); }
            return process.ExitCode;
        }
    }
}

/// <summary>Installs the Easy Anti-Cheat service when the game ships an installer the launcher has not
/// yet installed, and keeps a record of what it installed.</summary>
internal sealed class EasyAntiCheatServiceInstaller(WindowsEasyAntiCheatSystem system)
{
    /// <summary>Null when nothing needs installing. Without <paramref name="allowFirstInstall"/> a service that
    /// is present but was never installed by the launcher is left as it is.</summary>
    public EasyAntiCheatInstallPlan? PlanInstall(EasyAntiCheatInstallation installation, bool allowFirstInstall = true)
    {
        if (!system.FileExists(installation.InstallerPath))
            throw new EasyAntiCheatException(EasyAntiCheatFailure.MissingInstaller, "The Easy Anti-Cheat installer is missing.");
        string productId;
        try { productId = EasyAntiCheatPolicy.ParseProductId(File.ReadAllText(installation.SettingsPath)); }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            throw new EasyAntiCheatException(EasyAntiCheatFailure.InvalidSettings, error.Message, error);
        }
        EasyAntiCheatInstallRecord record;
        try
        {
            using var stream = File.OpenRead(installation.InstallerPath);
            // The record ties the product id to the installer's exact length and lowercase SHA-256
            // hash.
            record = new EasyAntiCheatInstallRecord(productId, stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
        }
        catch (IOException error)
        {
            throw new EasyAntiCheatException(EasyAntiCheatFailure.InvalidInstaller, error.Message, error);
        }
        var records = EasyAntiCheatInstallRecord.ParseAll(system.ReadRecordFile());
        bool installed = system.IsServiceInstalled();
        // Skip only when the service exists and either this exact installer and id were already
        // recorded, or first installs are off and nothing was ever recorded. A missing service is
        // always installed.
        if (installed && (records.Contains(record) || (!allowFirstInstall && records.Count == 0)))
            return null;
        return new EasyAntiCheatInstallPlan(installation, record);
    }

    public async Task InstallAsync(EasyAntiCheatInstallPlan plan, CancellationToken token)
    {
        int? exitCode;
        try
        {
            exitCode = await system.RunAsync(EasyAntiCheatPolicy.CreateInstallerStartInfo(plan.Installation, plan.Record.ProductId),
                EasyAntiCheatPolicy.InstallTimeout, token);
        }
        catch (TimeoutException error)
        {
            throw new EasyAntiCheatException(EasyAntiCheatFailure.TimedOut, "The Easy Anti-Cheat installer timed out.", error);
        }
        catch (Exception error) when (error is Win32Exception or IOException)
        {
            throw new EasyAntiCheatException(EasyAntiCheatFailure.InvalidInstaller, error.Message, error);
        }
        // Null means the permission prompt was declined.
        if (exitCode is null)
            throw new EasyAntiCheatException(EasyAntiCheatFailure.Cancelled, "The Easy Anti-Cheat installation was cancelled.");
        if (exitCode != 0)
            throw new EasyAntiCheatException(EasyAntiCheatFailure.InstallerFailed, "The Easy Anti-Cheat installer failed.", exitCode: exitCode);
        // The record is written only after a zero exit. The file is re-read first, so entries
        // written meanwhile are kept.
        try { system.WriteRecordFile(plan.Record.AddTo(system.ReadRecordFile(), DateTimeOffset.UtcNow)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new EasyAntiCheatException(EasyAntiCheatFailure.RecordFailed, error.Message, error);
        }
    }
}
