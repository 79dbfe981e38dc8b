/*
 * Checks every input to the launcher self-update: channel settings, the manifest, versions, URLs,
 * the staging folder layout, the replacement request and the downloaded payload. Each check throws
 * InvalidDataException on the first broken rule and otherwise returns a value or nothing.
 * ValidateManifest runs the configuration checks again and then requires the payload URL to share
 * the channel URL's origin. ValidateReplacementRequest derives every helper file path from the
 * folder that holds request.json, then passes each path to the reparse-point check.
 */
using System.Reflection.PortableExecutable;
using System.Text;

namespace EvdeVia.Patching.LauncherUpdates;

/// <summary>Central policy for external launcher update contracts.</summary>
public static class LauncherUpdateValidator
{
    /// <summary>
    /// ParseVersion and ParseRemoteUri are called here only for their exceptions; their results are
    /// discarded.
    /// </summary>
    public static void ValidateConfiguration(LauncherUpdateConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ValidateChannelId(configuration.ChannelId);
        ParseVersion(configuration.Version);
        ValidateRemoteUri(ParseRemoteUri(configuration.ChannelUrl));
    }

    public static Uri ValidateManifest(LauncherUpdateManifest manifest, LauncherUpdateConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ValidateConfiguration(configuration);
        // Only schema 1 is accepted, and the channel ID must match exactly, including case.
        if (manifest.SchemaVersion != 1 ||
            !string.Equals(manifest.ChannelId, configuration.ChannelId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Launcher update schema or channel does not match this launcher.");
        }

        ParseVersion(manifest.Version);
        ValidateSha256(manifest.Sha256);
        ValidateSize(manifest.Size);
        Uri channel = ParseRemoteUri(configuration.ChannelUrl);
        Uri payload = ParseRemoteUri(manifest.Url);
        // Only scheme, host and port are compared, so the paths may differ; an HTTPS channel and
        // an HTTP payload on the same host fail because the schemes differ.
        if (!SameOrigin(channel, payload))
            throw new InvalidDataException("Launcher update payload must use the exact channel origin and transport.");
        return payload;
    }

    public static Version ParseVersion(string? value)
    {
        // Only digits and dots are allowed, at most 64 characters, and Version.TryParse then needs
        // two to four parts, so "1" fails.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 || value.Any(character => character != '.' && !char.IsAsciiDigit(character)) ||
            !Version.TryParse(value, out Version? version))
            throw new InvalidDataException("Launcher version must contain two to four numeric components.");

        return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }

    public static void ValidateSha256(string? value)
    {
        // Hex digits of either case pass; VerifyPayload later compares the hash without regard to
        // case.
        if (value is null || value.Length != 64 || value.Any(character => !char.IsAsciiHexDigit(character)))
            throw new InvalidDataException("Launcher SHA-256 must contain exactly 64 hexadecimal characters.");
    }

