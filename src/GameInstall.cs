/*
 * Finds the game client's folder, executable and version on Windows, macOS and other systems, and
 * decides which update files apply on the current system. On non-Windows systems, Init picks the
 * client folder and makes it the working directory. It tries the current directory first, then the
 * folder beside the launcher or its bundle, and falls back to a per-user data folder. On macOS
 * that fallback also sets the shared usesGameApp flag. Folder is simply the working directory, so
 * every path built from it depends on Init or MoveToFolder having run first. When usesGameApp is
 * set, the install check, start and version methods work on a separate app bundle located through
 * GameApp. Off Windows, versions are read by scanning the executable in chunks for a text marker,
 * with results cached per file path, size and write time.
 */
using Launcher.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Launcher
{
    static class GameInstall
    {
        /// <summary>
        /// LooksLikeGame accepts a folder as a client install only if it has a subfolder with this
        /// name.
        /// </summary>
        private const string DataFolderName = "Data";
        /// <summary>
        /// The version must follow these bytes directly as four dot-separated numbers ending in a
        /// newline.
        /// </summary>
        private const string VersionMarkName = "@(#)xmu-client-version ";
        /// <summary>
        /// This many tail bytes of each chunk are carried into the next read, so a marker cut by a
        /// chunk boundary is still found if the marker plus its version fits in them.
        /// </summary>
        private const int VersionMarkLimit = 128;
        private const int VersionMarkChunk = 1024 * 1024;
        /// <summary>
        /// Cache used by VersionMark, keyed by full path, length and last write ticks, and guarded
        /// by locking on itself; null results are stored too, and entries are only ever added.
        /// </summary>
        private static readonly Dictionary<string, string> versionMarks = new Dictionary<string, string>();
        /// <summary>
        /// Prefixes are in backslash form and matched case-insensitively after IsWindowsOnlyFile
        /// normalises separators.
        /// </summary>
        private static readonly string[] WindowsOnlyFolders = { @"x64\", @"Mesa3D\" }; // папки с библиотеками только для Windows

        /// <summary>
        /// Set only in FindGameFolder: true on macOS when no client folder was found in the current
        /// directory or beside the launcher.
        /// </summary>
        private static bool usesGameApp;

        /// <summary>
        /// While this file exists in Folder, IsGameInstalled reports false for installs that are
        /// not app bundles.
        /// </summary>
        public const string DownloadIncompleteFileName = "GameDownload.incomplete";

        /// <summary>
        /// This is an update path in backslash form, so it is passed through LocalPath before
        /// touching the disk.
        /// </summary>
        private const string MainInfoFile = @"Data\Local\Main.bmd";

        public static string Folder
        {
            get
            {
                // Changes whenever Init or MoveToFolder sets the working directory, and every
                // Folder-based path follows it.
                return Environment.CurrentDirectory;
            }
        }

        /// <summary>
        /// На Mac клиент стоит приложением <see cref="GameAppName"/>.
        /// </summary>
        public static bool UsesGameApp => usesGameApp;

        public static string GameAppName => "xMU.app";

        public static void Init()
        {
            // On Windows the working directory and usesGameApp are left untouched.
            if (OS.IsWindows)
                return;

            // Failures are only logged, which leaves the working directory and usesGameApp as they
            // were.
            try
            {
                // по запуску бандла рабочий каталог — "/": все дальнейшие обращения к файлам были бы к корню системы
                string folder = FindGameFolder();
                // Creates the user data folder when it is the fallback; an existing folder is left
                // as is.
                Directory.CreateDirectory(folder);
                Environment.CurrentDirectory = folder;
            }
            catch (Exception e)
            {
                Log.Write("GameInstall.Init: " + e.Message);
            }
        }

        /// <summary>
        /// Папка с клиентом: та, в которой запущен лаунчер, иначе папка рядом с лаунчером, иначе папка данных пользователя.
        /// </summary>
        private static string FindGameFolder()
        {
            string current = Environment.CurrentDirectory;
            if (LooksLikeGame(current))
            {
                return current;
            }

            string launcherFolder = FolderBesideLauncher();
            if (launcherFolder != null && LooksLikeGame(launcherFolder))
            {
                return launcherFolder;
            }

            // Reached only when neither candidate has a Data subfolder. On macOS the client is
            // then expected as a separate bundle; elsewhere the user data folder holds it
            // directly.
            usesGameApp = OS.IsMacOS;
            return UserDataFolder();
        }

        private static bool LooksLikeGame(string folder)
        {
            try
            {
                // Any exception, such as an invalid path, counts as not a game folder.
                return Directory.Exists(Path.Combine(folder, DataFolderName));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Папка, в которой лежит лаунчер; на Mac — папка, в которой лежит бандл лаунчера.
        /// </summary>
        private static string FolderBesideLauncher()
        {
            string bundle = LauncherBundle();
            // Inside a bundle this is the bundle's parent folder; otherwise it is the launcher's
            // own folder.
            return bundle != null ? Path.GetDirectoryName(bundle) : LauncherFolder();
        }

        private static readonly string[] WindowsOnlyExtensions = { ".exe", ".dll", ".pdb" };

        /// <summary>
        /// Trailing separators are stripped because Path.GetDirectoryName on "/a/b/" returns
        /// "/a/b", which would stall the upward walk in LauncherBundle.
        /// </summary>
        private static string LauncherFolder() => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// Папка бандла лаунчера, если он запущен из него.
        /// </summary>
        public static string LauncherBundle()
        {
            // Walks upward until Path.GetDirectoryName yields null at the root; for example
            // "/Users/u/L.app/Contents/MacOS" stops at "/Users/u/L.app".
            for (string folder = LauncherFolder(); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                if (folder.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    return folder;
                }
            }
            return null;
        }

        /// <summary>
        /// Ordinal, case-sensitive test for an "/AppTranslocation/" segment anywhere in the bundle
        /// path.
        /// </summary>
        public static bool IsTranslocated(string bundle) => bundle.IndexOf("/AppTranslocation/", StringComparison.Ordinal) >= 0;

        public static string UserDataFolder()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (OS.IsMacOS)
            {
                return Path.Combine(home, "Library", "Application Support", "xMU");
            }

            // Off macOS this follows the XDG base directory rule: an unset or empty XDG_DATA_HOME
            // means ~/.local/share.
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
            {
                dataHome = Path.Combine(home, ".local", "share");
            }
            return Path.Combine(dataHome, "xMU");
        }

        /// <summary>
        /// Папка клиента на Mac: бандл <see cref="GameAppName"/> рядом с бандлом лаунчера, в /Applications или в Applications
        /// пользователя; берётся первый найденный.
        /// </summary>
        public static string GameApp()
        {
            // Without the flag there is no separate client bundle to look for.
            if (!usesGameApp)
            {
                return null;
            }

            string name = GameAppName;
            string[] folders = { FolderBesideLauncher(), "/Applications", UserApplicationsFolder() };
            foreach (string folder in folders)
            {
                string app = Path.Combine(folder, name);
                // A candidate counts only if its executable exists under Contents/MacOS; the first
                // match in the order above wins.
                if (File.Exists(Path.Combine(app, "Contents", "MacOS", ExeName)))
                {
                    return app;
                }
            }
            return null;
        }

        public static string PackedPath(string updatePath)
        {
            string app = GameApp();
            // For example, @"Data\Local\Main.bmd" becomes
            // ".../xMU.app/Contents/Resources/Data/Local/Main.bmd"; the result is null when no
            // bundle is found.
            return app == null ? null : Path.Combine(app, "Contents", "Resources", LocalPath(updatePath));
        }

        public static string ExeName => OS.IsWindows ? Settings.Default.GameExePath : Settings.Default.GameExePathMac;

        /// <summary>
        /// Points into Folder even when a bundle is in use; ClientVersion uses it to spot a newer
        /// downloaded executable.
        /// </summary>
        public static string DownloadedExePath => Path.Combine(Folder, ExeName);

        public static string GetExeFullPath()
        {
            if (OS.IsWindows)
            {
                // A stored architecture takes precedence over the running system's; the comparison
                // with "X64" relies on Architecture.X64.ToString().
                string architecture = GameRegistry.ReadText("Architecture");
                if (architecture == null)
                {
                    architecture = RuntimeInformation.OSArchitecture.ToString();
                }

                // The 64-bit build is chosen only if it exists in the x64 subfolder; otherwise the
                // top-level executable is used.
                if (architecture == "X64")
                {
                    string exe64 = Path.Combine(Folder, "x64", ExeName);
                    if (File.Exists(exe64))
                    {
                        return exe64;
                    }
                }

                return Path.Combine(Folder, ExeName);
            }

            if (!usesGameApp)
            {
                return DownloadedExePath;
            }
            return BundledExePath;
        }

        public static string BundledExePath
        {
            get
            {
                if (!usesGameApp)
                {
                    return null;
                }
                // With no bundle found, this still returns where the bundle would sit beside the
                // launcher, so callers get a non-null path before the app is installed.
                return Path.Combine(GameApp() ?? Path.Combine(FolderBesideLauncher(), GameAppName), "Contents", "MacOS", ExeName);
            }
        }

        public static string StartProblem()
        {
            // Returns a user-facing message, or null when nothing blocks starting.
            if (usesGameApp && GameApp() == null)
            {
                return GameAppName + " not found: press DOWNLOAD GAME or put it into Applications";
            }
            return null;
        }

        public static bool IsGameInstalled()
        {
            if (usesGameApp)
            {
                return GameApp() != null;
            }
            if (File.Exists(Path.Combine(Folder, DownloadIncompleteFileName)))
            {
                return false; // загрузка была прервана: файлы неполные
            }
            // Either the executable or the main data file is enough to count as installed.
            return File.Exists(Path.Combine(Folder, ExeName)) || File.Exists(Path.Combine(Folder, LocalPath(MainInfoFile)));
        }

        public static string DefaultInstallFolder()
        {
            // The setting may contain variables such as %USERPROFILE%; a null setting is treated
            // as empty.
            string folder = Environment.ExpandEnvironmentVariables(Settings.Default.DefaultInstallFolder ?? "").Trim();
            if (folder.Length > 0)
            {
                return folder;
            }

            // Falls back to the root of the system drive, e.g. "C:\" gives "C:\Games\xMU"; "C:\"
            // is used when no root is found.
            string drive = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(drive))
            {
                drive = @"C:\";
            }
            return Path.Combine(drive, "Games", "xMU");
        }

        public static string DefaultInstallFolderName()
        {
            // Trailing separators are removed so GetFileName returns the last segment:
            // "D:\Games\xMU\" gives "xMU". An empty name, as for a drive root, falls back to
            // "xMU".
            string name = Path.GetFileName(DefaultInstallFolder().TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(name) ? "xMU" : name;
        }

        public static void MoveToFolder(string folder)
        {
            // A relative folder is resolved against the old working directory before it is created
            // and becomes Folder.
            string full = Path.GetFullPath(folder);
            Directory.CreateDirectory(full);
            Environment.CurrentDirectory = full;
        }

        public static string UserApplicationsFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications");

        public static string ShortcutGameExe()
        {
            // Unlike GetExeFullPath, this ignores the stored architecture and checks only the
            // system's bitness.
            string exe64 = Path.Combine(Folder, "x64", ExeName);
            if (Environment.Is64BitOperatingSystem && File.Exists(exe64))
            {
                return exe64;
            }
            return Path.Combine(Folder, ExeName);
        }

        /// <summary>
        /// Путь к работающему файлу лаунчера.
        /// </summary>
        public static string LauncherExePath()
        {
            try
            {
                using (Process self = Process.GetCurrentProcess())
                {
                    // Reading MainModule can throw; the catch below logs it and returns null, and
                    // the Process object is disposed either way.
                    return self.MainModule.FileName;
                }
            }
            catch (Exception e)
            {
                Log.Write("LauncherExePath: " + e.Message);
                return null;
            }
        }

        public static void StartGame(string arguments)
        {
            // The logged path is GetExeFullPath even when a bundle is started below instead.
            Log.Write("Start game: " + GetExeFullPath() + " " + arguments);

            // On macOS, "open -n" starts a new instance even if one is already running, and
            // everything after --args is handed to the client.
            if (usesGameApp)
            {
                // на Mac приложение клиента запускается через LaunchServices
                Process.Start(new ProcessStartInfo("/usr/bin/open", "-n \"" + GameApp() + "\" --args " + arguments) { UseShellExecute = false });
                return;
            }

            // Setting the working directory to Folder lets the client resolve relative data paths
            // against the install.
            Process.Start(new ProcessStartInfo(GetExeFullPath(), arguments) { WorkingDirectory = Folder });
        }

        public static bool IsClientImage(string imagePath)
        {
            // The appended separator stops a sibling such as "/games/xMU2" from matching folder
            // "/games/xMU"; the prefix test ignores case.
            string folder = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (imagePath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A bundle executable outside Folder is recognised by its path suffix, compared
            // case-sensitively.
            return usesGameApp && imagePath.EndsWith("/" + GameAppName + "/Contents/MacOS/" + ExeName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Версия клиента на диске. Windows: версия файла. Иначе: <see cref="VersionMark"/> исполняемого файла
        /// (при более новой отметке у скачанного файла — она), иначе версия из Info.plist бандла.
        /// </summary>
        /// <returns>null, если файла нет или версию определить не по чему.</returns>
        public static string ClientVersion(string exePath)
        {
            if (!File.Exists(exePath))
            {
                return null;
            }

            if (OS.IsWindows)
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                return info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart + "." + info.FilePrivatePart;
            }

            string mark = VersionMark(exePath);
            if (usesGameApp && mark != null)
            {
                string downloaded = VersionMark(DownloadedExePath);
                if (downloaded != null && CompareVersions(downloaded, mark) > 0)
                {
                    return downloaded;
                }
            }
            // The Info.plist version is used only when the executable has no readable marker.
            return mark ?? BundleVersion(exePath);
        }

        /// <summary>
        /// Версия для экрана: на Windows считается по файлу самой игры, на Mac — по отметке исполняемого файла.
        /// </summary>
        public static string VersionLabel()
        {
            try
            {
                if (OS.IsWindows)
                {
                    string exe = Path.Combine(Folder, ExeName);
                    if (File.Exists(exe))
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
                        // Major and minor both zero counts as no version information; only two
                        // parts are shown, e.g. "Ver. 1.2".
                        if (info != null && (info.FileMajorPart != 0 || info.FileMinorPart != 0))
                        {
                            return "Ver. " + info.FileMajorPart + "." + info.FileMinorPart;
                        }
                    }
                    return null;
                }
                string versionFull = ClientVersion(GetExeFullPath());
                string[] version = versionFull != null ? versionFull.Split('.') : new string[0];
                return version.Length >= 2 ? "Ver. " + version[0] + "." + version[1] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Версия клиента, записанная в Info.plist бандла, в котором лежит исполняемый файл.
        /// </summary>
        private static string BundleVersion(string exePath)
        {
            try
            {
                // Expects the executable at <app>/Contents/MacOS/<exe>: two levels up is Contents,
                // and one more is the bundle itself.
                string app = Path.GetDirectoryName(Path.GetDirectoryName(exePath));
                return Path.GetFileName(Path.GetDirectoryName(exePath)) == "MacOS" && Path.GetFileName(app) == "Contents"
                    ? AppVersion(Path.GetDirectoryName(app))
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Версия приложения из его Info.plist: CFBundleShortVersionString с CFBundleVersion.
        /// </summary>
        public static string AppVersion(string app)
        {
            try
            {
                string plistPath = Path.Combine(app, "Contents", "Info.plist");
                if (!File.Exists(plistPath))
                {
                    return null;
                }
                string plist = File.ReadAllText(plistPath);
                string shortVersion = PlistString(plist, "CFBundleShortVersionString");
                string bundleVersion = PlistString(plist, "CFBundleVersion");
                // For example, "1.4" and "27" give "1.4.27"; if either key is missing the result
                // is null.
                return shortVersion == null || bundleVersion == null ? null : shortVersion + "." + bundleVersion;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string PlistString(string plist, string key)
        {
            // A plain regex over XML plist text: the key element, optional whitespace, then a
            // string element whose value cannot contain '<'.
            Match match = Regex.Match(plist, "<key>" + Regex.Escape(key) + "</key>\\s*<string>([^<]*)</string>");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Версия из отметки <see cref="VersionMarkName"/> в исполняемом файле; результат запоминается по пути, размеру и времени файла.
        /// </summary>
        internal static string VersionMark(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                if (!file.Exists)
                {
                    return null;
                }

                // Replacing or rewriting the file changes its length or write time, so a stale
                // entry is no longer hit.
                string key = file.FullName + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
                string mark;
                // The lock covers only dictionary access, so two threads can scan the same file;
                // the later write stores the same value.
                lock (versionMarks)
                {
                    if (versionMarks.TryGetValue(key, out mark))
                    {
                        return mark;
                    }
                }

                // A null result is cached as well, so files without a marker are not rescanned.
                mark = ReadVersionMark(path);
                lock (versionMarks)
                {
                    versionMarks[key] = mark;
                }
                return mark;
            }
            catch (Exception e)
            {
                // I/O errors return null and are not cached.
                Log.Write("VersionMark " + path + ": " + e.Message);
                return null;
            }
        }

        private static string ReadVersionMark(string path)
        {
            byte[] name = Encoding.ASCII.GetBytes(VersionMarkName);
            // Room for the carried-over tail plus one full chunk read after it.
            byte[] buffer = new byte[VersionMarkChunk + VersionMarkLimit];
            int kept = 0;
            using (FileStream stream = File.OpenRead(path))
            {
                while (true)
                {
                    int read = 0;
                    // Keeps reading until a whole chunk is in; a short count means end of file.
                    while (read < VersionMarkChunk)
                    {
                        int count = stream.Read(buffer, kept + read, VersionMarkChunk - read);
                        if (count <= 0)
                        {
                            break;
                        }
                        read += count;
                    }

                    int size = kept + read;
                    string mark = FindVersionMark(buffer, size, name);
                    // Stops when a marker is found or after the final short chunk; a file whose
                    // length is a multiple of the chunk size needs one more pass that reads zero
                    // bytes.
                    if (mark != null || read < VersionMarkChunk)
                    {
                        return mark;
                    }

                    // хвост блока оставляется на случай отметки, разрезанной границей блоков
                    kept = Math.Min(size, VersionMarkLimit);
                    // Moves the last kept bytes to the front, so the next chunk lands right after
                    // them at offset kept.
                    Buffer.BlockCopy(buffer, size - kept, buffer, 0, kept);
                }
            }
        }

        private static string FindVersionMark(byte[] data, int size, byte[] name)
        {
            for (int start = 0; start + name.Length <= size; start++)
            {
                // IndexOf jumps to the next occurrence of the first marker byte; the loop's
                // start++ then moves past a rejected candidate.
                start = Array.IndexOf(data, name[0], start, size - start);
                // Stops once no candidate has room for the whole marker within size.
                if (start < 0 || start + name.Length > size)
                {
                    return null;
                }

                bool equal = true;
                for (int ii = 1; ii < name.Length && equal; ii++)
                {
                    equal = data[start + ii] == name[ii];
                }

                if (equal)
                {
                    // A marker followed by malformed version text is skipped and the search goes
                    // on.
                    string version = ParseVersionMark(data, start + name.Length, size);
                    if (version != null)
                    {
                        return version;
                    }
                }
            }
            return null;
        }

        private static string ParseVersionMark(byte[] data, int pos, int size)
        {
            int[] parts = new int[4];
            for (int part = 0; part < 4; part++)
            {
                int value = 0;
                int digits = 0;
                // At most nine digits per part keeps value below int.MaxValue; a tenth digit ends
                // the loop and then fails the separator test.
                for (; pos < size && data[pos] >= '0' && data[pos] <= '9' && digits < 9; pos++, digits++)
                {
                    value = value * 10 + (data[pos] - '0');
                }

                char separator = part < 3 ? '.' : '\n';
                if (digits == 0 || pos >= size || data[pos] != separator)
                {
                    return null;
                }
                pos++;
                parts[part] = value;
            }
            return parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
        }

        internal static int CompareVersions(string first, string second)
        {
            string[] firstParts = first.Split('.');
            string[] secondParts = second.Split('.');
            // The shorter version is padded with zeros, so "1.2" equals "1.2.0"; non-numeric parts
            // count as 0 because a failed TryParse sets 0.
            for (int ii = 0; ii < Math.Max(firstParts.Length, secondParts.Length); ii++)
            {
                long firstValue = 0;
                long secondValue = 0;
                if (ii < firstParts.Length)
                {
                    long.TryParse(firstParts[ii], out firstValue);
                }
                if (ii < secondParts.Length)
                {
                    long.TryParse(secondParts[ii], out secondValue);
                }
                if (firstValue != secondValue)
                {
                    return firstValue > secondValue ? 1 : -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Off Windows, backslash separators in update paths become forward slashes.
        /// </summary>
        public static string LocalPath(string updatePath) => OS.IsWindows ? updatePath : updatePath.Replace('\\', '/');

        public static string UrlPath(string updatePath) => updatePath.Replace('\\', '/');

        public static bool SkipUpdateFile(string updatePath) => !OS.IsWindows && IsWindowsOnlyFile(updatePath);

        internal static bool IsWindowsOnlyFile(string updatePath)
        {
            // Normalised to backslashes so the prefix tests work whichever separator the update
            // path uses.
            string path = updatePath.Replace('/', '\\');
            foreach (string folder in WindowsOnlyFolders)
            {
                if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // The extension comes from the last segment only; a name without a dot has none, and
            // "Data\a.DLL" matches ".dll" ignoring case.
            string fileName = path.Substring(path.LastIndexOf('\\') + 1);
            int dot = fileName.LastIndexOf('.');
            string extension = dot >= 0 ? fileName.Substring(dot) : "";
            foreach (string windowsExtension in WindowsOnlyExtensions)
            {
                if (extension.Equals(windowsExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static void MakeExecutable(string path)
        {
            if (OS.IsWindows)
            {
                return;
            }

            try
            {
                // ArgumentList passes each argument separately, so a path with spaces needs no
                // quoting; "a+x" adds execute permission for user, group and others.
                ProcessStartInfo startInfo = new ProcessStartInfo("/bin/chmod") { UseShellExecute = false };
                startInfo.ArgumentList.Add("a+x");
                startInfo.ArgumentList.Add(Path.GetFullPath(path));
                using (Process chmod = Process.Start(startInfo))
                {
                    chmod.WaitForExit();
                    // A non-zero exit is only logged; the caller is not told.
                    if (chmod.ExitCode != 0)
                    {
                        Log.Write("MakeExecutable " + path + ": chmod завершился с кодом " + chmod.ExitCode);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("MakeExecutable " + path + ": " + e.Message);
            }
        }
    }
}
