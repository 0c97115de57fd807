/*
 * Sets up the headless Avalonia app for the test assembly and gives the tests their shared tools:
 * throwaway game folders, a way to run the UI dispatcher until something happens, simulated
 * clicks, answering a modal dialog, and a loopback HTTP file server. NewGameFolder changes the
 * process-wide current directory and installs the Avalonia synchronization context, so each test
 * calls it, directly or through InstalledGameFolder, before it builds a window. Test
 * parallelization is turned off because of this shared state and the static settings.
 * TestFileServer serves files from its Root folder, builds an update.info manifest on request for
 * any folder, and records every path it is asked for.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Launcher.Controls;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Launcher.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// The assembly attribute names this class, and the headless test runner gets its app builder from
/// BuildAvaloniaApp.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Headless drawing is off, so windows are rendered through Skia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

internal static class TestSupport
{
    /// <summary>A new empty game folder, made the current one (GameInstall.Folder).</summary>
    public static string NewGameFolder()
    {
        // A GUID in "N" form (32 hex digits, no dashes) keeps each test's folder separate; nothing
        // here deletes these folders afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Relative paths in the code under test resolve against this folder from now on; the
        // setting holds for the whole process until the next call.
        Environment.CurrentDirectory = folder;
        // awaits in the program go back to the UI thread, as in the running launcher
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        return folder;
    }

    /// <summary>A game folder with the stand-in client, whose version mark is 1.4.0.2, and its data file.</summary>
    public static string InstalledGameFolder()
    {
        string folder = NewGameFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Data", "Local"));
        // The text matches what the server's FullUpdate folder holds, so an installed folder
        // differs from MiniUpdate in this one file.
        File.WriteAllText(Path.Combine(folder, "Data", "Local", "Main.bmd"), "data FullUpdate");
        File.WriteAllText(Path.Combine(folder, "fenrevik"), Client);
        GameInstall.MakeExecutable(Path.Combine(folder, "fenrevik"));
        return folder;
    }

    /// <summary>
    /// A shell script that appends its arguments to client-args.txt in its working directory, so a
    /// test can see whether the client was started and with what.
    /// </summary>
    public const string Client = "#!/bin/sh\n# @(#)xmu-client-version 1.4.0.2\necho \"$@\" >> client-args.txt\n";

    /// <summary>Runs the dispatcher until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> done, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // PushFrame keeps running dispatcher work, including posted continuations and dialog
        // loops, until the timer clears frame.Continue.
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        // The condition is only checked on a tick, so at least one 20 ms interval always passes;
        // Pump(() => false, 500) just runs the dispatcher for about half a second.
        timer.Tick += (s, e) => frame.Continue = !done() && DateTime.UtcNow < deadline;
        timer.Start();
        Dispatcher.UIThread.PushFrame(frame);
        timer.Stop();
        // Checked once more after the frame ends, so a timeout returns false and the caller's
        // Assert.True fails.
        return done();
    }

    /// <summary>Clicks the image button with that caption, as a user does.</summary>
    public static void Click(ILogical root, string caption)
    {
        // First throws when no ImageStateButton with exactly that Text is found under root.
        var button = root.GetLogicalDescendants().OfType<ImageStateButton>().First(b => b.Text == caption);
        // Raising ClickEvent directly on the button reaches the same handlers a pointer click
        // would, without any pointer input.
        button.RaiseEvent(new RoutedEventArgs(ImageStateButton.ClickEvent, button));
    }

    /// <summary>Runs action on the dialog the next blocking ShowDialog of owner opens.</summary>
    public static void OnDialog<T>(Avalonia.Controls.Window owner, Action<T> action) where T : Avalonia.Controls.Window
    {
        // ShowDialog blocks inside its own dispatcher loop, so this has to be posted before the
        // call that opens the dialog; Look then keeps posting itself at Background priority until
        // owner owns a T, and calls action on the newest one.
        void Look()
        {
            var dialog = owner.OwnedWindows.OfType<T>().LastOrDefault();
            if (dialog == null)
                Dispatcher.UIThread.Post(Look, DispatcherPriority.Background);
            else
                action(dialog);
        }
        Dispatcher.UIThread.Post(Look, DispatcherPriority.Background);
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick an unused port; the listener is stopped at once so the port
        // is free for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Lowercase hex, 32 characters, the form the manifest lines carry.
    /// </summary>
    public static string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
}

/// <summary>
/// A loopback file server for the tests: serves Root, and writes update.info for the folder asked
/// (update path, size, md5) the way the game's file server does.
/// </summary>
internal sealed class TestFileServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly string Root;
    public readonly string Url;
    /// <summary>
    /// Paths are unescaped and have no leading slash, for example "FullUpdate/Data/Maps.7z".
    /// </summary>
    public readonly ConcurrentBag<string> Requests = new ConcurrentBag<string>();
    /// <summary>Manifest lines given here replace the md5 of the file named.</summary>
    public readonly ConcurrentDictionary<string, string> WrongMd5 = new ConcurrentDictionary<string, string>();

    public TestFileServer()
    {
        Root = Path.Combine(Path.GetTempPath(), "launcher-tests", "server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Url = "http://127.0.0.1:" + TestSupport.FreePort();
        // HttpListener only accepts prefixes that end in a slash.
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // A background thread, so a server that is never disposed does not keep the test process
        // alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Put(string path, byte[] data)
    {
        // Callers pass forward slashes, and backslashes are turned into them as well, so files
        // land in subfolders of Root.
        string file = Path.Combine(Root, path.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, data);
    }

    public void Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

    private string Manifest(string folder)
    {
        var text = new StringBuilder();
        // A folder missing on the server gives an empty manifest, not a 404.
        if (!Directory.Exists(folder))
            return "";
        // Ordinal sorting makes the line order stable between runs.
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string path = Path.GetRelativePath(folder, file).Replace('/', '\\');
            string md5 = WrongMd5.TryGetValue(path, out string wrong) ? wrong : TestSupport.Md5(File.ReadAllBytes(file));
            // Each line is path, size in bytes and md5, separated by tabs; "data FullUpdate" gives
            // "Data\\Local\\Main.bmd", then a tab, 15, a tab, the md5, and a newline.
            text.Append(path).Append('\t').Append(new FileInfo(file).Length).Append('\t').Append(md5).Append('\n');
        }
        return text.ToString();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            Requests.Add(path);
            string file = Path.Combine(Root, path);
            // Any path ending in update.info gets the manifest of its folder, so
            // "MiniUpdate/update.info" lists everything under Root/MiniUpdate; other paths are
            // served from disk.
            byte[] body = path.EndsWith("update.info") ? Encoding.UTF8.GetBytes(Manifest(Path.GetDirectoryName(file)))
                : File.Exists(file) ? File.ReadAllBytes(file) : null;
            // Missing files get a 404 with an empty body.
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
                context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener makes GetContext throw on the serving thread, which ends the loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
