using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Launcher.Properties;

namespace Launcher;

/// <summary>
/// Brings the game folder in line with the file server: the full download, the update before the
/// game starts, the check at open, pause, and the launcher's own update. A manifest (update.info)
/// lists one file a line: update path, size and md5, separated by tabs.
/// </summary>
internal sealed class MiniUpdate
{
    private const string ContinueMarkerName = "GameDownload.continue";
    private const string NewFileSuffix = ".new";
    private const int ProgressInterval_ms = 100;

    private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly IBrush ErrorBrush = Brush.Parse("#e03364");
    private static Task<Manifest> warmUp;

    public MainWindow parent;
    public ProgressBar totalProgressBar;
    public ProgressBar fileProgressBar;
    public Label ProgressLabel;

    /// <summary>Raised on the UI thread whenever IsUpdating or IsPaused changes.</summary>
    public event Action StateChanged;

    public bool IsUpdating { get; private set; }
    public bool IsPaused { get; private set; }

    // reset while paused: the downloads wait at the next block
    private readonly ManualResetEventSlim running = new ManualResetEventSlim(true);
    private bool locked;
    private long lastProgress;

    internal sealed record Entry(string Path, long Size, string Md5);

    internal sealed record Manifest(string FolderUrl, List<Entry> Entries);

    public static int ParallelDownloadSlots => Math.Max(1, Settings.Default.ParallelDownloads);

    private static GameSetting ParallelSetting => AdvancedSettings.Find("LauncherParallelDownloads");

    private static string LauncherFolder => AppContext.BaseDirectory;

    private static string GamePath(string updatePath) => Path.Combine(GameInstall.Folder, GameInstall.LocalPath(updatePath));

    private static string IncompletePath => Path.Combine(GameInstall.Folder, GameInstall.DownloadIncompleteFileName);

    private static string ContinueMarkerPath => Path.Combine(GameInstall.Folder, ContinueMarkerName);

    /// <summary>True when a full download into the game folder began and has not ended.</summary>
    public static bool GameDownloadStarted() => File.Exists(IncompletePath);

    /// <summary>The stored download options: the parallel download row of the advanced window.</summary>
    public static GameDownloadOptions LoadDownloadOptions()
    {
        GameRegistry.TryReadDword(ParallelSetting, null, out int parallel);
        return new GameDownloadOptions { ParallelDownloads = parallel != 0 };
    }

    public static void SaveParallelDownloads(bool parallel) => GameRegistry.WriteDword(ParallelSetting, null, parallel ? 1 : 0);

    /// <summary>
    /// Reads and deletes the continue marker a launcher update left for the download it broke off.
    /// </summary>
    /// <returns>the md5 of the launcher update taken then, null without a marker</returns>
    public static string TakeContinueMarker(out bool reinstall)
    {
        reinstall = false;
        try
        {
            if (!File.Exists(ContinueMarkerPath))
                return null;
            string[] lines = File.ReadAllLines(ContinueMarkerPath);
            File.Delete(ContinueMarkerPath);
            reinstall = lines.Length > 1 && lines[1].Trim() == "1";
            return lines.Length > 0 ? lines[0].Trim() : "";
        }
        catch (Exception e)
        {
            Log.Write("Continue marker: " + e.Message);
            return null;
        }
    }

    /// <summary>Starts fetching the mini manifest, so the check at open finds it ready.</summary>
    public static void WarmUpNetwork()
    {
        warmUp = FetchManifest(Settings.Default.MiniUpdatePath);
    }

