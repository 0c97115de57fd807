using System;

namespace Launcher;

/// <summary>
/// The one way the launcher ends, with or without a desktop lifetime.
/// </summary>
internal static class AppExit
{
    public static void Exit(int code)
    {
        MainWindow._FormInstance?.RemoveNotifyIcon();
        Log.Write("Exit " + code);
        Environment.Exit(code);
    }
}
