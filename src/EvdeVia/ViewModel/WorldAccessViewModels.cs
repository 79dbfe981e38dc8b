/*
 * Plain data types behind selectable options: a fixed catalogue of access-checked game profiles,
 * character choices identified by name and server, icon entries pairing a numeric id with a name,
 * and value-and-label pairs for a server filter.
 */
using System.Text.Json.Nodes;

namespace EvdeVia.ViewModel;
public sealed record AccessProfileOption(string Id, string DisplayName)
{
    /// <summary>The access-checked games whose status the settings page can show.</summary>
    public static IReadOnlyList<AccessProfileOption> All { get; } =
        [new("zallavexworld", "Zallavex UE"), new("zallavex-seasonal", "Zallavex Seasonal")];
}

public sealed record WorldAccessRequestCharacterOption(
    string DisplayName,
    string CharacterName,
    string Server);

public class EasyLoginIcon
{
    public int Id { get; set; }
    public string IconName { get; set; }

    /// <summary>
    /// Leaves Id at 0 and IconName null, so callers must set both properties afterwards.
    /// </summary>
    public EasyLoginIcon()
    {
    }

    public EasyLoginIcon(int id, string iconName)
    {
        Id = id;
        IconName = iconName;
    }
}

public sealed record EasyLoginServerFilterOption(string Value, string DisplayName);
