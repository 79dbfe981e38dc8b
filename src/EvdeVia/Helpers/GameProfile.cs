using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using EvdeVia.Services;

namespace EvdeVia.Helpers;

/// <summary>The installation marker: <c>Launcher/installation.json</c> in the launcher root.</summary>
public sealed class LauncherInstallation
{
    public string GameId { get; set; } = string.Empty;
    public string InstallDirectory { get; set; } = string.Empty;
    public string? OriginalGameId { get; set; }
    /// <summary>
    /// The default used when the marker does not name the shared World directory.
    /// </summary>
    public string ZallavexWorldRelativeDirectory { get; set; } = "Games/ZallavexWorld";
}

/// <summary>Where a chunk-updated game is published (<c>ZallavexWorld.json</c>).</summary>
public sealed class ChunkProfileConfiguration
{
    public string ChannelUrl { get; set; } = string.Empty;
    public string[] FallbackChannelUrls { get; set; } = [];
    public SeasonalOverlaySettings Seasonal { get; set; } = new();

    /// <summary>
    /// Parsed on every access; a relative or malformed URL throws here.
    /// </summary>
    public IReadOnlyList<Uri> FallbackChannelUris => FallbackChannelUrls.Select(url => new Uri(url, UriKind.Absolute)).ToArray();
}

/// <summary>The Seasonal overlay's channel and login group; no channel means no overlay.</summary>
public sealed class SeasonalOverlaySettings
{
    public string ChannelUrl { get; set; } = string.Empty;
    public string LoginGroup { get; set; } = "Seasonal";
    /// <summary>
    /// A whitespace-only URL also means no overlay.
    /// </summary>
    public bool HasOverlay => !string.IsNullOrWhiteSpace(ChannelUrl);
}

/// <summary>
/// The three games this launcher serves and where each keeps its files. <c>zallavex</c> is the legacy
/// game (archive patches, Easy Login); <c>zallavexworld</c> and <c>zallavex-seasonal</c> use chunk updates,
/// Seasonal as an overlay on the shared World install.
/// </summary>
public sealed class GameProfile
{
    /// <summary>
    /// The marker holds this one identity for all three games, not a game id.
    /// </summary>
    public string InstallationIdentity => "zallavex-launcher";
    private const string SelectionFile = "selected-game.txt";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static GameProfile? _current;
    private static IReadOnlyList<GameProfile>? _availableGames;
    private static ChunkProfileConfiguration? _chunkSettings;

    private GameProfile(string gameId, string displayName, string gameExecutable, string launcherDirectory)
    {
        GameId = gameId;
        DisplayName = displayName;
        GameExecutable = gameExecutable;
        LauncherDirectory = launcherDirectory;
    }

    public string GameId { get; }
    public string DisplayName { get; }
    public string GameExecutable { get; }
    public string LauncherDirectory { get; }