    /// <summary>The running processes of the game client, this launcher left out.</summary>
    public static Task<int> CountRunningCopiesAsync()
    {
        return Task.Run(() =>
        {
            int self = Environment.ProcessId;
            int count = 0;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string image = process.MainModule?.FileName;
                    if (process.Id != self && image != null && GameInstall.IsClientImage(image))
                        count++;
                }
                catch (Exception)
                {
                    // a process of another user or one that ended meanwhile
                }
                finally
                {
                    process.Dispose();
                }
            }
            return count;
        });
    }

    /// <summary>Counts the files of the mini update that differ from the game folder.</summary>
    public void StartPrecheck()
    {
        Task.Run(async () =>
        {
            try
            {
                Manifest manifest = await MiniManifest();
                int count = GameEntries(manifest).Count(entry => !IsCurrent(GamePath(entry.Path), entry));
                if (!IsUpdating)
                    setTextLabelInvoke(count == 0 ? "The game is up to date." : count + " file(s) need an update, press START GAME", 0);
            }
            catch (Exception e)
            {
                Log.Write("Precheck: " + e.Message);
            }
        });
    }

    /// <summary>Downloads the changed files of the mini update, then starts the game.</summary>
    public void startUpdateCheck()
    {
        bool parallel = LoadDownloadOptions().ParallelDownloads;
        Run("Update", async () =>
        {
            if (await UpdateLauncher(null))
                return;
            Manifest manifest = await FetchManifest(Settings.Default.MiniUpdatePath);
            await Download(manifest, GameEntries(manifest), parallel);
            string problem = GameInstall.StartProblem();
            if (problem != null)
            {
                setTextLabelInvoke(problem, 1);
                return;
            }
            GameInstall.StartGame("Updater");
            setTextLabelInvoke("The game is starting, have a good game.", 0);
        });
    }

    /// <summary>Downloads the whole game into the game folder.</summary>
    public void startGameDownload(GameDownloadOptions options)
    {
        if (options.Folder != null)
            GameInstall.MoveToFolder(options.Folder);
        Log.Write("Game download into " + GameInstall.Folder + (options.Reinstall ? ", reinstall" : ""));
        Run(options.Reinstall ? "Reinstall" : "Download", async () =>
        {
            if (await UpdateLauncher(options))
                return;
            File.WriteAllText(IncompletePath, "");
            Manifest manifest = await FetchManifest(Settings.Default.FullUpdatePath);
            await Download(manifest, GameEntries(manifest), options.ParallelDownloads);
            File.Delete(IncompletePath);
            GameInstall.MakeExecutable(GameInstall.DownloadedExePath);
            if (OS.IsWindows)
                await FinishWindowsInstall(options);
            setTextLabelInvoke("The game is installed, press START GAME", 0);
        });
    }

    public void TogglePause()
    {
        IsPaused = !IsPaused;
        if (IsPaused)
            running.Reset();
        else
            running.Set();
        Log.Write(IsPaused ? "Paused" : "Continued");
        setTextLabelInvoke(IsPaused ? "Paused, press CONTINUE" : "Continuing...", 0);
        RaiseStateChanged();
    }

    /// <summary>Disables the settings controls while a run goes on.</summary>
    public void LockUpdateButtons(bool locked)
    {
        this.locked = locked;
        parent.SettingsButton.IsEnabled = !locked && GameInstall.IsGameInstalled();
        parent.WinMode.IsEnabled = parent.SettingsButton.IsEnabled;
    }

    /// <summary>Shows text on the progress label from any thread; kind 1 is an error.</summary>
    public void setTextLabelInvoke(string text, int kind)
    {
        Log.Write("Label: " + text);
        Dispatcher.UIThread.Post(() =>
        {
            ProgressLabel.Content = text;
            ProgressLabel.Foreground = kind == 1 ? ErrorBrush : Brushes.White;
        });
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke();
        if (locked)
            LockUpdateButtons(true);
    }

    private void Run(string what, Func<Task> work)
    {
        IsUpdating = true;
        running.Set();
        IsPaused = false;
        RaiseStateChanged();
        LockUpdateButtons(true);
        Task.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (Exception e)
            {
                Log.Write(what + ": " + e);
                setTextLabelInvoke(what + " failed: " + e.Message, 1);
            }
            finally
            {
                Dispatcher.UIThread.Post(() =>
                {
                    IsUpdating = false;
                    IsPaused = false;
                    LockUpdateButtons(false);
                    RaiseStateChanged();
                });
            }
        });
    }

    private static IEnumerable<Entry> GameEntries(Manifest manifest) => manifest.Entries.Where(entry => !GameInstall.SkipUpdateFile(entry.Path));

    private static async Task<Manifest> MiniManifest()
    {
        Task<Manifest> early = Interlocked.Exchange(ref warmUp, null);
        if (early != null)
        {
            try
            {
                return await early;
            }
            catch (Exception)
            {
                // fetched again below
            }
        }
        return await FetchManifest(Settings.Default.MiniUpdatePath);
    }

    /// <summary>
    /// The manifest from FileServerAddress, or from FileServerAddress2 when the first fails or
    /// passes FileServerTimeout seconds.
    /// </summary>
    internal static async Task<Manifest> FetchManifest(string path)
    {
        Exception last = null;
        foreach (string server in new[] { Settings.Default.FileServerAddress, Settings.Default.FileServerAddress2 })
        {
            string url = server + path;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Settings.Default.FileServerTimeout));
                string text = await http.GetStringAsync(url, timeout.Token);
                return new Manifest(url.Substring(0, url.LastIndexOf('/')), ParseManifest(text));
            }
            catch (Exception e)
            {
                Log.Write("Manifest " + url + ": " + e.Message);
                last = e;
            }
        }
        throw new IOException("the file server can't be reached", last);
    }

    internal static List<Entry> ParseManifest(string text)
    {
        var entries = new List<Entry>();
        foreach (string line in text.Split('\n'))
        {
            string[] parts = line.TrimEnd('\r').Split('\t');
            if (parts.Length == 3)
                entries.Add(new Entry(parts[0], long.Parse(parts[1]), parts[2].Trim()));
        }
        return entries;
    }

    /// <summary>A file is current when its size and md5 match the entry.</summary>
    internal static bool IsCurrent(string path, Entry entry)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != entry.Size)
            return false;
        using FileStream stream = file.OpenRead();
        return string.Equals(Convert.ToHexString(MD5.HashData(stream)), entry.Md5, StringComparison.OrdinalIgnoreCase);
    }

    private async Task Download(Manifest manifest, IEnumerable<Entry> entries, bool parallel)
    {
        setTextLabelInvoke("Checking the game files...", 0);
        List<Entry> needed = entries.Where(entry => !IsCurrent(GamePath(entry.Path), entry)).ToList();
        long total = Math.Max(1, needed.Sum(entry => entry.Size));
        long done = 0;
        int started = 0;
        var slots = new ParallelOptions { MaxDegreeOfParallelism = parallel ? ParallelDownloadSlots : 1 };
        await Parallel.ForEachAsync(needed, slots, async (entry, token) =>
        {
            setTextLabelInvoke("Downloading file " + Interlocked.Increment(ref started) + " of " + needed.Count + ": " + entry.Path, 0);
            string path = GamePath(entry.Path);
            await DownloadFile(manifest.FolderUrl, entry, path, (fileDone, read) =>
                ShowProgress(Interlocked.Add(ref done, read) * 100.0 / total, fileDone * 100.0 / Math.Max(1, entry.Size), false));
            if (entry.Path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                Extract(path);
        });
        ShowProgress(100, 100, true);
    }

    /// <summary>Downloads one file beside its target, checks it, then puts it in place.</summary>
    private async Task DownloadFile(string folderUrl, Entry entry, string target, Action<long, int> progress)
    {
        string temp = target + ".download";
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (HttpResponseMessage response = await http.GetAsync(folderUrl + "/" + GameInstall.UrlPath(entry.Path), HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using Stream input = await response.Content.ReadAsStreamAsync();
            using FileStream output = File.Create(temp);
            byte[] buffer = new byte[64 * 1024];
            long fileDone = 0;
            while (true)
            {
                running.Wait();
                int read = await input.ReadAsync(buffer);
                if (read <= 0)
                    break;
                await output.WriteAsync(buffer.AsMemory(0, read));
                fileDone += read;
                progress(fileDone, read);
            }
        }
        if (!IsCurrent(temp, entry))
        {
            File.Delete(temp);
            throw new InvalidDataException("damaged download of " + entry.Path);
        }
        File.Move(temp, target, true);
    }

    /// <summary>Extracts a downloaded .7z into the game folder (its entry names are update paths), then deletes it.</summary>
    private void Extract(string archivePath)
    {
        using (SevenZipArchive archive = SevenZipArchive.Open(archivePath, null))
        {
            bool extracted = archive.Extract(
                entry => GameInstall.SkipUpdateFile(entry.Name) ? null : GamePath(entry.Name),
                written => { },
                () => { running.Wait(); return false; });
            if (!extracted)
                throw new InvalidDataException(Path.GetFileName(archivePath) + ": " + archive.Error);
        }
        File.Delete(archivePath);
    }

    private void ShowProgress(double total, double file, bool force)
    {
        long now = Environment.TickCount64;
        if (!force && now - Interlocked.Read(ref lastProgress) < ProgressInterval_ms)
            return;
        Interlocked.Exchange(ref lastProgress, now);
        Dispatcher.UIThread.Post(() =>
        {
            totalProgressBar.Value = total;
            fileProgressBar.Value = file;
        });
    }

    /// <summary>
    /// The launcher's own update, when the settings say there is one: a changed launcher file is
    /// downloaded beside itself and the launcher restarts on it. A download that was asked for
    /// leaves the continue marker, so it goes on after the restart.
    /// </summary>
    /// <returns>true when the launcher restarts</returns>
    private async Task<bool> UpdateLauncher(GameDownloadOptions download)
    {
        List<string> files = await DownloadLauncherUpdate(download);
        if (files == null)
            return false;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            new UpdateWindow(files.Count).Show(parent);
            DispatcherTimer.RunOnce(() => Restart(files), TimeSpan.FromSeconds(3));
        });
        return true;
    }

    /// <summary>Downloads the changed launcher files beside themselves, with the suffix .new.</summary>
    /// <returns>the launcher files to replace, null when there is no update to take</returns>
    internal async Task<List<string>> DownloadLauncherUpdate(GameDownloadOptions download)
    {
        if (!Settings.Default.IsSelfUpdatePresent)
            return null;
        Manifest manifest = await FetchManifest(OS.IsWindows ? Settings.Default.MiniUpdatePathWindows : Settings.Default.MiniUpdatePathMac);
        List<Entry> changed = manifest.Entries.Where(entry => !IsCurrent(LauncherPath(entry.Path), entry)).ToList();
        if (changed.Count == 0)
            return null;
        string hash = string.Join(",", changed.Select(entry => entry.Md5));
        if (download != null && string.Equals(download.SkippedLauncherUpdate, hash, StringComparison.OrdinalIgnoreCase))
        {
            Log.Write("Launcher update " + hash + " was taken before the restart: skipped");
            return null;
        }
        setTextLabelInvoke("Updating the launcher...", 0);
        foreach (Entry entry in changed)
            await DownloadFile(manifest.FolderUrl, entry, LauncherPath(entry.Path) + NewFileSuffix, (fileDone, read) => { });
        if (download != null)
            File.WriteAllText(ContinueMarkerPath, hash + "\n" + (download.Reinstall ? "1" : "0") + "\n");
        return changed.Select(entry => LauncherPath(entry.Path)).ToList();
    }

    private static string LauncherPath(string updatePath) => Path.Combine(LauncherFolder, GameInstall.LocalPath(updatePath));

    /// <summary>
    /// Puts the downloaded launcher files in place and starts the launcher again once this one has
    /// ended. On Windows the running file can't be overwritten, so the helper does it.
    /// </summary>
    private static void Restart(List<string> files)
    {
        try
        {
            string exe = GameInstall.LauncherExePath();
            var start = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = GameInstall.Folder };
            if (OS.IsWindows)
            {
                // cmd /s /c "..." keeps the quotes around each path inside
                var args = new[] { EmbeddedUpdater.Stage(GameInstall.Folder), Environment.ProcessId.ToString(), exe }.Concat(files);
                start.FileName = "cmd.exe";
                start.Arguments = "/s /c \"" + string.Join(" ", args.Select(arg => "\"" + arg + "\"")) + "\"";
            }
            else
            {
                foreach (string file in files)
                {
                    File.Move(file + NewFileSuffix, file, true);
                    GameInstall.MakeExecutable(file);
                }
                start.FileName = "/bin/sh";
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add("while kill -0 \"$0\" 2>/dev/null; do sleep 0.2; done; exec \"$1\"");
                start.ArgumentList.Add(Environment.ProcessId.ToString());
                start.ArgumentList.Add(exe);
            }
            Log.Write("Restart on the new launcher: " + exe);
            Process.Start(start)?.Dispose();
        }
        catch (Exception e)
        {
            Log.Write("Launcher update: " + e);
            MessageBox.Show("The launcher could not update itself: " + e.Message);
        }
        AppExit.Exit(0);
    }

    /// <summary>On Windows, after the download: the VC++ runtime and the desktop shortcuts.</summary>
    private async Task FinishWindowsInstall(GameDownloadOptions options)
    {
        if (options.InstallVcRedist)
        {
            var urls = new List<string> { Settings.Default.VcRedistX86Url };
            if (Environment.Is64BitOperatingSystem)
                urls.Add(Settings.Default.VcRedistX64Url);
            foreach (string url in urls)
            {
                setTextLabelInvoke("Installing the Visual C++ runtime...", 0);
                string setup = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                try
                {
                    await File.WriteAllBytesAsync(setup, await http.GetByteArrayAsync(url));
                    using Process process = Process.Start(new ProcessStartInfo(setup, "/install /quiet /norestart") { UseShellExecute = true, Verb = "runas" });
                    await process.WaitForExitAsync();
                    Log.Write("VC++ runtime " + url + ": exit code " + process.ExitCode);
                }
                catch (Exception e)
                {
                    Log.Write("VC++ runtime " + url + ": " + e.Message);
                }
            }
        }
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (options.LauncherShortcut)
            Shortcuts.Create(Path.Combine(desktop, Settings.Default.GameName + " Launcher.lnk"), GameInstall.LauncherExePath(), GameInstall.Folder);
        if (options.GameShortcut)
            Shortcuts.Create(Path.Combine(desktop, Settings.Default.GameName + ".lnk"), GameInstall.ShortcutGameExe(), GameInstall.Folder);
    }
}
