using System.Globalization;

namespace EvdeVia.Services;

/// <summary>
/// Launcher texts. A key is the English text itself; it is formatted with the current culture.
/// </summary>
public class LocalizationService
{
    private CultureInfo _currentCulture;

    public LocalizationService(IReadOnlyList<CultureInfo> cultures, CultureInfo current)
    {
        Cultures = cultures;
        _currentCulture = Match(current);
    }

    public event EventHandler<OnCultureChangedArgs>? OnCultureChanged;

    public IReadOnlyList<CultureInfo> Cultures { get; }

    /// <summary>The supported culture closest to the one asked for; setting it notifies listeners.</summary>
    public CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            var culture = Match(value);
            // Values are compared after matching, so setting "de-AT" and then "de-DE" raises the
            // event only once when "de-DE" is the match for both.
            if (culture.Equals(_currentCulture)) return;
            _currentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            OnCultureChanged?.Invoke(this, new OnCultureChangedArgs { CultureInfo = culture });
        }
    }

    public string GetValue(string key, params object?[] args)
    {
        // Without arguments the key comes back unformatted, so literal braces need no escaping. A
        // null key yields an empty string. A bad format string also returns the key.
        if (string.IsNullOrEmpty(key) || args.Length == 0) return key ?? string.Empty;
        try { return string.Format(_currentCulture, key, args); }
        catch (FormatException) { return key; }
    }

    /// <summary>
    /// Matching tries the exact name first, then the same two-letter language, then the first
    /// supported culture, then invariant. "de-AT" with only "de-DE" supported gives "de-DE".
    /// </summary>
    private CultureInfo Match(CultureInfo culture)
        => Cultures.FirstOrDefault(c => c.Name == culture.Name)
           ?? Cultures.FirstOrDefault(c => c.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
           ?? Cultures.FirstOrDefault() ?? CultureInfo.InvariantCulture;
}
