using System.Text.Json.Nodes;

namespace EvdeVia.ViewModel;
public sealed record AccessProfileOption(string Id, string DisplayName);

public sealed record WorldAccessRequestCharacterOption(
    string DisplayName,
    string CharacterName,
    string Server);

public class EasyLoginIcon
{
    public int Id { get; set; }
    public string IconName { get; set; }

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
