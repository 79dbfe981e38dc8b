using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using EvdeVia.Helpers;
using EvdeVia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.ViewModel;

public partial class AppSettings : ObservableObject
{
    /// <summary>
    /// Patching method
    /// </summary>
    [ObservableProperty] 
    private PatchingMethod _patchingMethod;
    
    /// <summary>
    /// Language
    /// </summary>
    [ObservableProperty] 
    private CultureInfo _language;

    /// <summary>
    /// Background image settings
    /// </summary>
    [ObservableProperty] 
    private BackgroundImageSettings _backgroundImageSettings;

    [ObservableProperty]
    private EasyLoginSettings _easyLoginSettings;
    
    /// <summary>
    /// Last known launcher position and size
    /// </summary>
    [ObservableProperty] 
    private AppPositionSettings _appPositionSettings;
    
    /// <summary>
    /// Selected login group keyed by server/profile resource.
    /// </summary>
    public Dictionary<string, string> SelectedLoginGroups { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Selected theme: Dark (default) or Light.
    /// </summary>
    [ObservableProperty] private ThemeMode _themeMode;

    /// <summary>
    /// Convenience boolean for the UI toggle (Light == true).
    /// </summary>
    [JsonIgnore]
    public bool IsLightTheme
    {
        // Derived from ThemeMode and never serialized, so the saved file holds only ThemeMode.
        get => ThemeMode == ThemeMode.Light;
        set
        {
            ThemeMode = value ? ThemeMode.Light : ThemeMode.Dark;
            // The generated ThemeMode setter skips change handling when the value is unchanged, so
            // this raise keeps the toggle in sync even then.
            OnPropertyChanged(nameof(IsLightTheme));
        }
    }

    [ObservableProperty]
    private GameGraphicsApi? _pendingGraphicsApi;

    /// <summary>
    /// Defaults for a fresh settings object. Language is left null until it is assigned.
    /// </summary>
    public AppSettings()
    {
        PatchingMethod = PatchingMethod.New;
        BackgroundImageSettings = new BackgroundImageSettings();
        EasyLoginSettings = new EasyLoginSettings();
        AppPositionSettings = new AppPositionSettings();
        ThemeMode = ThemeMode.Dark;
    }
    
    /// <summary>
    /// Runs only when ThemeMode actually changes, including when loaded settings overwrite the
    /// constructor default. It also raises IsLightTheme because that property has no field of its
    /// own.
    /// </summary>
    partial void OnThemeModeChanged(ThemeMode value)
    {
        ThemeService.ApplyTheme(value);
        OnPropertyChanged(nameof(IsLightTheme));
    }
}
