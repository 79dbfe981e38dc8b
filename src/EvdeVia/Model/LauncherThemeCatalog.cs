/*
 * Turns a theme folder's catalog.json into a read-only list of LauncherCharacterTheme objects.
 * ValidateCatalog checks the folder, reads the catalog with the web JSON options (camelCase names,
 * matched without regard to case) and maps each entry in order. Each entry's id is checked and
 * repeats are rejected, its images are resolved to absolute file URIs, and its bounds and colors
 * are parsed. The failures raised in this class are InvalidDataException, with JSON errors wrapped
 * as their inner exception.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using EvdeVia.Patching;
using EvdeVia.Patching.ThemeAssets;

namespace EvdeVia.Model;

/// <summary>
/// Reads a theme set's <c>catalog.json</c>:
/// <c>{"themes": [{"id", "sourceImage": "images/a.png", "backgroundImage": "images/b.png", "viewportBounds": [x, y, w, h],
/// "imageBounds": [x, y, w, h], "accentColor": "#RRGGBB", "titleColor": "#RRGGBB", ...optional fields}]}</c>.
/// </summary>
public static class LauncherThemeCatalog
{
    /// <summary>
    /// Root object of the catalog; a catalog with no themes property keeps this empty default and
    /// gives an empty result.
    /// </summary>
    private sealed class Catalog
    {
        public List<Entry> Themes { get; set; } = [];
    }

    /// <summary>
    /// One catalog entry as written in the JSON. A missing required field reaches the checks as an
    /// empty string or an empty array, and Bounds rejects an empty array. A missing enabled field
    /// leaves Enabled true.
    /// </summary>
    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string SourceImage { get; set; } = "";
        public string BackgroundImage { get; set; } = "";
        public double[] ViewportBounds { get; set; } = [];
        public double[] ImageBounds { get; set; } = [];
        public string AccentColor { get; set; } = "";
        public string TitleColor { get; set; } = "";
        public string? HeadlineGradientColor { get; set; }
        public string? ButtonHighlightColor { get; set; }
        public double ArtworkTopFade { get; set; }
        public double ArtworkLeftFade { get; set; }
        public string? DisplayName { get; set; }
        public string? EffectsPreset { get; set; }
        /// <summary>
        /// The time window, fades, display name, effects preset and Enabled are copied onto the
        /// theme without any check here.
        /// </summary>
        public DateTimeOffset? StartsUtc { get; set; }
        public DateTimeOffset? EndsUtc { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>The themes of a theme folder that follows the theme asset rules; throws when any entry is invalid.</summary>
    public static IReadOnlyList<LauncherCharacterTheme> ValidateCatalog(string directory)
    {
        // The folder itself is validated before any file in it is read.
        ThemeAssetGuard.ValidateSourceDirectory(directory);
        Catalog catalog;
        try
        {
            // The catalog path is resolved inside the folder. A catalog that is the JSON literal
            // null deserializes to null and is reported as empty.
            catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllBytes(PathPolicy.Resolve(directory, "catalog.json")), JsonSerializerOptions.Web)
                      ?? throw new InvalidDataException("The theme catalog is empty.");
        }
        catch (JsonException error) { throw new InvalidDataException("The theme catalog is not valid.", error); }
        // Ids are compared without regard to case, so "Spring" after "spring" counts as a repeat.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Select is lazy, so ToList runs every entry's checks right now. The method therefore
        // throws before it returns, not later when the list is enumerated.
        return catalog.Themes.Select(entry =>
        {
            ManifestCodec.ValidateIdentifier(entry.Id, "theme");
            if (!ids.Add(entry.Id)) throw new InvalidDataException("The theme catalog repeats " + entry.Id + ".");
            // Optional colors stay null when they are absent. Only a value that is present is
            // parsed, and a value that can't be parsed throws.
            return new LauncherCharacterTheme(entry.Id, Image(directory, entry.SourceImage), Image(directory, entry.BackgroundImage),
                Bounds(entry.ViewportBounds), Bounds(entry.ImageBounds), ParseColor(entry.AccentColor), ParseColor(entry.TitleColor),
                entry.HeadlineGradientColor is null ? null : ParseColor(entry.HeadlineGradientColor),
                entry.ButtonHighlightColor is null ? null : ParseColor(entry.ButtonHighlightColor),
                entry.ArtworkTopFade, entry.ArtworkLeftFade, entry.DisplayName, entry.EffectsPreset, entry.StartsUtc, entry.EndsUtc, entry.Enabled);
        }).ToList().AsReadOnly();
    }

    /// <summary>
    /// Checks the relative path against the asset rules and resolves it inside the folder. It
    /// refuses the name catalog.json itself and any file that does not exist, then returns an
    /// absolute URI of the resolved path.
    /// </summary>
    private static Uri Image(string directory, string relative)
    {
        ThemeAssetGuard.ValidatePath(relative);
        var path = PathPolicy.Resolve(directory, relative);
        if (relative == "catalog.json" || !File.Exists(path)) throw new InvalidDataException("The theme image is missing: " + relative);
        return new Uri(path, UriKind.Absolute);
    }

    /// <summary>
    /// Needs exactly four numbers, read as x, y, width, height, all finite, with width and height
    /// above zero. Example: [10, 20, 300, 200] gives a Rect at (10, 20) sized 300 by 200, while [0,
    /// 0, 0, 5], three values or an infinite value throw.
    /// </summary>
    private static Rect Bounds(double[] values) => values is [var x, var y, var width, var height] && width > 0 && height > 0
        && values.All(double.IsFinite) ? new Rect(x, y, width, height) : throw new InvalidDataException("Theme bounds need four finite numbers.");

    /// <summary>
    /// Accepts any text WPF's ColorConverter reads, such as "#RRGGBB", "#AARRGGBB" or a named
    /// color. Its FormatException is rethrown as InvalidDataException so that callers see one
    /// exception type.
    /// </summary>
    private static Color ParseColor(string value)
    {
        try { return (Color)ColorConverter.ConvertFromString(value); }
        catch (FormatException error) { throw new InvalidDataException("Invalid theme color " + value + ".", error); }
    }
}
