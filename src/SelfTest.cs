/*
 * Checks the launcher UI from the command line. Run sets up Avalonia without starting its loop,
 * then creates each window in turn, forces a layout and renders it into a png; for windows with
 * content it also saves a black-and-white shape mask. Every step adds to a StringBuilder log,
 * which is written to the output folder at the end whether or not a step threw. Render is the
 * shared path for all windows. PumpUntil runs the dispatcher for a window that fills itself only
 * after loading, and ExitLikeLauncher hands control to the dispatcher loop so the process ends the
 * way a normal run does.
 */
using System;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Launcher;

/// <summary>
/// `-selftest` mode: starts the real Avalonia app, pushes every window through a
/// render pass, writes each one to a png and leaves a log in the folder given
/// after the switch. The exit code is 0 only when every window rendered and the
/// log was written; the process then ends through the launcher's own exit path.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Run takes the output folder from args[1] when that argument is present.
    /// </summary>
    public const string Switch = "-selftest";

    /// <returns>0 on success, 1 on failure</returns>
    public static int Run(string[] args)
    {
        // Declared outside the try so that later steps can reach windows built inside earlier
        // lambdas; advanced is reused for the tab renders below.
        MainWindow main = null;
        AdvancedWindow advanced = null;
        // A relative folder is resolved against the current directory; with no second argument,
        // the log and pngs go to LauncherSelfTest under the temp path.
        string folder = args.Length > 1
            ? Path.GetFullPath(args[1])
            : Path.Combine(Path.GetTempPath(), "LauncherSelfTest");
        var log = new StringBuilder();
        int code = 0;
        try
        {
            Directory.CreateDirectory(folder);
            log.AppendLine("Launcher self-test, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log.AppendLine("OS: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription
                + ", " + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
            log.AppendLine("Runtime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription
                + ", process " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);
            log.AppendLine("Game folder: " + GameInstall.Folder);
            // Must come before any window is created, because the windows need the Avalonia
            // platform set up; the dispatcher loop itself is not started here.
            Program.BuildAvaloniaApp().SetupWithoutStarting();
            log.AppendLine("Avalonia started, rendering backend: " + App.RenderingBackend());

            // The lambda keeps the window in main so that the tray icon check below can read it.
            Render(log, folder, "MainWindow", () => main = new MainWindow());
            if (OS.IsWindows)
            {
                log.AppendLine("Tray icon: " + (main.HasNotifyIcon ? "created" : "NOT created"));
            }
            Render(log, folder, "SettingsWindow", () => new SettingsWindow());
            Render(log, folder, "AdvancedWindow", () =>
            {
                advanced = new AdvancedWindow();
                // The window is measured and arranged once, then the dispatcher is pumped for up
                // to ten seconds, because its setting rows only appear after it has loaded; an
                // empty GamePanel by then fails the whole run.
                var size = new Size(advanced.Width, advanced.Height);
                advanced.Measure(size);
                advanced.Arrange(new Rect(size));
                if (!PumpUntil(() => advanced.GamePanel.Children.Count > 0, TimeSpan.FromSeconds(10)))
                {
                    throw new InvalidOperationException("AdvancedWindow: no setting rows after Loaded");
                }
                log.AppendLine("AdvancedWindow rows: " + advanced.GamePanel.Children.Count + " game, "
                    + advanced.DiagnosticsPanel.Children.Count + " diagnostics, "
                    + advanced.LauncherPanel.Children.Count + " launcher");
                return advanced;
            });
            if (OS.IsWindows)
            {
                // These reuse the same AdvancedWindow and only change which tab is checked before
                // rendering again, so each png shows a different tab of one instance.
                Render(log, folder, "AdvancedWindow_Windows", () => { advanced.WindowsTab.IsChecked = true; return advanced; });
                Render(log, folder, "AdvancedWindow_Diagnostics", () => { advanced.DiagnosticsTab.IsChecked = true; return advanced; });
            }
            Render(log, folder, "AdvancedWindow_Launcher", () => { advanced.LauncherTab.IsChecked = true; return advanced; });
            Render(log, folder, "UpdateWindow", () => new UpdateWindow(2));
            Render(log, folder, "SshWindow", () => new SshWindow());
            Render(log, folder, "HttpsWindow", () => new HttpsWindow());
            Render(log, folder, "Socks5Window", () => new Socks5Window());
            Render(log, folder, "RepairWindow", () => new RepairWindow());
            Render(log, folder, "InstallWindow", () => new InstallWindow());
            log.AppendLine("Game installed: " + (GameInstall.IsGameInstalled() ? "yes" : "no"));

            if (OS.IsWindows)
            {
                // a shortcut into the test folder, so the desktop is left alone
                string linkFile = Path.Combine(folder, "SelfTest.lnk");
                // A true result from Shortcuts.Create is not enough on its own; the file must also
                // exist for the log to say created.
                bool linked = Shortcuts.Create(linkFile, GameInstall.LauncherExePath(), folder) && File.Exists(linkFile);
                log.AppendLine("Shortcut: " + (linked ? "created" : "NOT created"));
            }

            Render(log, folder, "MessageWindow", () =>
            {
                var window = new MessageWindow();
                window.SetMessage("Self-test", "The quick brown fox jumps over the lazy dog. 0123456789");
                return window;
            });
            // Reached only when no step threw; a failure anywhere jumps to the catch and skips
            // every later window.
            log.AppendLine("OK");
        }
        catch (Exception ex)
        {
            log.AppendLine("FAILED: " + ex);
            code = 1;
        }
        // The log is written even after a failure, so it records the exception; if the write
        // itself fails, the code becomes 1 as well.
        try
        {
            File.WriteAllText(Path.Combine(folder, "selftest.log"), log.ToString());
        }
        catch (Exception)
        {
            code = 1;
        }
        // On success, control passes to the dispatcher loop until AppExit ends the process; on
        // failure, code 1 is returned to the caller.
        if (code == 0)
        {
            ExitLikeLauncher();
        }
        return code;
    }

    /// <summary>
    /// Exits the way a normal launcher run does: through <see cref="AppExit"/> on
    /// the Avalonia dispatcher, a second after its loop starts.
    /// </summary>
    static void ExitLikeLauncher()
    {
        // The timer is started before MainLoop, which blocks; its first tick comes about one
        // second into the loop and calls AppExit.Exit(0).
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (s, e) => AppExit.Exit(0);
        timer.Start();
        Dispatcher.UIThread.MainLoop(System.Threading.CancellationToken.None);
    }

    /// <summary>Pumps the Avalonia dispatcher until <paramref name="done"/> holds or <paramref name="timeout"/> elapses.</summary>
    static bool PumpUntil(Func<bool> done, TimeSpan timeout)
    {
        // PushFrame runs a nested dispatcher loop until frame.Continue is false, so work posted by
        // the windows gets processed while this method waits.
        var frame = new DispatcherFrame();
        var deadline = DateTime.UtcNow + timeout;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (s, e) =>
        {
            // Checked every 50 ms against a UTC deadline; with a 10 s timeout, the frame ends on
            // the first tick where done() holds, or after about 200 ticks.
            if (done() || DateTime.UtcNow > deadline)
            {
                timer.Stop();
                frame.Continue = false;
            }
        };
        timer.Start();
        Dispatcher.UIThread.PushFrame(frame);
        // done() is evaluated again, so a timeout returns false even though the frame has ended.
        return done();
    }

    /// <param name="create">returns the window to render</param>
    static void Render(StringBuilder log, string folder, string name, Func<Window> create)
    {
        Window window = create();
        // When Content is not a Visual, the whole window is rendered instead and no shape is
        // saved.
        Visual content = window.Content as Visual;
        // render the content fully opaque
        if (content != null)
        {
            content.Opacity = 1;
        }
        // Every descendant is invalidated, not only the window, so a window reused after a tab
        // change lays out its children again instead of keeping their earlier sizes.
        foreach (var visual in window.GetVisualDescendants())
        {
            if (visual is Layoutable layoutable)
            {
                layoutable.InvalidateMeasure();
            }
        }
        window.InvalidateMeasure();
        var size = new Size(window.Width, window.Height);
        window.Measure(size);
        window.Arrange(new Rect(size));
        // Width and Height are rounded up to whole pixels, so a 400.5 by 300 window gives a
        // 401x300 bitmap; at 96 dpi one layout unit is one pixel.
        var pixels = new PixelSize((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
        using (var bitmap = new RenderTargetBitmap(pixels, new Vector(96, 96)))
        {
            bitmap.Render(content ?? (Visual)window);
            bitmap.Save(Path.Combine(folder, name + ".png"));
        }
        // Each line records the pixel size, the content bounds, and the transparency level the
        // window actually got.
        log.AppendLine(name + ": " + pixels.Width + "x" + pixels.Height
            + (content != null ? ", content " + content.Bounds : "")
            + ", transparency " + window.ActualTransparencyLevel);
        if (content != null)
        {
            SaveShape(log, folder, name, content, pixels);
        }
    }

    /// <summary>
    /// Saves the window mask built from the content as a png and logs how much
    /// of the window rectangle it fills.
    /// </summary>
    static void SaveShape(StringBuilder log, string folder, string name, Visual content, PixelSize pixels)
    {
        // The mask holds one bool per pixel, row after row, pixels.Width wide; null means the
        // content had no shape elements.
        var mask = TransparentWindow.BuildMask(content, content, pixels.Width, pixels.Height, 1, 1, false);
        if (mask == null)
        {
            log.AppendLine(name + " shape: no shape elements");
            return;
        }
        int filled = 0;
        // Four bytes per pixel in Bgra8888 order: set pixels become white, unset ones black, and
        // alpha is always 255.
        var octets = new byte[mask.Length * 4];
        for (int i = 0; i < mask.Length; i++)
        {
            byte v = mask[i] ? (byte)255 : (byte)0;
            if (mask[i])
            {
                filled++;
            }
            octets[i * 4] = octets[i * 4 + 1] = octets[i * 4 + 2] = v;
            octets[i * 4 + 3] = 255;
        }
        using (var bitmap = new WriteableBitmap(pixels, new Vector(96, 96), PixelFormats.Bgra8888, AlphaFormat.Opaque))
        {
            using (var locked = bitmap.Lock())
            {
                for (int y = 0; y < pixels.Height; y++)
                {
                    // Copied one row at a time because the locked buffer's RowBytes can be larger
                    // than Width * 4, while the rows in octets are packed with no gap.
                    System.Runtime.InteropServices.Marshal.Copy(octets, y * pixels.Width * 4,
                        System.IntPtr.Add(locked.Address, y * locked.RowBytes), pixels.Width * 4);
                }
            }
            bitmap.Save(Path.Combine(folder, name + "_shape.png"));
        }
        // The percentage uses integer division and is truncated, so 30,000 filled pixels out of
        // 40,000 logs 75%.
        log.AppendLine(name + " shape: " + (filled * 100 / mask.Length) + "% of the window rectangle");
    }
}
