using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Launcher.Properties;
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// Where the launcher and the game keep their settings: on Windows the registry under
/// HKEY_CURRENT_USER\<see cref="Settings.RegistryPath"/>, elsewhere settings.txt in the game
/// folder. Names compare without case; a per-version value belongs to one client version.
/// </summary>
internal abstract class SettingsStore
{
    public static SettingsStore Create()
    {
        if (OS.IsWindows)
            return new RegistryStore(Settings.Default.RegistryPath);
        return new FileStore();
    }

    /// <summary>Creates the store when it is missing.</summary>
    public abstract void EnsureExists();

    /// <summary>The value of version (null: the shared values) as text, null when missing.</summary>
    protected abstract string Read(string version, string name);

    /// <summary>value is an int (a DWORD) or a string.</summary>
    protected abstract void Write(string version, string name, object value);

    protected abstract void Remove(string version, string name);

    /// <summary>A DWORD comes back as its decimal text; null when the value is missing.</summary>
    public string ReadText(string name) => Read(null, name);

    public void WriteDword(string name, int value) => Write(null, name, value);

    public void WriteString(string name, string value) => Write(null, name, value ?? "");

    public bool TryReadDword(string name, out int value) => TryParse(Read(null, name), out value);

    public bool TryReadVersionedDword(string name, string version, out int value) => TryParse(Read(version, name), out value);

    public void WriteVersionedDword(string name, string version, int value) => Write(version, name, value);

    public void DeleteVersioned(string name, string version) => Remove(version, name);

    public void Delete(string name) => Remove(null, name);

    private static bool TryParse(string text, out int value)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private sealed class RegistryStore : SettingsStore
    {
        private readonly string path;

        public RegistryStore(string path)
        {
            this.path = path;
        }

        // a per-version value sits in the subkey named by the version
        private string KeyPath(string version) => version == null ? path : path + "\\" + version;

        public override void EnsureExists()
        {
            Registry.CurrentUser.CreateSubKey(path)?.Dispose();
        }

        protected override string Read(string version, string name)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(version));
            object value = key?.GetValue(name);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected override void Write(string version, string name, object value)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath(version));
            key.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }

        protected override void Remove(string version, string name)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(version), true);
            key?.DeleteValue(name, false);
        }
    }

    /// <summary>
    /// settings.txt in the game folder, UTF-8, one name=value line; a per-version value is named
    /// version\name. The file is read at every call, so a change of game folder is followed.
    /// </summary>
    private sealed class FileStore : SettingsStore
    {
        private readonly object sync = new object();

        private static string FilePath => Path.Combine(GameInstall.Folder, "settings.txt");

        private static string Key(string version, string name) => version == null ? name : version + "\\" + name;

        public override void EnsureExists()
        {
            lock (sync)
            {
                if (!File.Exists(FilePath))
                    File.WriteAllText(FilePath, "", new UTF8Encoding(false));
            }
        }

        private static List<string> Lines() => File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath, Encoding.UTF8)) : new List<string>();

        private static int Find(List<string> lines, string key)
        {
            return lines.FindIndex(line => line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        }

        protected override string Read(string version, string name)
        {
            lock (sync)
            {
                string key = Key(version, name);
                List<string> lines = Lines();
                int index = Find(lines, key);
                return index < 0 ? null : lines[index].Substring(key.Length + 1);
            }
        }

        protected override void Write(string version, string name, object value)
        {
            lock (sync)
            {
                string key = Key(version, name);
                List<string> lines = Lines();
                int index = Find(lines, key);
                string line = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
                if (index < 0)
                    lines.Add(line);
                else
                    lines[index] = line;
                File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
            }
        }

        protected override void Remove(string version, string name)
        {
            lock (sync)
            {
                List<string> lines = Lines();
                int index = Find(lines, Key(version, name));
                if (index < 0)
                    return;
                lines.RemoveAt(index);
                File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
            }
        }
    }
}
