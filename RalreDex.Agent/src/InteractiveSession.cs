namespace RalreDex.Agent.Abstractions;

/// <summary>
/// Whether this process runs in a desktop session that can show tray balloons. A Windows service
/// session or a Linux process without a display cannot.
/// </summary>
internal static class InteractiveSession
{
    public static bool CanShowDesktopNotifications()
    {
        try
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                ? System.Windows.Forms.SystemInformation.UserInteractive
                : !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
        }
        catch
        {
            return false;
        }
    }
}
