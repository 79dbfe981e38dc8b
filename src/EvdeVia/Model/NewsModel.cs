/*
 * Model for one news feed item. Only Description raises change notifications, through the
 * generated property for _description, and each change also notifies HasDescription, which is true
 * when the text holds something other than whitespace.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.Model;

public enum NewsType
{
    News,
    Event,
    Update,
    PatchNotes
}

/// <summary>One item of the news feed (<c>api/gamelauncher/getnews</c>).</summary>
public partial class NewsModel : ObservableObject
{
    public string Title { get; set; } = string.Empty;
    public string? NewsUrl { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime Date { get; set; }
    public NewsType Type { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDescription))]
    private string? _description;

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
}
