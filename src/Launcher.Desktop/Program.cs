/*
 * Reads the desktop configuration, acquires a DesktopInstance for its storage root, and then runs
 * the Avalonia app with both, disposing the instance after the app exits.
 */
using Avalonia;

namespace Launcher.Desktop;

internal static class Program
{
	[STAThread]
	private static void Main(string[] args)
	{
		DesktopConfiguration configuration; DesktopInstance? instance;
		// Only these exception types show the startup error; any other exception propagates.
		try { configuration = DesktopConfiguration.Read(); instance = DesktopInstance.Acquire(configuration.StorageRoot); }
		catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
		{ DesktopMessage.Show(UiText.StartupError); return; }
		using (instance)
		{
			// A null instance ends the process without starting the interface.
			if (instance is null) return;
			AppBuilder.Configure(() => new App(configuration, instance)).UsePlatformDetect().StartWithClassicDesktopLifetime(args);
		}
	}
}
