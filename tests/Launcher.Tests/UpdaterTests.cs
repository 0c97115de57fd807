/*
 * Drives the launcher's main and repair windows headlessly against a TestFileServer and checks the
 * files on disk, the button and label texts, and the server's request log. Server() fills
 * FullUpdate and MiniUpdate with the same three files, differing only in the text of Main.bmd,
 * adds a 7z archive to FullUpdate, and points both file server settings at the loopback URL. Most
 * tests press the start button and then wait with Pump for IsUpdating to fall back to false. The
 * last tests call MiniUpdate.FetchManifest and SevenZipArchive directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia.Interactivity;
using Launcher.Controls;
using Launcher.Properties;
using Xunit;

namespace Launcher.Tests;

/// <summary>Download, update, precheck, pause, reinstall and self-update against a loopback file server.</summary>
public class UpdaterTests
{
    /// <summary>
    /// Fixture folder copied next to the test binaries; it holds the 7z archives and sample.bin,
    /// which every intact archive unpacks to.
    /// </summary>
    private static readonly string Archives = Path.Combine(AppContext.BaseDirectory, "Archives");

    private static TestFileServer Server()
    {
        var server = new TestFileServer();
        foreach (string folder in new[] { "FullUpdate", "MiniUpdate" })
        {
            server.Put(folder + "/fenrevik", TestSupport.Client);
            server.Put(folder + "/Main.exe", "the Windows client");
            // Only this file's text differs between the two folders, so a folder installed from
            // FullUpdate needs exactly one file from MiniUpdate.
            server.Put(folder + "/Data/Local/Main.bmd", "data " + folder);
        }
        // The full download should unpack this archive into Data and then remove it.
        server.Put("FullUpdate/Data/Maps.7z", File.ReadAllBytes(Path.Combine(Archives, "lzma2.7z")));
        Settings.Default.FileServerAddress = server.Url;
        // Settings.Default is static and outlives the test; each test that builds a server sets
        // both addresses again, and the fallback test changes the first one afterwards.
        Settings.Default.FileServerAddress2 = server.Url;
        return server;
    }

    /// <summary>
    /// The event is raised with no source, straight on the start button.
    /// </summary>
    private static void Press(MainWindow window) => window.StartGameButton.RaiseEvent(new RoutedEventArgs(WideImageButton.ClickEvent));

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DownloadGoesOnAfterAnInterruptionPausesContinuesAndEndsWithStartGame()
    {
        using var server = Server();
        string folder = TestSupport.NewGameFolder();
        // a download that was interrupted after the client arrived
        File.WriteAllText(Path.Combine(folder, "fenrevik"), TestSupport.Client);
        File.WriteAllText(Path.Combine(folder, GameInstall.DownloadIncompleteFileName), "");
        var window = new MainWindow();
        window.Show();
        Assert.Equal("DOWNLOAD GAME", window.StartGameButton.Text);

        Press(window);
        Assert.Equal("PAUSE", window.StartGameButton.Text);
        Press(window);
        Assert.Equal("CONTINUE", window.StartGameButton.Text);
        // Nothing is awaited here; the dispatcher just runs for 500 ms so that a paused download
        // that kept writing would show in the next check.
        TestSupport.Pump(() => false, 500);
        Assert.False(File.Exists(Path.Combine(folder, "Data", "Local", "Main.bmd")));
        Press(window);
        Assert.True(TestSupport.Pump(() => !window.IsUpdating));

        Assert.Equal("data FullUpdate", File.ReadAllText(Path.Combine(folder, "Data", "Local", "Main.bmd")));
        // sample.bin comes out of Maps.7z, which proves the archive was unpacked into Data.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Archives, "sample.bin")), File.ReadAllBytes(Path.Combine(folder, "Data", "sample.bin")));
        Assert.False(File.Exists(Path.Combine(folder, "Data", "Maps.7z")));
        // Main.exe is on the server but must not end up in the folder.
        Assert.False(File.Exists(Path.Combine(folder, "Main.exe")));
        // The client that survived the interruption is not fetched again.
        Assert.DoesNotContain("FullUpdate/fenrevik", server.Requests);
        Assert.False(File.Exists(Path.Combine(folder, GameInstall.DownloadIncompleteFileName)));
        Assert.Equal(100, window.totalProgressBar.Value);
        Assert.Equal("START GAME", window.StartGameButton.Text);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void StartGameDownloadsTheChangedFileThenStartsTheClient()
    {
        using var server = Server();
        string folder = TestSupport.InstalledGameFolder();
        var window = new MainWindow();
        Press(window);
        string args = Path.Combine(folder, "client-args.txt");
        Assert.True(TestSupport.Pump(() => File.Exists(args) && !window.IsUpdating));
        // The script logged a single argument, "Updater", which is how the launcher starts the
        // client.
        Assert.Equal("Updater\n", File.ReadAllText(args));
        Assert.Equal("data MiniUpdate", File.ReadAllText(Path.Combine(folder, "Data", "Local", "Main.bmd")));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PrecheckCountsTheFilesToUpdateOrSaysTheGameIsUpToDate()
    {
        using var server = Server();
        string folder = TestSupport.InstalledGameFolder();
        var window = new MainWindow();
        window.Show();
        // The second argument is the failure message, so a timeout reports the label's actual
        // text.
        Assert.True(TestSupport.Pump(() => window.ProgressLabel.Content as string == "1 file(s) need an update, press START GAME"), window.ProgressLabel.Content as string);
        window.Close();

        // With the MiniUpdate text in place, the installed folder matches the manifest and a fresh
        // window should find nothing to update.
        File.WriteAllText(Path.Combine(folder, "Data", "Local", "Main.bmd"), "data MiniUpdate");
        var next = new MainWindow();
        next.Show();
        Assert.True(TestSupport.Pump(() => next.ProgressLabel.Content as string == "The game is up to date."), next.ProgressLabel.Content as string);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LauncherUpdateIsDownloadedAndTheAskedDownloadGoesOnAfterTheRestartWithoutIt()
    {
        using var server = Server();
        string folder = TestSupport.NewGameFolder();
        // A GUID in the name keeps the file next to the test binaries from clashing with other
        // runs or leftovers.
        string name = "launcher-part-" + Guid.NewGuid().ToString("N") + ".txt";
        server.Put("macos/" + name, "new launcher");
        Settings.Default.IsSelfUpdatePresent = true;
        string beside = Path.Combine(AppContext.BaseDirectory, name);
        try
        {
            // The updater is a private field of MainWindow, reached by reflection.
            var updater = (MiniUpdate)typeof(MainWindow).GetField("updater", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new MainWindow());
            // Task.Run starts the download on the thread pool, which has no Avalonia
            // synchronization context, so its awaits do not need the UI thread that .Result
            // blocks.
            var files = System.Threading.Tasks.Task.Run(() => updater.DownloadLauncherUpdate(new GameDownloadOptions())).Result;
            // The downloaded part belongs beside the test binaries, but its content is first
            // written to that path with ".new" added.
            Assert.Equal(new[] { beside }, files);
            Assert.Equal("new launcher", File.ReadAllText(beside + ".new"));
            // The continue file holds the md5 of the new part, a newline, "0", and another
            // newline.
            Assert.Equal(TestSupport.Md5(System.Text.Encoding.UTF8.GetBytes("new launcher")) + "\n0\n", File.ReadAllText(Path.Combine(folder, "GameDownload.continue")));

            // the restarted launcher
            var window = new MainWindow();
            window.Show();
            // The restarted window starts updating on its own, because of the continue file,
            // before any button is pressed.
            Assert.True(TestSupport.Pump(() => window.IsUpdating));
            Assert.True(TestSupport.Pump(() => !window.IsUpdating));
            Assert.True(GameInstall.IsGameInstalled());
            Assert.False(File.Exists(Path.Combine(folder, "GameDownload.continue")));
            // The launcher part was requested only once, so the restart did not fetch it again.
            Assert.Single(server.Requests, path => path == "macos/" + name);
        }
        finally
        {
            // The static setting and the ".new" file beside the binaries both outlive the test, so
            // they are reset here even when an assertion fails.
            Settings.Default.IsSelfUpdatePresent = false;
            File.Delete(beside + ".new");
        }
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void RepairWindowShowsRunningCopiesAndTheReinstallRestoresDamagedFiles()
    {
        using var server = Server();
        string folder = TestSupport.InstalledGameFolder();
        string copy = Path.Combine(folder, "client-copy");
        // A copy of /bin/sleep, run from inside the game folder, gives the repair window a running
        // process from that folder to count.
        File.Copy("/bin/sleep", copy);
        GameInstall.MakeExecutable(copy);
        using Process running = Process.Start(copy, "30");
        try
        {
            var repair = new RepairWindow();
            repair.Show();
            // Kill runs in finally so the 30-second process never outlasts a failing assertion.
            Assert.True(TestSupport.Pump(() => repair.RunningInstancesGroupBox.IsVisible));
            Assert.Equal("Running Instances: 1", repair.RunningInstancesGroupBox.Header);
        }
        finally
        {
            running.Kill();
        }

        // Damaged content that differs from both served versions shows that StartReinstall takes
        // the FullUpdate copy, not MiniUpdate.
        File.WriteAllText(Path.Combine(folder, "Data", "Local", "Main.bmd"), "damaged");
        var window = new MainWindow();
        window.StartReinstall();
        Assert.True(TestSupport.Pump(() => !window.IsUpdating));
        Assert.Equal("data FullUpdate", File.ReadAllText(Path.Combine(folder, "Data", "Local", "Main.bmd")));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DamagedDownloadFailsTheRunKeepsTheOldFileAndDoesNotStartTheClient()
    {
        using var server = Server();
        // The manifest's md5 for Main.bmd is replaced, so the check of the downloaded bytes fails.
        server.WrongMd5["Data\\Local\\Main.bmd"] = new string('0', 32);
        string folder = TestSupport.InstalledGameFolder();
        // "old" differs from both served versions, so the file is on the update list and its
        // survival can be seen.
        File.WriteAllText(Path.Combine(folder, "Data", "Local", "Main.bmd"), "old");
        var window = new MainWindow();
        Press(window);
        Assert.True(TestSupport.Pump(() => !window.IsUpdating));
        Assert.True(TestSupport.Pump(() => window.ProgressLabel.Content as string == "Update failed: damaged download of Data\\Local\\Main.bmd"), window.ProgressLabel.Content as string);
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "Data", "Local", "Main.bmd")));
        // With no client-args.txt, the client was never started after the failed run.
        Assert.False(File.Exists(Path.Combine(folder, "client-args.txt")));
    }

    [Fact]
    public void ManifestComesFromTheSecondServerWhenTheFirstFails()
    {
        using var server = Server();
        // The first address now points at a free port with nothing listening, so fetching the
        // manifest must fall back to FileServerAddress2.
        Settings.Default.FileServerAddress = "http://127.0.0.1:" + TestSupport.FreePort();
        var manifest = MiniUpdate.FetchManifest(Settings.Default.MiniUpdatePath).Result;
        Assert.Equal(server.Url + "/MiniUpdate", manifest.FolderUrl);
        // Ordinal order puts uppercase before lowercase, so "fenrevik" sorts last.
        Assert.Equal(new[] { "Data\\Local\\Main.bmd", "Main.exe", "fenrevik" }, manifest.Entries.Select(e => e.Path).OrderBy(p => p, StringComparer.Ordinal));
    }

    [Theory]
    [InlineData("lzma.7z")]
    [InlineData("lzma2.7z")]
    [InlineData("bcj.7z")]
    [InlineData("delta.7z")]
    [InlineData("copy.7z")]
    public void SevenZipArchiveExtractsEachMethod(string archive)
    {
        string target = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        using var sevenZip = SevenZipArchive.Open(Path.Combine(Archives, archive), null);
        // The first delegate maps each entry name, converting backslashes, to a path under target;
        // progress is ignored and the last delegate never asks to stop; Error is shown if
        // extraction fails.
        Assert.True(sevenZip.Extract(entry => Path.Combine(target, entry.Name.Replace('\\', '/')), written => { }, () => false), sevenZip.Error);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Archives, "sample.bin")), File.ReadAllBytes(Path.Combine(target, "Data", "sample.bin")));
    }

    [Fact]
    public void DamagedSevenZipArchiveIsReported()
    {
        using var sevenZip = SevenZipArchive.Open(Path.Combine(Archives, "damaged.7z"), null);
        // Extract must return false and leave a message in Error instead of throwing.
        Assert.False(sevenZip.Extract(entry => Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N")), written => { }, () => false));
        Assert.NotNull(sevenZip.Error);
    }
}
