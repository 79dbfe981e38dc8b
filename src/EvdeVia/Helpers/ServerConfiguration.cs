using System.IO;
using System.Text;
using System.Text.Json;
using EvdeVia.ViewModel;

namespace EvdeVia.Helpers;

/// <summary>The built-in login groups that Easy Login accounts were saved with.</summary>
public enum eServerConfiguration
{
    Main,
    Test
}

/// <summary>A login server the player can pick; compared by value.</summary>
public sealed record LoginServerOption
{
    public LoginServerOption(string name, string displayName, bool isAvailable = true)
    {
        Name = name;
        DisplayName = displayName;
        IsAvailable = isAvailable;
    }

    public string Name { get; }
    public string DisplayName { get; }
    public bool IsAvailable { get; }
}

/// <summary>
/// Login groups come from <c>Launcher/LoginServers.json</c> (the built-in list when there is none):
/// <c>[{"name": "Main", "displayName": "Main Server", "address": "host:port"}]</c>. The chosen group is
/// written for the client to <c>LoginServer.ini</c> in the game folder.
/// </summary>
public static class ServerConfiguration
{
    /// <summary>
    /// DisplayName may be absent from the JSON. Name and Address are checked in ReadServers.
    /// </summary>
    private sealed record LoginServer(string Name, string? DisplayName, string Address);

    private static string ServerListPath => Path.Combine(GameProfile.Current.LegacyLauncherDirectory, "LoginServers.json");

    public static string GetLoginGroupName(this eServerConfiguration configuration) => configuration.ToString();

    public static string GetDisplayKey(this eServerConfiguration configuration) => configuration switch
    {
        eServerConfiguration.Main => "Main Server",
        _ => "Test Server",
    };

    /// <summary>
    /// Both branches yield the same list: the servers read, or an empty list when the file could
    /// not be read. The error text is dropped here.
    /// </summary>
    public static IReadOnlyList<LoginServerOption> GetAvailableLoginGroups()
        => TryGetAvailableLoginGroups(out var groups, out _) ? groups : groups;

    public static bool TryGetAvailableLoginGroups(out IReadOnlyList<LoginServerOption> groups, out string error)
    {
        try
        {
            // An entry without a displayName is shown under its Name.
            groups = ReadServers().Select(server => new LoginServerOption(server.Name, server.DisplayName ?? server.Name)).ToArray();
            // An empty but readable list is reported as a failure with its own message rather than
            // as an exception.
            error = groups.Count == 0 ? "No login servers are configured." : string.Empty;
            return groups.Count > 0;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException)
        {
            groups = Array.Empty<LoginServerOption>();
            error = "The login server list could not be read: " + exception.Message;
            return false;
        }
    }

    /// <summary>Null when the group can be used, else why not.</summary>
    public static string? ValidateLoginGroup(string? loginGroup)
    {
        if (string.IsNullOrWhiteSpace(loginGroup)) return "Select a server before starting the game.";
        // The server list is read again on every check, so edits to the file take effect without a
        // restart.
        if (!TryGetAvailableLoginGroups(out var groups, out var error)) return error;
        // Names match ignoring case, so "main" selects a server saved as "Main".
        return groups.Any(group => string.Equals(group.Name, loginGroup, StringComparison.OrdinalIgnoreCase))
            ? null : $"The server '{loginGroup}' is not available.";
    }

    /// <summary>Points the client at the group's login server; null on success, else the error.</summary>
    public static string? SetServerConfiguration(string? loginGroup)
    {
        if (ValidateLoginGroup(loginGroup) is { } error) return error;
        try
        {
            // Validation has just matched this name, using the same file-or-resource source and
            // the same case-insensitive comparison.
            var server = ReadServers().First(server => string.Equals(server.Name, loginGroup, StringComparison.OrdinalIgnoreCase));
            var directory = GameProfile.Current.GameDirectory;
            Directory.CreateDirectory(directory);
            // The whole file is replaced on each call. With ASCII encoding, any non-ASCII
            // character in the name or address is written as '?'.
            File.WriteAllText(Path.Combine(directory, "LoginServer.ini"),
                $"[LoginServer]\r\nGroup={server.Name}\r\nAddress={server.Address}\r\n", Encoding.ASCII);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return "The server selection could not be saved: " + exception.Message;
        }
    }

    /// <summary>Applies the player's saved server (or the first one) before a legacy start.</summary>
    public static string? PrepareLegacyLaunch()
    {
        var saved = ApplicationViewModel.AppSettings?.SelectedLoginGroups?.GetValueOrDefault(GameProfile.Current.GameId);
        // With no saved choice, the first listed server is used. With no servers at all, null
        // reaches validation, which returns the select-a-server message.
        return SetServerConfiguration(saved ?? GetAvailableLoginGroups().FirstOrDefault()?.Name);
    }

    /// <summary>The command-line argument that picks the login group in a chunk-updated client.</summary>
    public static string? GetNormalLaunchArgument(string? loginGroup)
        => string.IsNullOrWhiteSpace(loginGroup) ? null : "-LoginGroup=" + loginGroup;

    private static IReadOnlyList<LoginServer> ReadServers()
    {
        using Stream stream = File.Exists(ServerListPath) ? File.OpenRead(ServerListPath) : GameProfile.OpenResource("LoginServers.json");
        // The Web options bind "name" to Name regardless of case. A JSON literal null produces an
        // empty list, not an exception.
        var servers = JsonSerializer.Deserialize<List<LoginServer>>(stream, JsonSerializerOptions.Web) ?? [];
        // One incomplete entry rejects the whole list, so a partly valid file never yields a
        // partial selection.
        if (servers.Any(server => string.IsNullOrWhiteSpace(server.Name) || string.IsNullOrWhiteSpace(server.Address)))
            throw new InvalidDataException("Every login server needs a name and an address.");
        return servers;
    }
}
