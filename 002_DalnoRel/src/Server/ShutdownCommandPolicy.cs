namespace DalnoRel.Server;

/// <summary>
/// Which Rhino command events begin shutdown. On Mac the <c>Close</c> command only closes a
/// document window, so it counts as a shutdown signal only on other platforms. Pure function:
/// unit-testable with no Rhino SDK.
/// </summary>
public static class ShutdownCommandPolicy
{
    public static bool IsShutdownCommand(string? englishName, bool isMac)
    {
        // Null and empty names are never a shutdown command, so callers may pass a missing English
        // name directly.
        if (string.IsNullOrEmpty(englishName)) return false;
        if (string.Equals(englishName, "Exit", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(englishName, "Quit", StringComparison.OrdinalIgnoreCase)) return true;
        // Close counts only off Mac, where it ends the app instead of closing a single document
        // window.
        return !isMac && string.Equals(englishName, "Close", StringComparison.OrdinalIgnoreCase);
    }
}
