/*
 * Switches the application between light and dark themes by swapping the theme resource dictionary
 * in the application's merged dictionaries.
 */
using System.Linq;
using System.Windows;
using EvdeVia.ViewModel;

namespace EvdeVia.Services
{
	public static class ThemeService
	{
		private const string DarkThemeUri = "pack://application:,,,/Themes/DarkTheme.xaml";
		private const string LightThemeUri = "pack://application:,,,/Themes/LightTheme.xaml";

		public static void ApplyTheme(ThemeMode mode)
		{
			if (Application.Current == null)
				return;

			// Any mode other than Light selects the dark theme.
			var source = mode == ThemeMode.Light
				? LightThemeUri
				: DarkThemeUri;

			ResourceDictionary dict = new()
			{
				Source = new Uri(source, UriKind.Absolute),
			};

			var merged = Application.Current.Resources.MergedDictionaries;
			// Finds the current theme by its file name. Replacing it at the same index keeps its
			// precedence among the merged dictionaries, and adding only when none exists avoids
			// loading both themes.
			var existing = merged.FirstOrDefault(d =>
				d.Source != null &&
				(d.Source.OriginalString.EndsWith("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase) ||
				d.Source.OriginalString.EndsWith("LightTheme.xaml", StringComparison.OrdinalIgnoreCase)));

			if (existing != null)
			{
				var index = merged.IndexOf(existing);
				merged[index] = dict;
			}
			else
			{
				merged.Add(dict);
			}
		}
	}
}