    public string LauncherDisplayName => "Zallavex";
    public string LauncherExecutable => "EvdeVia.exe";
    public string ResourceName => GameId;
    public string LogoPath => "/Resources/Images/logo-" + GameId + ".png";
    public string LegacyDomain => "www.zallavex.net";
    /// <summary>
    /// An empty Program Files path falls back to the temp folder.
    /// </summary>
    public string DefaultInstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) is { Length: > 0 } programs ? programs : Path.GetTempPath(), "Zallavex");
    public string InstallationMarkerFileName => "installation.json";

    public bool IsSeasonal => GameId == "zallavex-seasonal";
    /// <summary>
    /// World and Seasonal both use chunk updates; only the legacy game does not.
    /// </summary>
    public bool UsesChunkUpdates => GameId != "zallavex";
    public bool SupportsLegacyFeatures => GameId == "zallavex";
    public bool SupportsEasyLogin => !IsSeasonal;
    public bool UsesNativeServerSelection => IsSeasonal;

    /// <summary>The update whose files Seasonal overlays: World's.</summary>
    public string SharedUpdateGameId => IsSeasonal ? "zallavexworld" : GameId;

    public string LegacyLauncherDirectory => Path.Combine(LauncherDirectory, "Launcher");
    public string GameInstallDirectory => LauncherDirectory;
    public string GameDirectory => UsesChunkUpdates ? ResolveGameDirectory(LauncherDirectory, GameId) : Path.Combine(LauncherDirectory, "Game");
    public string StateDirectory => Path.Combine(LegacyLauncherDirectory, "State", GameId);
    public string SharedUpdateStateDirectory => Path.Combine(LegacyLauncherDirectory, "State", SharedUpdateGameId);
    public string GameExecutablePath => Path.Combine(GameDirectory, GameExecutable);
    public string EasyLoginFilePath => Path.Combine(LegacyLauncherDirectory, "EasyLogin", GameId + ".json");
    public string LegacyEasyLoginFilePath => Path.Combine(LegacyLauncherDirectory, "EasyLogin.json");
    public string EasyLoginIconsDirectory => Path.Combine(LegacyLauncherDirectory, "EasyLogin", "Icons");
    private string MarkerPath => Path.Combine(LegacyLauncherDirectory, InstallationMarkerFileName);

    /// <summary>The game picked by <c>--game &lt;id&gt;</c>, else the saved selection, else the legacy game.</summary>
    public static GameProfile Current => _current ??= Select(Environment.GetCommandLineArgs());

    public static IReadOnlyList<GameProfile> AvailableGames => _availableGames ??= Create(LauncherRoot);

    /// <summary>Read once: the launch checks ask for the Seasonal settings on every command refresh.</summary>
    public static ChunkProfileConfiguration ChunkSettings => _chunkSettings ??= Current.LoadChunkConfiguration();
    public static SeasonalOverlaySettings SeasonalSettings => ChunkSettings.Seasonal;
    public static string SeasonalLoginGroup => SeasonalSettings.LoginGroup;

    /// <summary>
    /// ProcessPath can be null; the base directory stands in then.
    /// </summary>
    private static string LauncherRoot => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    private static IReadOnlyList<GameProfile> Create(string root) =>
    [
        new("zallavex", "Zallavex", "Zallavex.exe", root),
        new("zallavexworld", "Zallavex UE", "ZallavexWorld.exe", root),
        new("zallavex-seasonal", "Zallavex Seasonal", "ZallavexWorld.exe", root),
    ];

    private static GameProfile Select(string[] arguments)
    {
        // "--game" matches in any case, but the id after it must match exactly. A trailing
        // "--game" without a value is ignored.
        var index = Array.FindIndex(arguments, argument => argument.Equals("--game", StringComparison.OrdinalIgnoreCase));
        var requested = index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
        if (requested is null)
        {
            // All profiles share the launcher root, so the first profile's folder is the same for
            // every game.
            var saved = Path.Combine(AvailableGames[0].LegacyLauncherDirectory, SelectionFile);
            // An unreadable selection file counts as no selection.
            try { requested = File.Exists(saved) ? File.ReadAllText(saved).Trim() : null; }
            catch (IOException) { }
        }
        // An unknown or missing id falls back to the legacy game.
        return AvailableGames.FirstOrDefault(game => game.GameId == requested) ?? AvailableGames[0];
    }

    public static void SaveSelection(string gameId)
    {
        var directory = Current.LegacyLauncherDirectory;
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, SelectionFile), gameId);
    }

    /// <summary>The legacy game is always playable; World and Seasonal need a current access lease.</summary>
    public static bool IsGameAccessAllowed(string gameId) => gameId switch
    {
        "zallavex" => true,
        "zallavexworld" => LauncherWorldAccess.IsWorldAllowed,
        "zallavex-seasonal" => LauncherSeasonalAccess.IsWorldAllowed,
        _ => false,
    };

    /// <summary>World and Seasonal share one install below the launcher root.</summary>
    public static string ResolveGameDirectory(string root, string gameId)
    {
        var relative = "Games/ZallavexWorld";
        var marker = Path.Combine(root, "Launcher", "installation.json");
        try
        {
            // Malformed marker JSON keeps the default directory.
            if (File.Exists(marker) && JsonSerializer.Deserialize<LauncherInstallation>(File.ReadAllText(marker), JsonOptions) is { } installation)
                relative = installation.ZallavexWorldRelativeDirectory;
        }
        catch (JsonException) { }
        // The legacy game always uses the "Game" folder, whatever the marker says.
        return gameId == "zallavex" ? Path.Combine(root, "Game") : EvdeVia.Patching.PathPolicy.Resolve(root, relative);
    }

    /// <summary>A picked folder that is not already a launcher folder gets its own "Zallavex" folder.</summary>
    public static string NormalizeInstallerDirectory(string directory)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // "D:\Games" becomes "D:\Games\Zallavex". A folder already named Zallavex, holding a game
        // or carrying a marker, is kept as it is.
        return Path.GetFileName(full).Equals("Zallavex", StringComparison.OrdinalIgnoreCase) || DetectExistingGame(full) is not null
            || File.Exists(Path.Combine(full, "Launcher", "installation.json"))
            ? full : Path.Combine(full, "Zallavex");
    }

    /// <summary>Which game an existing folder already holds, if any.</summary>
    public static string? DetectExistingGame(string directory)
    {
        // Legacy traces are checked first, so a folder holding both counts as the legacy game.
        if (File.Exists(Path.Combine(directory, "Launcher", "PatchVersion.txt")) || Directory.Exists(Path.Combine(directory, "Game")))
            return "zallavex";
        if (File.Exists(Path.Combine(directory, "Launcher", "State", "zallavexworld", EvdeVia.Patching.InstalledBuildStore.ReceiptFileName)))
            return "zallavexworld";
        return null;
    }

    public bool IsRecognizedInstallation(string directory)
        => DetectExistingGame(directory) is not null || File.Exists(Path.Combine(directory, "Launcher", InstallationMarkerFileName));

    public bool HasInstallationMarker()
    {
        try
        {
            // The marker must name this launcher and point at this folder. Paths are compared
            // fully resolved, without a trailing separator and ignoring case, so a marker copied
            // from another folder fails.
            return File.Exists(MarkerPath)
                && JsonSerializer.Deserialize<LauncherInstallation>(File.ReadAllText(MarkerPath), JsonOptions) is { } installation
                && installation.GameId == InstallationIdentity
                && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installation.InstallDirectory)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(LauncherDirectory)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>An older legacy install opened with this launcher gets its marker without the installer.</summary>
    public void RegisterExistingInstallation()
    {
        // A marker that exists but fails the check is rewritten when a game is detected.
        if (HasInstallationMarker() || DetectExistingGame(LauncherDirectory) is not { } existing) return;
        Directory.CreateDirectory(LegacyLauncherDirectory);
        File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new LauncherInstallation
        {
            GameId = InstallationIdentity,
            InstallDirectory = LauncherDirectory,
            OriginalGameId = existing,
        }, JsonOptions));
    }

    /// <summary>Writes the legacy settings files the launcher ships when the folder has none.</summary>
    public void InitializeLegacyInstallation()
    {
        if (!SupportsLegacyFeatures) return;
        Directory.CreateDirectory(LegacyLauncherDirectory);
        foreach (var name in new[] { "PatchServerDomain.txt", "InstallationPath.txt" })
        {
            var path = Path.Combine(LegacyLauncherDirectory, name);
            // Files already present are never overwritten.
            if (File.Exists(path)) continue;
            using var resource = OpenResource(name);
            using var output = File.Create(path);
            resource.CopyTo(output);
        }
    }

    /// <summary>The channel settings: a <c>ZallavexWorld.json</c> beside the launcher, else the built-in one.</summary>
    public ChunkProfileConfiguration LoadChunkConfiguration()
    {
        // Read on every call; ChunkSettings keeps the first result.
        var local = Path.Combine(LauncherDirectory, "ZallavexWorld.json");
        using Stream stream = File.Exists(local) ? File.OpenRead(local) : OpenResource("ZallavexWorld.json");
        return JsonSerializer.Deserialize<ChunkProfileConfiguration>(stream, JsonOptions)
               ?? throw new InvalidDataException("The game channel settings are empty.");
    }

    public bool IsGameRunning()
    {
        var name = Path.GetFileNameWithoutExtension(GameExecutable);
        // The shipping-build process name is checked too. A process counts only when its file lies
        // inside this game folder.
        foreach (var process in Process.GetProcessesByName(name).Concat(Process.GetProcessesByName(name + "-Win64-Shipping")))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    // The appended separator keeps a sibling folder such as "ZallavexWorld2" from
                    // matching.
                    if (path is not null && Path.GetFullPath(path).StartsWith(Path.GetFullPath(GameDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        return false;
    }

    internal static Stream OpenResource(string name)
        => Assembly.GetExecutingAssembly().GetManifestResourceStream("EvdeVia.Resources." + name)
           ?? throw new InvalidDataException("The launcher is missing its built-in " + name + ".");
}
