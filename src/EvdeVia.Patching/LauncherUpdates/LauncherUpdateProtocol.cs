/*
 * Defines shared byte limits for launcher update manifests, requests and payloads, plus one frozen
 * JSON settings instance for every caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeVia.Patching.LauncherUpdates;

public static class LauncherUpdateProtocol
{
    public const int MaxManifestBytes = 64 * 1024;
    public const int MaxRequestBytes = 64 * 1024;
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes.
    /// </summary>
    public const long MaxPayloadBytes = 512L * 1024 * 1024;

    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            MaxDepth = 16,
        };
        // Passing true fills in the default type resolver first, so later attempts to change the
        // shared options throw.
        options.MakeReadOnly(true);
        return options;
    }
}
