/*
 * Picks a light or dark ThemeMode for a window from the current user's Windows app theme setting
 * in the registry.
 */
using System.Windows;

namespace VirtualDeskManager.App.Views.Settings;

public static class FluentTheme
{
	private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

	public static bool AppsUseLightTheme()
	{
		try
		{
			using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Personalize);
			// A missing key or a non-integer value counts as light; only an integer 0 means dark.
			return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
		}
		catch (System.Security.SecurityException)
		{
			return true;
		}
	}

	public static void Apply(Window window)
	{
		window.ThemeMode = AppsUseLightTheme() ? ThemeMode.Light : ThemeMode.Dark;
	}
}
