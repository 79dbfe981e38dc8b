/*
 * Decides whether a game directory ships Easy Anti-Cheat, when its service installer should run
 * after an update, and how to start that installer with elevation. It also maintains a small JSON
 * file of product IDs and installer hashes. Detect resolves the three file paths, and
 * CaptureFileState takes a snapshot of the same files before and after an update so that
 * ShouldInstallAfterUpdate can compare the two. ParseProductId reads the ID from the settings
 * file, and CreateInstallerStartInfo passes it to the installer. File existence and stamp checks
 * come in as delegates supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using EvdeVia.Patching;

namespace EvdeVia.Helpers;

/// <summary>Resolved Easy Anti-Cheat file paths inside a game directory.</summary>
internal sealed record EasyAntiCheatInstallation(
    string BootstrapperPath,
    string SettingsPath,
    string InstallerPath)
{
    /// <summary>
    /// Used as the working directory when the installer process is started.
    /// </summary>
    public string InstallerDirectory => Path.GetDirectoryName(InstallerPath);
}

/// <summary>Length and last write time of an Easy Anti-Cheat file.</summary>
internal readonly record struct EasyAntiCheatFileStamp(long Length, DateTime LastWriteTimeUtc);

/// <summary>Present and absent Easy Anti-Cheat files before and after patching.</summary>
internal sealed record EasyAntiCheatFileState(
    EasyAntiCheatFileStamp? Bootstrapper,
    EasyAntiCheatFileStamp? Settings,
    EasyAntiCheatFileStamp? Installer);

/// <summary>
/// Pairs a detected installation with the install record that describes it.
/// </summary>
internal sealed record EasyAntiCheatInstallPlan(
    EasyAntiCheatInstallation Installation,
    EasyAntiCheatInstallRecord Record);

internal enum EasyAntiCheatFailure
{
    MissingInstaller,
    InvalidInstaller,
    InvalidSettings,
    InstallerFailed,
    RecordFailed,
    Cancelled,
    TimedOut
}

/// <summary>
/// Carries a failure category and an optional exit code, which stays null unless the caller
/// supplies one.
/// </summary>
internal sealed class EasyAntiCheatException : Exception
{
    public EasyAntiCheatException(
        EasyAntiCheatFailure failure,
        string message,
        Exception innerException = null,
        int? exitCode = null) : base(message, innerException)
    {
        Failure = failure;
        ExitCode = exitCode;
    }

    public EasyAntiCheatFailure Failure { get; }

    public int? ExitCode { get; }
}

/// <summary>Side-effect-free detection and command construction for EAC.</summary>
internal static class EasyAntiCheatPolicy
{
    public const string ServiceName = "EasyAntiCheat_EOS";
    public const string BootstrapperRelativePath = "start_protected_game.exe";
    public const string SettingsRelativePath = "EasyAntiCheat/Settings.json";
    public const string InstallerRelativePath = "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe";
    public static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Accepts trailing commas and skips comments, so settings files edited by hand still parse.
    /// </summary>
    private static readonly JsonDocumentOptions SettingsJsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Returns null for seasonal builds, or when either the bootstrapper or the settings file is
    /// missing. The installer's existence is not checked here, so InstallerPath can name a file
    /// that does not exist.
    /// </summary>
    public static EasyAntiCheatInstallation Detect(
        string gameDirectory,
        bool isSeasonal,
        Func<string, bool> fileExists)
    {
        if (isSeasonal)
            return null;

        // fileExists receives paths joined with Combine, while the returned paths come from
        // PathPolicy.Resolve.
        if (!fileExists(Combine(gameDirectory, BootstrapperRelativePath)) ||
            !fileExists(Combine(gameDirectory, SettingsRelativePath)))
        {
            return null;
        }

        return new EasyAntiCheatInstallation(
            PathPolicy.Resolve(gameDirectory, BootstrapperRelativePath),
            PathPolicy.Resolve(gameDirectory, SettingsRelativePath),
            PathPolicy.Resolve(gameDirectory, InstallerRelativePath));
    }

    /// <summary>
    /// A null stamp marks a file as absent. Because the state is a record, two snapshots compare
    /// equal only when all three stamps match by value.
    /// </summary>
    public static EasyAntiCheatFileState CaptureFileState(
        string gameDirectory,
        Func<string, EasyAntiCheatFileStamp?> stamp)
    {
        return new EasyAntiCheatFileState(
            stamp(Combine(gameDirectory, BootstrapperRelativePath)),
            stamp(Combine(gameDirectory, SettingsRelativePath)),
            stamp(Combine(gameDirectory, InstallerRelativePath)));
    }

    public static bool ShouldInstallAfterUpdate(
        EasyAntiCheatInstallation installation,
        bool verifiedAllFiles,
        bool hadInstalledBuild,
        EasyAntiCheatFileState before,
        EasyAntiCheatFileState after)
    {
        // Installs when files were verified, or when no build was installed before, or when the
        // snapshots differ. For example, a settings file that grows from 120 to 130 bytes makes
        // before differ from after. If either snapshot is null, only the first two reasons can
        // trigger an install.
        return installation != null &&
               (verifiedAllFiles ||
                !hadInstalledBuild ||
                (before != null && after != null && before != after));
    }

    public static string ParseProductId(string settingsJson)
    {
        ArgumentNullException.ThrowIfNull(settingsJson);
        // Removes a byte order mark left in the decoded text before parsing.
        if (settingsJson.StartsWith('\uFEFF'))
            settingsJson = settingsJson[1..];

        try
        {
            using var document = JsonDocument.Parse(settingsJson, SettingsJsonOptions);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Easy Anti-Cheat settings must be a JSON object.");

            string productId = null;
            int productIdCount = 0;
            // NameEquals compares names exactly, so "ProductId" is not counted. Duplicate keys are
            // all counted: {"productid":"a","productid":"b"} gives a count of 2 and is rejected. A
            // value that is not a string becomes null and then fails validation.
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (property.NameEquals("productid"))
                {
                    productIdCount++;
                    productId = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()
                        : null;
                }
            }

            if (productIdCount != 1 || !IsValidProductId(productId))
                throw new InvalidDataException("Easy Anti-Cheat settings must contain exactly one valid productid.");

            return productId;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Easy Anti-Cheat settings are not valid JSON.", exception);
        }
    }

    /// <summary>1..64 ASCII letters, digits, hyphens or underscores.</summary>
    public static bool IsValidProductId(string productId)
    {
        // Rejects null, empty and 65-character IDs, as well as non-ASCII letters such as accented
        // ones. This keeps the ID a single token when it is placed on the installer command line.
        return productId is { Length: >= 1 and <= 64 } &&
               productId.All(character =>
                   char.IsAsciiLetterOrDigit(character) ||
                   character is '-' or '_');
    }

    public static ProcessStartInfo CreateInstallerStartInfo(
        EasyAntiCheatInstallation installation,
        string productId)
    {
        ArgumentNullException.ThrowIfNull(installation);
        if (!IsValidProductId(productId))
            throw new InvalidDataException("The Easy Anti-Cheat product ID is invalid.");

        // Shell execution with the "runas" verb asks Windows for elevation and runs the installer
        // as "install <productId>" in a hidden window.
        return new ProcessStartInfo(installation.InstallerPath)
        {
            Arguments = "install " + productId,
            WorkingDirectory = installation.InstallerDirectory,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
    }

    /// <summary>
    /// The record file sits at
    /// &lt;launcherDirectory&gt;/Launcher/EasyAntiCheat/service-install.json.
    /// </summary>
    public static string GetInstallRecordPath(string launcherDirectory)
    {
        return Path.Combine(
            launcherDirectory,
            "Launcher",
            "EasyAntiCheat",
            "service-install.json");
    }

    private static string Combine(string gameDirectory, string relativePath)
    {
        // The relative constants use forward slashes, which are converted to the platform
        // separator here.
        return Path.Combine(gameDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
    }
}

/// <summary>One observed productid and the installer's length and hash.</summary>
internal sealed record EasyAntiCheatInstallRecord(
    string ProductId,
    long InstallerLength,
    string InstallerSha256)
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>Distinct records retained in the record file.</summary>
    public const int MaximumEntries = 16;

    /// <summary>
    /// Returns the new file text without writing it. Any existing entry equal to this record by
    /// product ID, length and hash is removed first, so a repeated install moves to the end with a
    /// fresh timestamp.
    /// </summary>
    public string AddTo(string recordFile, DateTimeOffset recordedUtc)
    {
        var entries = ReadValidEntries(recordFile)
            .Where(entry => ToRecord(entry) != this)
            .ToList();

        entries.Add(new StoredInstall
        {
            ProductId = ProductId,
            InstallerLength = InstallerLength,
            InstallerSha256 = InstallerSha256,
            RecordedUtc = recordedUtc
        });

        // Trims the oldest entries from the front. For example, 16 kept entries plus the new one
        // makes 17, so index 0 is removed.
        if (entries.Count > MaximumEntries)
            entries.RemoveRange(0, entries.Count - MaximumEntries);

        var file = new StoredFile
        {
            SchemaVersion = CurrentSchemaVersion,
            Installs = entries
        };

        return JsonSerializer.Serialize(file, JsonOptions);
    }

    public static IReadOnlyList<EasyAntiCheatInstallRecord> ParseAll(string recordFile)
    {
        return ReadValidEntries(recordFile).Select(ToRecord).ToList();
    }

    /// <summary>
    /// Empty text, the JSON literal null, another schema version, a missing Installs list and
    /// malformed JSON all yield an empty list, so AddTo replaces a damaged file instead of failing.
    /// Entries rejected by ToRecord are dropped.
    /// </summary>
    private static List<StoredInstall> ReadValidEntries(string recordFile)
    {
        if (string.IsNullOrWhiteSpace(recordFile))
            return new List<StoredInstall>();

        try
        {
            // Uses default options, so property names match case-sensitively, which is the same
            // PascalCase that AddTo writes.
            var file = JsonSerializer.Deserialize<StoredFile>(recordFile);
            if (file == null ||
                file.SchemaVersion != CurrentSchemaVersion ||
                file.Installs == null)
            {
                return new List<StoredInstall>();
            }

            return file.Installs
                .Where(entry => entry != null && ToRecord(entry) != null)
                .ToList();
        }
        catch (JsonException)
        {
            return new List<StoredInstall>();
        }
    }

    private static EasyAntiCheatInstallRecord ToRecord(StoredInstall entry)
    {
        // The hash must be exactly 64 lowercase hex characters, so uppercase is rejected. A length
        // of zero is allowed, but a negative length is not.
        if (!EasyAntiCheatPolicy.IsValidProductId(entry.ProductId) ||
            entry.InstallerLength < 0 ||
            entry.InstallerSha256 is not { Length: 64 } sha256 ||
            !sha256.All(character => (character is >= '0' and <= '9') ||
                                     (character is >= 'a' and <= 'f')))
        {
            return null;
        }

        return new EasyAntiCheatInstallRecord(
            entry.ProductId,
            entry.InstallerLength,
            sha256);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed class StoredFile
    {
        public int SchemaVersion { get; set; }
        public List<StoredInstall> Installs { get; set; }
    }

    /// <summary>
    /// RecordedUtc is stored in the file, but ToRecord ignores it, so it plays no part in
    /// deduplication.
    /// </summary>
    private sealed class StoredInstall
    {
        public string ProductId { get; set; }
        public long InstallerLength { get; set; }
        public string InstallerSha256 { get; set; }
        public DateTimeOffset RecordedUtc { get; set; }
    }
}
