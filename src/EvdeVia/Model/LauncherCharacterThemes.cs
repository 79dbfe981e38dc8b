/*
 * Builds the set of launcher character themes on offer from six built-in themes and a catalog that
 * can be swapped at run time, and maps a stored selection id to one theme. Available, Selected and
 * ResolveSelection each rebuild the list under CatalogGate from the built-in themes plus each
 * catalog theme active at the current UTC time. A catalog theme whose id matches a built-in one
 * (ignoring case) takes its place, and any other is appended. LoadCatalog swaps the catalog under
 * the same lock. A random pick is remembered by id, so later random resolutions return the same
 * theme while it stays available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace EvdeVia.Model;

public sealed record LauncherCharacterTheme(
    string Id,
    Uri SourceImageUri,
    Uri BackgroundImageUri,
    Rect ViewportBounds,
    Rect ImageBounds,
    Color AccentColor,
    Color TitleColor,
    Color? HeadlineGradientColor = null,
    Color? ButtonHighlightColor = null,
    double ArtworkTopFade = 0,
    double ArtworkLeftFade = 0,
    string DisplayName = null,
    string EffectsPreset = null,
    DateTimeOffset? StartsUtc = null,
    DateTimeOffset? EndsUtc = null,
    bool Enabled = true)
{
    /// <summary>
    /// Start is inclusive and end exclusive, and a missing bound leaves that side open. With
    /// EndsUtc at 12:00 the theme is active at 11:59:59 but not at 12:00. A disabled theme is never
    /// active, whatever its window.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset utcNow) => Enabled
        && (!StartsUtc.HasValue || utcNow >= StartsUtc.Value)
        && (!EndsUtc.HasValue || utcNow < EndsUtc.Value);
}

public static class LauncherCharacterThemes
{
    /// <summary>
    /// Returned by NormalizeSelection when an id matches no available theme; ResolveSelection then
    /// finds no theme with this id and falls back to a random pick.
    /// </summary>
    public const string RandomSelectionId = "random";

    private static readonly IReadOnlyList<LauncherCharacterTheme> Bundled;
    private static readonly object CatalogGate = new();
    /// <summary>
    /// Starts empty, so until LoadCatalog runs the available list is just the built-in themes.
    /// </summary>
    private static IReadOnlyList<LauncherCharacterTheme> _catalog = Array.Empty<LauncherCharacterTheme>();
    /// <summary>
    /// Id of the last random pick, null before the first one. It is read and written only inside
    /// ResolveRandom, whose callers hold CatalogGate.
    /// </summary>
    private static string _randomSelectionId;

    public static LauncherCharacterTheme Knight { get; } = new(
        "knight",
        new Uri("/Resources/Images/Zallavex/Artwork20261101/knight.png", UriKind.Relative),
        new Uri("/Resources/Images/Zallavex/Figma20261009/background.png", UriKind.Relative),
        new Rect(756, -64, 846.438, 1174.3),
        new Rect(127.0888982412584, 57.917608923415986, 751.383126912733, 1127.074690370099),
        Color.FromRgb(0xE0, 0xAA, 0x71), Color.FromRgb(0xEB, 0xDA, 0xC8));

    public static LauncherCharacterTheme Gold { get; } = new(
        "gold-brasatec",
        new Uri("/Resources/Images/Zallavex/Artwork20261101/gold-brasatec.png", UriKind.Relative),
        new Uri("/Resources/Images/Zallavex/Figma20261009/background-gold.png", UriKind.Relative),
        new Rect(780, 38, 900, 898),
        new Rect(0, 0, 1016.0576764125098, 898),
        Color.FromRgb(0xDD, 0xBB, 0x66), Color.FromRgb(0xEB, 0xE0, 0xC5));

    public static LauncherCharacterTheme Elementalist { get; } = new(
        "elementalist",
        new Uri("/Resources/Images/Zallavex/Artwork20261101/elementalist.png", UriKind.Relative),
        new Uri("/Resources/Images/Zallavex/Figma20261009/background-elementalist.png", UriKind.Relative),
        new Rect(780, 38, 900, 898),
        new Rect(-451.74959764113675, -76.65960300093464, 1835.58959226708, 1835.58959226708),
        Color.FromRgb(0xE5, 0xA2, 0xC8), Color.FromRgb(0xFF, 0xFF, 0xFF),
        HeadlineGradientColor: Color.FromRgb(0xE5, 0xA2, 0xC8));

    public static LauncherCharacterTheme Berserker { get; } = new(
        "berserker",
        new Uri("/Resources/Images/Zallavex/Artwork20261101/berserker.png", UriKind.Relative),
        new Uri("/Resources/Images/Zallavex/Figma20261009/background-berserker.png", UriKind.Relative),
        new Rect(780, 28, 900, 908),
        new Rect(-300, -4, 1540, 1540),
        Color.FromRgb(0xBF, 0xA2, 0x52), Color.FromRgb(0xEE, 0xF0, 0xF3),
        HeadlineGradientColor: Color.FromRgb(0xB6, 0xBD, 0xC5));

    public static LauncherCharacterTheme Balor { get; } = new(
        "balor",
        new Uri("/Resources/Images/Zallavex/Artwork20261101/balor.png", UriKind.Relative),
        new Uri("/Resources/Images/Zallavex/Figma20261009/background-balor.png", UriKind.Relative),
        new Rect(830, 114, 850, 822),
        new Rect(-307.6975957627628, -303.25438464552473, 1250.0187800504122, 1250.0187800504122),
        Color.FromRgb(0xD1, 0x4B, 0x3F), Color.FromRgb(0xFF, 0xF0, 0xE8),
        HeadlineGradientColor: Color.FromRgb(0xDF, 0x5C, 0x4C),
        ButtonHighlightColor: Color.FromRgb(0xE7, 0x72, 0x55),
        ArtworkTopFade: 80);

    public static LauncherCharacterTheme Summoner { get; } = new(
        "summoner",
        new Uri("/Resources/Images/Zallavex/Artwork20261101/summoner.png", UriKind.Relative),
        new Uri("/Resources/Images/Zallavex/Figma20261009/background-summoner.png", UriKind.Relative),
        new Rect(800, 28, 880, 908),
        new Rect(-416.80694355259464, -303.00746630297703, 1712.4271833452143, 1712.4271833452143),
        Color.FromRgb(0x55, 0xB8, 0x76), Color.FromRgb(0xF2, 0xFF, 0xF5),
        HeadlineGradientColor: Color.FromRgb(0x79, 0xD7, 0x99),
        ButtonHighlightColor: Color.FromRgb(0xA0, 0xDE, 0xB4),
        ArtworkLeftFade: 80);

    static LauncherCharacterThemes()
    {
        // Static property initializers run before this body, so every entry here is already set.
        Bundled = Array.AsReadOnly(new[] { Knight, Gold, Elementalist, Berserker, Balor, Summoner });
    }

    public static IReadOnlyList<LauncherCharacterTheme> Available
    {
        get
        {
            lock (CatalogGate)
            {
                return CurrentAvailable(DateTimeOffset.UtcNow);
            }
        }
    }

    public static LauncherCharacterTheme Selected
    {
        get
        {
            lock (CatalogGate)
            {
                return ResolveRandom(CurrentAvailable(DateTimeOffset.UtcNow));
            }
        }
    }

    private static IReadOnlyList<LauncherCharacterTheme> CurrentAvailable(DateTimeOffset utcNow)
    {
        // Works on a copy so Bundled is never changed. Built-in order is kept, with appended
        // catalog themes following in catalog order. If two active catalog entries share an id,
        // the later one replaces the earlier.
        var themes = new List<LauncherCharacterTheme>(Bundled);
        foreach (var catalogTheme in _catalog)
        {
            if (!catalogTheme.IsActiveAt(utcNow))
                continue;

            var bundledIndex = themes.FindIndex(bundled =>
                bundled.Id.Equals(catalogTheme.Id, StringComparison.OrdinalIgnoreCase));

            // Replacing in place keeps the list at least as long as Bundled, so it is never empty.
            if (bundledIndex >= 0)
                themes[bundledIndex] = catalogTheme;
            else
                themes.Add(catalogTheme);
        }
        return themes.AsReadOnly();
    }

    private static LauncherCharacterTheme ResolveRandom(IReadOnlyList<LauncherCharacterTheme> available)
    {
        // Unlike the other lookups, this comparison is case-sensitive. If the remembered theme is
        // no longer available, a new pick replaces it.
        var remembered = available.FirstOrDefault(theme => theme.Id == _randomSelectionId);
        if (remembered != null)
            return remembered;

        // Safe to index because the list always holds at least the six built-in slots, so Next
        // never receives zero.
        var selected = available[Random.Shared.Next(available.Count)];
        _randomSelectionId = selected.Id;
        return selected;
    }

    public static void LoadCatalog(string assetDirectory)
    {
        // Validation runs outside the lock so readers are not held up by it. If it throws, the
        // assignment is skipped and the previous catalog stays in use.
        var validated = LauncherThemeCatalog.ValidateCatalog(assetDirectory);
        lock (CatalogGate)
        {
            _catalog = validated;
        }
    }

    /// <summary>
    /// Returns the matching theme's own spelling of the id, so "KNIGHT" becomes "knight" while the
    /// built-in knight is in use. A null or unknown id gives RandomSelectionId. The lock is taken
    /// through Available.
    /// </summary>
    public static string NormalizeSelection(string id) =>
        Available.FirstOrDefault(theme =>
            string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase))?.Id ?? RandomSelectionId;

    /// <summary>
    /// Lookup and random fallback share one lock and one list, so a random pick always comes from
    /// the same list the lookup searched.
    /// </summary>
    public static LauncherCharacterTheme ResolveSelection(string id)
    {
        lock (CatalogGate)
        {
            var available = CurrentAvailable(DateTimeOffset.UtcNow);
            return available.FirstOrDefault(theme =>
                string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? ResolveRandom(available);
        }
    }
}
