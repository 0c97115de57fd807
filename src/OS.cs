using System;
using System.Diagnostics;

namespace Launcher;

/// <summary>
/// The running system, and the system's own way of opening a link.
/// </summary>
internal static class OS
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    public static bool IsMacOS => OperatingSystem.IsMacOS();

    public static bool IsWindows8OrNewer => OperatingSystem.IsWindowsVersionAtLeast(6, 2);

    /// <summary>Opens the link with the system's handler; throws when it can't be started.</summary>
    public static void OpenUrl(string url)
    {
        Log.Write("Open " + url);
        ProcessStartInfo start = IsWindows
            ? new ProcessStartInfo(url) { UseShellExecute = true }
            : new ProcessStartInfo(IsMacOS ? "open" : "xdg-open") { UseShellExecute = false };
        if (!IsWindows)
            start.ArgumentList.Add(url);
        Process.Start(start)?.Dispose();
    }
}
