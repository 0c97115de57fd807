/*
 * End-to-end tests that start the built Launcher executable as a separate process, with its
 * working folder and XDG_DATA_HOME pointed at a fresh temp folder. They watch its log file and
 * drive its windows with xdotool. They check single-instance activation and a clean exit through
 * the close button, opening and closing the settings window, and the images the self-test renders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Launcher.Tests;

/// <summary>The launcher as a user starts it: its own process, on the display (xvfb-run in CI).</summary>
public class ProcessTests
{
    /// <summary>
    /// The data folder is both the working folder and XDG_DATA_HOME; the tests then look for the
    /// log at data/xMU/Launcher.log.
    /// </summary>
    private static Process Start(string data, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Launcher")) { UseShellExecute = false, WorkingDirectory = data };
        start.Environment["XDG_DATA_HOME"] = data;
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        return Process.Start(start);
    }

    /// <summary>
    /// The log may be missing or locked while the launcher writes it; the empty string then just
    /// makes the caller poll again.
    /// </summary>
    private static string Read(string file)
    {
        try
        {
            return File.ReadAllText(file);
        }
        catch (IOException)
        {
            return "";
        }
    }

    /// <summary>
    /// Polls every 100 ms until done holds; returns false once timeoutMs, 30 s by default, has
    /// passed.
    /// </summary>
    private static bool WaitFor(Func<bool> done, int timeoutMs = 30000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
                return false;
            Thread.Sleep(100);
        }
        return true;
    }

    private static string NewDataFolder()
    {
        // A fresh folder per test, so no earlier log or settings file is seen.
        string data = Path.Combine(Path.GetTempPath(), "launcher-tests", "data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        return data;
    }

    [Fact]
    public void SecondStartActivatesTheFirstAndTheCloseButtonExitsThroughAppExit()
    {
        string data = NewDataFolder();
        string log = Path.Combine(data, "xMU", "Launcher.log");
        using Process first = Start(data);
        try
        {
            Assert.True(WaitFor(() => Read(log).Contains("Window MainWindow opened")), Read(log));
            using Process second = Start(data);
            // The second start must find the first one running and exit by itself with code 0.
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            Assert.True(WaitFor(() => Read(log).Contains("Second start: activating")), Read(log));

            // the close button sits at 910,12 (36 x 30) in the main window
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name ^Launcher$ mousemove --window %1 928 27 click 1") { UseShellExecute = false });
            xdotool.WaitForExit(30000);
            Assert.True(first.WaitForExit(30000), Read(log));
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("Close button", Read(log));
            // The log must end with the exit line, so nothing may be logged after the app exits.
            Assert.EndsWith("Exit 0", Read(log).Trim());
        }
        finally
        {
            if (!first.HasExited)
                first.Kill();
        }
    }

    private static int VisibleWindows()
    {
        var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name ^Launcher$") { UseShellExecute = false, RedirectStandardOutput = true });
        string ids = search.StandardOutput.ReadToEnd();
        search.WaitForExit();
        // Counts the window ids that xdotool prints, one per line.
        return ids.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    [Fact]
    public void OptionsButtonOpensAndClosesTheSettingsWindow()
    {
        string data = NewDataFolder();
        Directory.CreateDirectory(Path.Combine(data, "xMU"));
        File.WriteAllText(Path.Combine(data, "xMU", "fenrevik"), TestSupport.Client);
        string log = Path.Combine(data, "xMU", "Launcher.log");
        using Process launcher = Start(data);
        try
        {
            Assert.True(WaitFor(() => Read(log).Contains("Window MainWindow opened")), Read(log));
            // the options button sits at 680,466 (100 x 54) in the main window
            string click = "search --sync --name ^Launcher$ mousemove --window %1 730 493 click 1";
            // 730,493 is the centre of the options button; the second, identical click is expected
            // to close the settings window again.
            Process.Start("xdotool", click).WaitForExit();
            Assert.True(WaitFor(() => Read(log).Contains("Window SettingsWindow opened") && VisibleWindows() == 2), Read(log));
            Process.Start("xdotool", click).WaitForExit();
            Assert.True(WaitFor(() => Read(log).Contains("Window SettingsWindow closed") && VisibleWindows() == 1), Read(log));
        }
        finally
        {
            // Kill ends the launcher whatever the outcome, since this test never closes it.
            launcher.Kill();
        }
    }

    [Fact]
    public void SelfTestRendersEveryWindowAndExitsWithZero()
    {
        string data = NewDataFolder();
        string output = Path.Combine(data, "selftest");
        using Process selfTest = Start(data, "-selftest", output);
        // The self-test gets up to two minutes to render every window.
        Assert.True(selfTest.WaitForExit(120000));
        Assert.Equal(0, selfTest.ExitCode);
        string log = File.ReadAllText(Path.Combine(output, "selftest.log"));
        Assert.EndsWith("OK", log.Trim());
        string[] windows = { "MainWindow", "SettingsWindow", "AdvancedWindow", "AdvancedWindow_Launcher", "UpdateWindow", "SshWindow",
            "HttpsWindow", "Socks5Window", "RepairWindow", "InstallWindow", "MessageWindow" };
        // Each window needs both its image and its _shape image; the failure message names the
        // window.
        Assert.All(windows, name => Assert.True(File.Exists(Path.Combine(output, name + ".png")) && File.Exists(Path.Combine(output, name + "_shape.png")), name));
    }
}
