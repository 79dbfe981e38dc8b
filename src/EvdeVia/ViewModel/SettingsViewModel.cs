/*
 * Holds the launcher settings in one AppSettings object and presents the chosen language,
 * background theme and graphics API to the settings view. As a hosted service, StartAsync loads
 * settings.json, falls back to defaults on malformed JSON, applies the saved culture and refreshes
 * the bound properties, and StopAsync saves. Saves pass one at a time through a semaphore and
 * write a temporary file that is then moved over the old one. Cultures are stored by name through
 * CultureConverter.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Services;
using Microsoft.Extensions.Hosting;

namespace EvdeVia.ViewModel;

/// <summary>The launcher settings (<c>Launcher/settings.json</c>): loaded when the host starts, saved on request
/// and when it stops.</summary>
public partial class SettingsViewModel : ObservableObject, IHostedService
{
    /// <summary>
    /// Reference window size that RecomputeZallavexWindowSize scales to fit the monitor.
    /// </summary>
    private const double DesignWidth = 1680, DesignHeight = 936;
    /// <summary>
    /// Output is indented, and property names keep their C# casing because no naming policy is set.
    /// CultureConverter writes a CultureInfo as its name so that it survives the round trip through
    /// the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new CultureConverter() } };
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// Lets only one save write and move the temporary file at a time; a second caller blocks until
    /// the first has finished.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public SettingsViewModel(LocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    /// <summary>
    /// Numbered from 1 in theme order and labelled by DisplayName, or by Id when there is none;
    /// built once, when the class is first used.
    /// </summary>
    public static IReadOnlyList<BackgroundImage> BackgroundImages { get; } =
        LauncherCharacterThemes.Available.Select((theme, index) => new BackgroundImage(index + 1, theme.DisplayName ?? theme.Id)).ToList();

    public static string SettingsPath => Path.Combine(GameProfile.Current.LegacyLauncherDirectory, "settings.json");

    public event EventHandler? LauncherBackgroundChanged;

    [ObservableProperty]
    private AppSettings _appSettings = new();

    public IReadOnlyList<CultureInfo> Languages => _localizationService.Cultures;

    /// <summary>
    /// The random choice comes first, followed by the id of every available theme.
    /// </summary>
    public IReadOnlyList<string> LauncherBackgrounds =>
        [LauncherCharacterThemes.RandomSelectionId, .. LauncherCharacterThemes.Available.Select(theme => theme.Id)];

    public IReadOnlyList<GameGraphicsApi> GraphicsApis { get; } = Enum.GetValues<GameGraphicsApi>();

    /// <summary>
    /// The service narrows the requested culture to its closest supported one, so the value stored
    /// in AppSettings is read back from the service rather than taken from value.
    /// </summary>
    public CultureInfo SelectedLanguage
    {
        get => _localizationService.CurrentCulture;
        set
        {
            _localizationService.CurrentCulture = value;
            AppSettings.Language = _localizationService.CurrentCulture;
            OnPropertyChanged();
        }
    }

    /// <summary>The character theme id, or "random".</summary>
    public string SelectedLauncherBackground
    {
        get => LauncherCharacterThemes.NormalizeSelection(AppSettings.BackgroundImageSettings.LauncherThemeId);
        set
        {
            var id = LauncherCharacterThemes.NormalizeSelection(value);
            // The comparison runs after normalizing, so choosing the current theme again neither
            // notifies nor raises LauncherBackgroundChanged.
            if (id == AppSettings.BackgroundImageSettings.LauncherThemeId) return;
            AppSettings.BackgroundImageSettings.LauncherThemeId = id;
            OnPropertyChanged();
            LauncherBackgroundChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The graphics API the game uses on its next start.</summary>
    public GameGraphicsApi? SelectedGraphicsApi
    {
        // Null means no change is pending; CompletePendingGraphicsApi sets it back to null once a
        // start has used it.
        get => AppSettings.PendingGraphicsApi;
        set
        {
            AppSettings.PendingGraphicsApi = value;
            OnPropertyChanged();
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // When no file exists, the current settings stay as they are. A file that holds JSON
            // null gives the defaults.
            if (File.Exists(SettingsPath))
            {
                await using var stream = File.OpenRead(SettingsPath);
                AppSettings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions, cancellationToken) ?? new AppSettings();
            }
        }
        catch (JsonException)
        {
            // Malformed JSON falls back to defaults, and the next save writes them over the
            // unreadable file.
            AppSettings = new AppSettings();
        }
        // Only a saved language replaces the service's current culture, and the service still
        // narrows it to a supported one.
        if (AppSettings.Language is { } language)
            _localizationService.CurrentCulture = language;
        // These notifications are raised by hand because the properties read through AppSettings
        // and the service, and replacing AppSettings does not name them.
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(SelectedLauncherBackground));
        OnPropertyChanged(nameof(SelectedGraphicsApi));
    }

    /// <summary>
    /// Saving when the host stops keeps changes that were never saved explicitly.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => SaveAppSettingsAsync();

    /// <summary>Writes the settings without yielding, so the save that runs as the window closes is done before the process ends.</summary>
    [RelayCommand]
    public Task SaveAppSettingsAsync()
    {
        // Wait, not WaitAsync, keeps the whole method synchronous, as the summary requires.
        _saveGate.Wait();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var temporary = SettingsPath + ".tmp";
            // Serializing into settings.json.tmp and then moving that file over the real one means
            // a failure while writing leaves the previous settings.json untouched.
            using (var stream = File.Create(temporary))
                JsonSerializer.Serialize(stream, AppSettings, JsonOptions);
            File.Move(temporary, SettingsPath, overwrite: true);
        }
        finally
        {
            // Released in finally so that a failed save does not block every later save.
            _saveGate.Release();
        }
        return Task.CompletedTask;
    }

    /// <summary>The default window size: the design size scaled to fit 90% of the monitor's work area.</summary>
    public void RecomputeZallavexWindowSize(Rect workArea)
    {
        var position = AppSettings.AppPositionSettings;
        // The 90% fit is clamped to between half and full design size. Example: a 1920 by 1040
        // work area gives min(1.029, 1.0), so the scale is 1.0 and the window is 1680 by 936. A
        // 1366 by 728 area gives min(0.732, 0.7), so the scale is 0.7 and the window is 1176 by
        // 655.2.
        var scale = Math.Clamp(Math.Min(workArea.Width * 0.9 / DesignWidth, workArea.Height * 0.9 / DesignHeight), 0.5, 1.0);
        position.Scale = scale;
        position.Width = DesignWidth * scale;
        position.Height = DesignHeight * scale;
        position.WindowSizeDefaultsRevision++;
    }

    /// <summary>The game argument for a graphics API chosen in settings and not yet used.</summary>
    public string? GetPendingGraphicsApiArgument() => AppSettings.PendingGraphicsApi switch
    {
        GameGraphicsApi.DirectX11 => "-dx11",
        GameGraphicsApi.DirectX12 => "-dx12",
        GameGraphicsApi.Vulkan => "-vulkan",
        _ => null,
    };

    /// <summary>
    /// The returned task is discarded because SaveAppSettingsAsync has already finished its work
    /// synchronously by the time it returns.
    /// </summary>
    public void CompletePendingGraphicsApi()
    {
        AppSettings.PendingGraphicsApi = null;
        OnPropertyChanged(nameof(SelectedGraphicsApi));
        _ = SaveAppSettingsAsync();
    }

    private sealed class CultureConverter : JsonConverter<CultureInfo>
    {
        /// <summary>
        /// An empty name reads as null; any other name is looked up with
        /// CultureInfo.GetCultureInfo.
        /// </summary>
        public override CultureInfo? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetString() is { Length: > 0 } name ? CultureInfo.GetCultureInfo(name) : null;

        public override void Write(Utf8JsonWriter writer, CultureInfo value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.Name);
    }
}
