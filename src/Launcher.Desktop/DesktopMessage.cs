/*
 * Shows a blocking native message box with the launcher title on Windows; on other systems Show
 * does nothing.
 */
namespace Launcher.Desktop;

internal static class DesktopMessage
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint options);

    internal static void Show(string message)
    {
        if (OperatingSystem.IsWindows())
        {
            _ = MessageBox(0, message, UiText.Title, 0x00000040);
        }
    }
}
