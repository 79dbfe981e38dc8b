/*
 * Holds the launcher background choice as observable state; changing the own-image flag, image id,
 * image path or theme id also raises a change notice for BackgroundImageSource, so bound views
 * re-read it.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using EvdeVia.Helpers;
using EvdeVia.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.ViewModel;

[INotifyPropertyChanged]
public partial class BackgroundImageSettings
{
    private static readonly string _server = GameProfile.Current.ResourceName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundImageSource))]
    private bool _UseOwnImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundImageSource))]
    private int? _backgroundimageId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundImageSource))]
    private string? _backgroundImagePath;

    /// <summary>
    /// Worked out from LauncherThemeId alone on each read and left out of JSON, so only its inputs
    /// are stored.
    /// </summary>
    [JsonIgnore]
    public string BackgroundImageSource => LauncherCharacterThemes.ResolveSelection(LauncherThemeId).BackgroundImageUri.OriginalString;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundImageSource))]
    private string _launcherThemeId = "random";

    /// <summary>
    /// The theme id keeps its field initializer here; only the flag and image id are set.
    /// </summary>
    public BackgroundImageSettings()
    {
        UseOwnImage = false;
        BackgroundimageId = 1;
    }
}
