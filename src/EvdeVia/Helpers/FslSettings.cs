using System.Diagnostics;
using System.IO;

namespace EvdeVia.Helpers;

/// <summary>
/// The client start protection: when the game folder ships <c>fsl.integrity</c>, the client runs as a
/// padded per-login-group copy <c>Brasatec_&lt;group&gt;.exe</c> beside the original.
/// </summary>
internal static class FslSettings
{
    public const int SecurityCooldownSeconds = 10;
    public const int EasyLoginSecurityCooldownSeconds = 20;
    private const int PaddingBlock = 4096;

    private static string GameDirectory => GameProfile.Current.GameDirectory;

    public static bool DoesIntegrityExist(bool easyLogin) => File.Exists(Path.Combine(GameDirectory, "fsl.integrity"));

    public static bool DoesExecutableExist(bool easyLogin) => File.Exists(GameProfile.Current.GameExecutablePath);

    public static string ProtectedClientPath(string loginGroup) => Path.Combine(GameDirectory, $"Brasatec_{loginGroup}.exe");

    /// <summary>Copies the client for the group and pads it with zeros to a whole block.</summary>
    public static bool ProtectClientPadded(bool easyLogin, string loginGroup)
    {
        try
        {
            var target = ProtectedClientPath(loginGroup);
            // Overwriting re-copies the current client on every protection.
            File.Copy(GameProfile.Current.GameExecutablePath, target, overwrite: true);
            using var stream = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.None);
            // Rounds the length up to the next multiple of 4096, and the added bytes are zeros:
            // 10,000 bytes become 12,288; an exact multiple stays as it is.
            stream.SetLength((stream.Length + PaddingBlock - 1) / PaddingBlock * PaddingBlock);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool StartProtectedClient(bool easyLogin, string loginGroup, out Process? process)
    {
        var protectedClient = ProtectedClientPath(loginGroup);
        // Falls back to the original client when no copy exists for the group.
        var path = File.Exists(protectedClient) ? protectedClient : GameProfile.Current.GameExecutablePath;
        // The client starts in the game folder, whichever file is used.
        process = Process.Start(new ProcessStartInfo(path) { WorkingDirectory = GameDirectory, UseShellExecute = false });
        return process is not null;
    }
}

/// <summary>Removes the protected client copy of a login server whose start failed.</summary>
internal static class ClientLoginServerResolver
{
    /// <summary>
    /// Runs off the calling thread. False when no file was deleted; failures are logged, not
    /// thrown.
    /// </summary>
    public static Task<bool> RemoveMatchingClientAsync(string clientFileName, string? loginServer, Action<Exception> log) => Task.Run(() =>
    {
        try
        {
            // GetFileName drops any directory part, so only a file directly in the game folder can
            // be deleted.
            var path = Path.Combine(GameProfile.Current.GameDirectory, Path.GetFileName(clientFileName));
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log(exception);
            return false;
        }
    });
}
