/*
 * Builds one settings object from built-in defaults, then overlays values read from XML config
 * files. Load visits each path from ConfigFiles in order and hands each parsed document to Apply.
 * Apply matches every setting element to a public instance property by name and uses TryParse to
 * convert its value element to that property's type, so a file that is read later overrides one
 * read earlier. The finished object is created once per process and shared through Default.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Launcher.Properties
{
    /// <summary>
    /// Small XML parser that reads values from the Launcher.Properties.Settings section of Launcher.exe.config
    /// next to the executable and, outside Windows, in the game folder.
    /// </summary>
    internal sealed class Settings
    {
        const string ConfigFileName = "Launcher.exe.config";
        const string SectionName = "Launcher.Properties.Settings";
        const string DefaultFullUpdatePath = "/FullUpdate/update.info";
        const string ObsoleteFullUpdatePath = "/FullUpdate/client.info";

        /// <summary>
        /// Load runs once, during static initialization of the type, so every caller of Default
        /// reads and writes this same object.
        /// </summary>
        static readonly Settings defaultInstance = Load();

        public static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// Both flags start false and can only be set from config with text that bool.TryParse
        /// accepts.
        /// </summary>
        public bool ShowNews { get; set; }
        public bool IsSelfUpdatePresent { get; set; }

        public void Save()
        {
        }

        /// <summary>
        /// Property initializers supply the defaults. Each readable file then replaces only the
        /// settings it names, and values that fail to parse keep what they had.
        /// </summary>
        static Settings Load()
        {
            var settings = new Settings();
            foreach (var path in ConfigFiles())
            {
                // If one file fails to load or parse, the error is logged and the next file is
                // still applied on top of the values gathered so far.
                try
                {
                    if (File.Exists(path))
                        settings.Apply(XDocument.Load(path)); // missing values are kept as-is
                }
                catch (Exception ex)
                {
                    Log.Write("Settings: " + path + ": " + ex.Message);
                }
            }
            // The comparison ignores case, so "/fullupdate/CLIENT.INFO" is also replaced with the
            // current default path.
            if (String.Equals(settings.FullUpdatePath, ObsoleteFullUpdatePath, StringComparison.OrdinalIgnoreCase))
                settings.FullUpdatePath = DefaultFullUpdatePath;
            return settings;
        }

        static IEnumerable<string> ConfigFiles()
        {
            yield return Path.Combine(AppContext.BaseDirectory, ConfigFileName);
            // The game-folder file is yielded second, so on non-Windows systems its values win
            // over those next to the executable.
            if (!OS.IsWindows) // also read config in game folder
                yield return Path.Combine(GameInstall.Folder, ConfigFileName);
        }

        void Apply(XDocument document)
        {
            // Descendants finds the section at any depth and matches its name exactly, including
            // namespace. Several matching sections are applied in document order.
            foreach (var section in document.Descendants(SectionName))
                foreach (var setting in section.Elements("setting"))
                {
                    var name = (string)setting.Attribute("name");
                    var value = setting.Element("value");
                    // Settings with no name attribute or no value child are skipped without
                    // logging.
                    if (name is null || value is null) continue;

                    // GetProperty matches the name with case sensitivity, and the Instance flag
                    // leaves out the static Default property. Unknown names, read-only properties
                    // and values that fail to convert are ignored.
                    var property = typeof(Settings).GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                    if (property is not null && property.CanWrite && TryParse(property.PropertyType, value, out var parsed))
                        property.SetValue(this, parsed, null);
                }
        }

        /// <summary>
        /// Returns false for types other than StringCollection, string, int and bool, so properties
        /// of those other types cannot be set from config.
        /// </summary>
        static bool TryParse(Type type, XElement value, out object parsed)
        {
            parsed = null;
            if (type == typeof(StringCollection))
            {
                var strings = new StringCollection();
                // Collects string elements at any depth under value, in any namespace. An empty
                // value gives an empty collection, and the new list replaces the default list
                // instead of being merged into it.
                foreach (var item in value.Descendants())
                    if (item.Name.LocalName == "string") strings.Add(item.Value);
                parsed = strings;
                return true;
            }
            // Value joins all descendant text without trimming, so a string setting keeps any
            // surrounding whitespace and an empty element gives "".
            var text = value.Value; // unwrap <value>
            if (type == typeof(string))
            {
                parsed = text;
                return true;
            }
            if (type == typeof(int))
            {
                // For example, " 8 " is trimmed to "8" and parsed as 8. "-3" is accepted, but
                // "1,000" and "8.0" fail and leave the old value.
                if (Int32.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                {
                    parsed = number;
                    return true;
                }
                return false;
            }
            if (type == typeof(bool))
            {
                // Accepts "true" or "false" in any letter case after trimming. "1", "yes" and an
                // empty value fail.
                if (bool.TryParse(text.Trim(), out var flag))
                {
                    parsed = flag;
                    return true;
                }
                return false;
            }
            return false;
        }

        public string FileServerAddress { get; set; } = "https://cdn.game.example";
        public string FileServerAddress2 { get; set; } = "https://files.site.example";
        public int FileServerTimeout { get; set; } = 10;
        public string MiniUpdatePath { get; set; } = "/MiniUpdate/update.info";
        public string MiniUpdatePathMac { get; set; } = "/macos/update.info";
        public string MiniUpdatePathWindows { get; set; } = "/windows/update.info";
        /// <summary>
        /// Same text as DefaultFullUpdatePath, so the remap in Load produces the same value as
        /// having no setting at all.
        /// </summary>
        public string FullUpdatePath { get; set; } = "/FullUpdate/update.info";
        public string DefaultInstallFolder { get; set; } = @"C:\Games\fenreVik.MD Client FULL";
        public string VcRedistX86Url { get; set; } = "https://aka.ms/vc14/vc_redist.x86.exe";
        public string VcRedistX64Url { get; set; } = "https://aka.ms/vc14/vc_redist.x64.exe";
        public int ParallelDownloads { get; set; } = 4;
        public string AppMutexName { get; set; } = "XMULAUNCHER1.0";
        public string StartMutexName { get; set; } = "XMULAUNCHERSTART";
        public string WindowTitle { get; set; } = "Launcher";
        public string GameName { get; set; } = "fenreVik";
        public string GameExePath { get; set; } = "Main.exe";
        public string GameExePathMac { get; set; } = "fenrevik";
        public string RegistryPath { get; set; } = @"Software\fenreVik\Config";
        public string RegisterLink { get; set; } = "https://site.example/en/register";
        public string WebsiteLink { get; set; } = "https://site.example/en/";
        public string DiscordInviteLink { get; set; } = "https://discord.gg/INVITE_CODE";
        public string DiscordServerId { get; set; } = "000000000000000000";
        public string GSAddress { get; set; } = "ping.game.example";
        public int GSPort { get; set; } = 55901;
        public int OnlineCheckInterval_ms { get; set; } = 60000;
        public int PingPort { get; set; } = 44405;
        public int TunnelPingTimeout_ms { get; set; } = 10000;

        /// <summary>
        /// Each list below is used whole unless a config file supplies a StringCollection for that
        /// name.
        /// </summary>
        public StringCollection Resolutions { get; set; } = new StringCollection
        {
            "800x600",
            "1024x768",
            "1152x864",
            "1280x768",
            "1280x800",
            "1280x960",
            "1280x1024",
            "1366x768",
            "1440x900",
            "1600x900",
            "1600x1200",
            "1600x1280",
            "1680x1050",
            "1910x970",
            "1920x1080",
            "1920x1200",
            "2304x1296",
            "2560x1440",
            "2560x1600",
            "3840x2160"
        };
        public StringCollection Graphics { get; set; } = new StringCollection
        {
            "OpenGL",
            "OpenGL Legacy",
            "Mesa 3D",
            "Mesa 3D Software"
        };
        public StringCollection GraphicLevels { get; set; } = new StringCollection
        {
            "Low",
            "Medium",
            "Normal",
            "High",
            "Ultra"
        };
        public string GraphicsLevelDefault { get; set; } = "Normal";
        public StringCollection Tunnels { get; set; } = new StringCollection
        {
            "Default",
            "England",
            "Germany",
            "Poland",
            "Canada",
            "Singapore",
            "Russia",
            "Moldova",
            "USA"
        };
        public StringCollection TunnelAddresses { get; set; } = new StringCollection
        {
            "ping.game.example",
            "uk.game.example",
            "de.game.example",
            "pl.game.example",
            "ca.game.example",
            "sgp.game.example",
            "ru.game.example",
            "proxy.site.example",
            "vps.host.example"
        };
        public StringCollection TunnelTypes { get; set; } = new StringCollection
        {
            "Direct",
            "SSH",
            "Custom SSH",
            "Custom SOCKS5",
            "Custom HTTPS",
            "Auto"
        };
        public string TunnelTypeDefault { get; set; } = "Auto";

        /// <summary>
        /// Copies the given items into a new StringCollection in order. A call with no arguments
        /// returns an empty collection.
        /// </summary>
        static StringCollection List(params string[] items)
        {
            var collection = new StringCollection();
            collection.AddRange(items);
            return collection;
        }
    }
}
