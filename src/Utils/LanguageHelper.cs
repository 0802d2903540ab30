/*
 * Looks up a string resource by key, falling back to defaultText when there is no application, no
 * resource or a non-string value.
 */
namespace AutoUpgrade.Utils {
	using System.Windows;

	public static class LanguageHelper {
		public static string GetLanguageResource(string key, string defaultText) {
			return Application.Current?.TryFindResource(key) as string ?? defaultText;
		}
	}
}
