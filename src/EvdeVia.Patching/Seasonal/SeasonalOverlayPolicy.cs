using System.Text.Json;

namespace EvdeVia.Patching.Seasonal;

/// <summary>Seasonal is an overlay installed into the shared World game folder with its own state.</summary>
public static class SeasonalOverlayPolicy
{
    public const string GameId = "zallavex-seasonal";
    public const string SharedGameId = "zallavexworld";
    public const string MetadataPath = "ZallavexWorld/Config/Seasonal/launcher.json";
    public const int MaxMetadataBytes = 64 * 1024;

    /// <summary>The overlay's launcher metadata must be a small JSON object.</summary>
    public static async Task ValidateMetadataAsync(string path, CancellationToken token = default)
    {
        if (!File.Exists(path)) throw new InvalidDataException("The Seasonal overlay has no launcher metadata.");
        if (new FileInfo(path).Length > MaxMetadataBytes) throw new InvalidDataException("The Seasonal launcher metadata is too large.");
        try
        {
            await using var stream = File.OpenRead(path);
            using var document = await JsonDocument.ParseAsync(stream, new JsonDocumentOptions { MaxDepth = 16 }, token);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("The Seasonal launcher metadata must be a JSON object.");
        }
        catch (JsonException error) { throw new InvalidDataException("The Seasonal launcher metadata is not valid JSON.", error); }
    }

    /// <summary>Both the shared World build and the overlay are installed, and every overlay file on
    /// disk is still the one the overlay installed (a World update may have replaced it).</summary>
    public static async Task ValidateInstalledCompatibilityAsync(
        string gameDirectory, string stateDirectory, string sharedStateDirectory, CancellationToken token = default)
    {
        _ = await InstalledBuildStore.LoadAsync(sharedStateDirectory, SharedGameId, token)
            ?? throw new InvalidDataException("Install or repair Zallavex World before starting Seasonal.");
        var overlay = await InstalledBuildStore.LoadAsync(stateDirectory, GameId, token)
            ?? throw new InvalidDataException("The Seasonal overlay is not installed. Check for updates first.");
        foreach (var file in overlay.Files)
            if (!await FileIntegrity.MatchesAsync(PathPolicy.Resolve(gameDirectory, file.Path), file.Length, file.Sha256, token))
                throw new InvalidDataException($"The Seasonal overlay no longer matches the installed game ({file.Path}). Check for updates to repair it.");
        await ValidateMetadataAsync(PathPolicy.Resolve(gameDirectory, MetadataPath), token);
    }
}
