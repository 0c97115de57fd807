/*
 * Entry point: prepares the game install, then either runs the self-test and returns its exit
 * code, or starts the Avalonia desktop app when no other launcher holds the mutex.
 */
using System;
using Avalonia;
using Launcher.Properties;

namespace Launcher;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Init runs before the branch, so both the self-test and the normal start see it.
        GameInstall.Init();
        if (args.Length > 0 && args[0] == SelfTest.Switch)
            return SelfTest.Run(args);
        Log.Write("Launcher started: " + string.Join(" ", args));
        if (!SingleInstance.Start(Settings.Default.AppMutexName))
        {
            Log.Write("Launcher already running");
            return 0;
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