    public static Uri ParseRemoteUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            throw new InvalidDataException("Launcher update URL must be absolute HTTP or HTTPS.");
        ValidateRemoteUri(uri);
        return uri;
    }

    public static void ValidateRemoteUri(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // A path ending in '/' is rejected, so the URL must name a file; a bare host with path "/"
        // fails for the same reason.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(uri.IdnHost) || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("Launcher update URL must be an HTTP or HTTPS file without credentials, query or fragment.");
    }

    /// <summary>
    /// Uri.Port fills in the default port of the scheme, so an explicit 443 on HTTPS equals an
    /// omitted port.
    /// </summary>
    public static bool SameOrigin(Uri first, Uri second) => first.IsAbsoluteUri && second.IsAbsoluteUri &&
        first.Scheme.Equals(second.Scheme, StringComparison.OrdinalIgnoreCase) &&
        first.IdnHost.Equals(second.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        first.Port == second.Port;

    public static string ValidateStageDirectory(string directory)
    {
        string normalized = PathPolicy.NormalizeRoot(directory, true);
        string id = Path.GetFileName(normalized);
        string? staging = Path.GetDirectoryName(normalized);
        string? launcher = staging is null ? null : Path.GetDirectoryName(staging);
        string? root = launcher is null ? null : Path.GetDirectoryName(launcher);
        // The layout must be ROOT/Launcher/SelfUpdate/GUID, with the GUID in "N" (32 hex digits)
        // or "D" (hyphenated) form and the folder names matched without regard to case; ROOT is
        // the folder three levels above the GUID and must not be empty.
        if (!Guid.TryParseExact(id, "N", out _) && !Guid.TryParseExact(id, "D", out _) ||
            !string.Equals(Path.GetFileName(staging), "SelfUpdate", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(launcher), "Launcher", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(root))
            throw new InvalidDataException("Launcher staging directory must be ROOT/Launcher/SelfUpdate/GUID.");
        PathPolicy.RejectReparsePoints(root, normalized);
        return normalized;
    }

    public static ValidatedLauncherReplacementPaths ValidateReplacementRequest(
        LauncherReplacementRequest request, string requestPath)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.SchemaVersion != 1) throw new InvalidDataException("Unsupported launcher replacement schema.");
        ValidateChannelId(request.ChannelId);
        ParseVersion(request.Version);
        ValidateSize(request.Size);
        ValidateSha256(request.Sha256);
        ValidateSha256(request.OriginalSha256);
        // The start ticks must be positive and no greater than DateTime.MaxValue.Ticks, so they
        // can always build a valid DateTime.
        if (request.ParentProcessId <= 0 || request.ParentStartTimeUtcTicks <= 0 ||
            request.ParentStartTimeUtcTicks > DateTime.MaxValue.Ticks)
            throw new InvalidDataException("Launcher parent process identity is invalid.");
        // Null entries are rejected by Any before Sum runs, which would otherwise fail on a null;
        // each argument counts its length plus 3 as a long, and the total may not pass 30000.
        if (request.Arguments is null || request.Arguments.Length > 128 || request.Arguments.Any(argument => argument is null || argument.Contains('\0')) ||
            request.Arguments.Sum(argument => argument.Length + 3L) > 30000)
            throw new InvalidDataException("Launcher restart arguments are invalid or too long.");

        string requestFile = PathPolicy.NormalizeRoot(requestPath, true);
        if (!Path.GetFileName(requestFile).Equals("request.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher replacement descriptor must be request.json.");
        // The staging folder is taken from request.json's own folder, not from a request field, so
        // the descriptor must sit inside the GUID folder.
        string staging = ValidateStageDirectory(Path.GetDirectoryName(requestFile)!);
        // This walks up the same three levels ValidateStageDirectory checked, which is why the
        // null-forgiving operators hold.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(staging)!)!)!;
        string target = PathPolicy.NormalizeRoot(request.TargetPath, true);
        string payload = PathPolicy.NormalizeRoot(request.StagedPath, true);
        string working = PathPolicy.NormalizeRoot(request.WorkingDirectory, true);
        // The target must sit directly in ROOT, not in a subfolder, and end in ".exe"; paths are
        // compared without regard to case.
        if (!string.Equals(Path.GetDirectoryName(target), root, StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher replacement target must be an EXE directly inside the launcher root.");
        if (!payload.Equals(Path.Combine(staging, "payload.exe"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher replacement payload must be the exact staged payload.exe.");
        // The working folder is only checked to exist at this moment.
        if (!Directory.Exists(working))
            throw new InvalidDataException("Launcher restart working directory is missing.");

        // The lock name comes from the SHA-256 of the upper-cased target path, so two requests
        // naming the same target in different case share one lock file.
        string hashId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(target.ToUpperInvariant())));
        // The helper files live inside this GUID folder, while the lock and failed-release files
        // sit in ROOT/Launcher/SelfUpdate and are shared by every staging folder.
        var paths = new ValidatedLauncherReplacementPaths(
            root,
            staging,
            requestFile,
            target,
            payload,
            Path.Combine(staging, "replacement-helper.exe"),
            Path.Combine(staging, "previous.exe"),
            Path.Combine(staging, "ready.flag"),
            Path.Combine(staging, "apply.flag"),
            Path.Combine(staging, "result.json"),
            Path.Combine(staging, "replacement.log"),
            Path.Combine(root, "Launcher", "SelfUpdate", "target-" + hashId + ".lock"),
            Path.Combine(root, "Launcher", "SelfUpdate", "failed-release.json"));
        // All eleven derived paths are checked against ROOT before any of them is returned to the
        // caller.
        foreach (string protectedPath in new[] { paths.RequestPath, paths.TargetPath, paths.StagedPath, paths.HelperPath, paths.BackupPath, paths.ReadyPath, paths.ApplyPath, paths.ResultPath, paths.LogPath, paths.LockPath, paths.FailedReleasePath })
            PathPolicy.RejectReparsePoints(root, protectedPath);
        return paths;
    }

    public static string ComputeSha256(string path)
    {
        // FileShare.Read | FileShare.Delete lets other readers open the file, and lets it be
        // deleted or renamed, while it is hashed; the result is upper-case hex.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Size and hash are checked before the file is opened, so bad manifest values throw without
    /// any disk access.
    /// </summary>
    public static void VerifyPayload(string path, long size, string sha256, bool requireAmd64Executable = true)
    {
        ValidateSize(size);
        ValidateSha256(sha256);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        VerifyPayload(stream, size, sha256, requireAmd64Executable);
    }

    public static void VerifyPayload(Stream stream, long size, string sha256, bool requireAmd64Executable = true)
    {
        ValidateSize(size);
        ValidateSha256(sha256);
        // The stream must be seekable, because it is rewound twice, and its length must equal the
        // manifest size exactly.
        if (!stream.CanSeek || stream.Length != size)
            throw new InvalidDataException("Launcher payload size does not match the manifest.");
        stream.Position = 0;
        // Hashing starts at the current position, so the rewind above is needed; the
        // case-insensitive compare accepts a lower-case manifest hash against the upper-case
        // result.
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher payload SHA-256 does not match the manifest.");
        if (!requireAmd64Executable) return;
        // Hashing read to the end, so the stream is rewound again before the PE headers are read.
        stream.Position = 0;
        try
        {
            // LeaveOpen keeps the caller's stream usable after the reader is disposed.
            using var reader = new PEReader(stream, PEStreamOptions.LeaveOpen);
            PEHeaders h = reader.PEHeaders;
            // A missing optional PE header makes Magic null, which is not PE32Plus, so such files
            // are rejected along with non-AMD64 images, non-executables and DLLs.
            if (h.CoffHeader.Machine != Machine.Amd64 || h.PEHeader?.Magic != PEMagic.PE32Plus ||
                (h.CoffHeader.Characteristics & Characteristics.ExecutableImage) == 0 ||
                (h.CoffHeader.Characteristics & Characteristics.Dll) != 0)
                throw new InvalidDataException("Launcher payload must be a Windows AMD64 executable.");
        }
        catch (BadImageFormatException exception) { throw new InvalidDataException("Launcher payload is not a valid Windows executable.", exception); }
    }

    private static void ValidateSize(long size)
    {
        // Zero and negative sizes fail, as do sizes above LauncherUpdateProtocol.MaxPayloadBytes.
        if (size <= 0 || size > LauncherUpdateProtocol.MaxPayloadBytes)
            throw new InvalidDataException("Launcher payload size is invalid or exceeds the 512 MiB limit.");
    }

    private static void ValidateChannelId(string? value)
    {
        // An ID needs 1 to 80 characters from ASCII letters, digits, '-', '_' and '.'; IDs that
        // are empty or only whitespace fail the first test.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80 || value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_' && character != '.'))
            throw new InvalidDataException("Launcher channel ID contains invalid characters.");
    }
}
