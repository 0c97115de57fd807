/*
 * Tests the launcher's settings UI in headless Avalonia and the store behind it. Most tests first
 * set up a game folder through TestSupport, write values into the store, open a window and check
 * which items it selects. They then click its buttons and read back what was written. Helpers poll
 * with TestSupport.Pump until a window's lists are filled, because callers read selections
 * straight away. Dialogs are answered by handlers registered before the action that opens them.
 * The last test drives GameRegistry directly: per-version keys, case-insensitive names, unparsable
 * text and deletes.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Launcher.Controls;
using Launcher.Properties;
using Xunit;

namespace Launcher.Tests;

/// <summary>The settings, proxy and advanced windows, the presets and the settings store.</summary>
public class SettingsTests
{
    /// <summary>
    /// Asserts rather than returning on timeout, so a window whose tunnel types never load fails
    /// here and not at a later, less clear assertion.
    /// </summary>
    private static SettingsWindow OpenSettings()
    {
        var window = new SettingsWindow();
        window.Show();
        Assert.True(TestSupport.Pump(() => window.TunnelTypesBox.Items.Count > 0));
        return window;
    }

    private static void ChooseTunnelType(SettingsWindow window, string type)
    {
        string old = window.TunnelTypesBox.SelectedItem;
        window.TunnelTypesBox.SelectedItem = type;
        // Calls the private handler by reflection with the old and new item, so the window reacts
        // as if the user had changed the selection. If the handler is renamed, GetMethod returns
        // null and Invoke throws.
        typeof(SettingsWindow).GetMethod("TunnelTypesBox_SelectionChanged", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(window, new object[] { window.TunnelTypesBox, new Controls.SelectionChangedEventArgs(old, type, 0, 0) });
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void SettingsWindowSelectsStoredValuesSavesThemCancelKeepsThemAndPingsEachTunnel()
    {
        TestSupport.InstalledGameFolder();
        // Stored Resolution 3 is expected to appear as "1280x768", and Interface 2 as "xMU
        // (BETA)".
        GameRegistry.WriteDword("Resolution", 3);
        GameRegistry.WriteString("Graphics", "OpenGL Legacy");
        GameRegistry.WriteDword("Interface", 2);
        GameRegistry.WriteString("Tunnel", "Germany");
        // Port 0 lets the system choose a free port. PingPort is pointed at it so the tunnel pings
        // reach this listener, which accepts only on 127.0.0.1.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Settings.Default.PingPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Keeps the real address list to restore in the finally block. The replacement has the
        // same count, so each tunnel still has an address.
        StringCollection addresses = Settings.Default.TunnelAddresses;
        Settings.Default.TunnelAddresses = new StringCollection();
        Settings.Default.TunnelAddresses.AddRange(Enumerable.Range(0, addresses.Count).Select(i => i == 1 ? "127.0.0.2" : "127.0.0.1").ToArray());
        try
        {
            var window = OpenSettings();
            Assert.Equal("1280x768", window.Resolution.SelectedItem);
            Assert.Equal("OpenGL Legacy", window.GraphicsBox.SelectedItem);
            Assert.Equal("xMU (BETA)", window.InterfaceBox.SelectedItem);
            Assert.Equal(Settings.Default.GraphicsLevelDefault, window.GraphicLevelsBox.SelectedItem);
            Assert.Equal(Settings.Default.TunnelTypeDefault, window.TunnelTypesBox.SelectedItem);
            // The stored tunnel "Germany" is expected at index 2 of the tunnel list.
            Assert.Equal(2, window.TunnelsBox.SelectedItemIndex);
            // Ping results arrive after the window opens, so the test pumps until both labels are
            // filled. The joined items become the failure message.
            Assert.True(TestSupport.Pump(() => window.TunnelsBox.Items[0].EndsWith(" ms)") && window.TunnelsBox.Items[1] == "England (timeout)"),
                string.Join(", ", window.TunnelsBox.Items));

            window.Resolution.SelectedItem = "1920x1080";
            // Saving writes the new resolution as 14. It also writes the tunnel's address, the
            // "Auto" type and the SOCKS5 port 1080, even though no proxy was set up.
            TestSupport.Click(window, "SAVE");
            Assert.Equal("14", GameRegistry.ReadText("Resolution"));
            Assert.Equal("Germany", GameRegistry.ReadText("Tunnel"));
            Assert.Equal("127.0.0.1", GameRegistry.ReadText("TunnelAddress"));
            Assert.Equal("Auto", GameRegistry.ReadText("TunnelType"));
            Assert.Equal("1080", GameRegistry.ReadText("CustomSocks5Port"));

            var again = OpenSettings();
            again.Resolution.SelectedItem = "800x600";
            // Cancel only hides the window and writes nothing, so the value saved before is still
            // 14.
            TestSupport.Click(again, "CANCEL");
            Assert.True(TestSupport.Pump(() => !again.IsVisible));
            Assert.Equal("14", GameRegistry.ReadText("Resolution"));

            // A save with no resolution selected stores -1; the values after it still load.
            GameRegistry.WriteDword("Resolution", -1);
            Assert.Equal("OpenGL Legacy", OpenSettings().GraphicsBox.SelectedItem);
        }
        finally
        {
            // Restored even when an assertion fails, so later tests ping the real addresses.
            Settings.Default.TunnelAddresses = addresses;
            listener.Stop();
        }
    }

    /// <summary>
    /// Inserting "France" at index 0 moves "England" from index 1 to 2. The list follows the
    /// selected entry rather than keeping its old index.
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ListKeepsTheIndexOfTheSelectedEntryWhenItsItemsChange()
    {
        var list = new RoundedComboBox();
        list.Items.Add("Germany");
        list.Items.Add("England");
        list.RefreshItems();
        list.SelectedItem = "England";
        list.Items.Insert(0, "France");
        list.RefreshItems();
        Assert.Equal(2, list.SelectedItemIndex);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ProxyWindowsKeepTheirValuesForSaveAndCancelReturnsToThePreviousType()
    {
        TestSupport.InstalledGameFolder();
        var window = OpenSettings();
        // The handler is registered before the tunnel-type choice that opens the SSH dialog, so
        // the dialog is answered while that choice is handled.
        TestSupport.OnDialog<SshWindow>(window, ssh =>
        {
            ssh.HostBox.Text = "ssh.example";
            ssh.PortBox.Text = "2222";
            ssh.UserBox.Text = "me";
            ssh.PasswordBox.Text = "secret";
            TestSupport.Click(ssh, "SAVE");
        });
        ChooseTunnelType(window, "Custom SSH");

        // Cancelling the HTTPS dialog puts the previous type, "Custom SSH", back. The host typed
        // into it is not kept, so the saved CustomHttpsHost is empty.
        TestSupport.OnDialog<HttpsWindow>(window, https =>
        {
            https.HostBox.Text = "https.example";
            TestSupport.Click(https, "CANCEL");
        });
        ChooseTunnelType(window, "Custom HTTPS");
        Assert.Equal("Custom SSH", window.TunnelTypesBox.SelectedItem);

        TestSupport.OnDialog<Socks5Window>(window, socks =>
        {
            // The SOCKS5 dialog starts with port 1080. An unparsable port is typed, and the saved
            // port stays 1080 while the new host is kept.
            Assert.Equal("1080", socks.PortBox.Text);
            socks.HostBox.Text = "socks.example";
            socks.PortBox.Text = "not a port";
            TestSupport.Click(socks, "SAVE");
        });
        ChooseTunnelType(window, "Custom SOCKS5");

        // One save writes the chosen type and every proxy's values, including the SSH values
        // entered under an earlier choice.
        TestSupport.Click(window, "SAVE");
        Assert.Equal("Custom SOCKS5", GameRegistry.ReadText("TunnelType"));
        Assert.Equal("ssh.example", GameRegistry.ReadText("CustomSshHost"));
        Assert.Equal("2222", GameRegistry.ReadText("CustomSshPort"));
        Assert.Equal("me", GameRegistry.ReadText("CustomSshUser"));
        Assert.Equal("secret", GameRegistry.ReadText("CustomSshPassword"));
        Assert.Equal("", GameRegistry.ReadText("CustomHttpsHost"));
        Assert.Equal("socks.example", GameRegistry.ReadText("CustomSocks5Host"));
        Assert.Equal("1080", GameRegistry.ReadText("CustomSocks5Port"));
    }

    private static Control RowControl(AdvancedWindow window, string name)
    {
        // The game tab shows Game-tab settings that are not WindowsOnly, in AdvancedSettings.All
        // order. Panel child 0 is not a row, hence the offset of 1, and child 1 of a row grid is
        // its editing control.
        var shown = AdvancedSettings.All.Where(s => s.Tab == AdvancedTab.Game && !s.WindowsOnly).ToList();
        var row = (Grid)window.GamePanel.Children[1 + shown.FindIndex(s => s.Name == name)];
        return row.Children[1];
    }

    private static AdvancedWindow OpenAdvanced()
    {
        var window = new AdvancedWindow();
        window.Show();
        // Waits until the launcher panel has more than its first child, which means the rows have
        // been added.
        Assert.True(TestSupport.Pump(() => window.LauncherPanel.Children.Count > 1));
        return window;
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AdvancedWindowShowsStoredRowsWithHelpAndSavesOnlyChangedRows()
    {
        string folder = TestSupport.InstalledGameFolder();
        GameRegistry.WriteDword("TextureCompression", 0);
        GameRegistry.WriteDword("TextureMipmaps", 0);
        var window = OpenAdvanced();
        Assert.Equal("1.4.0.2", GameRegistry.ClientVersion());
        // 9 children in the game panel means the non-row child plus 8 rows.
        Assert.Equal(9, window.GamePanel.Children.Count);
        Assert.Equal(2, window.LauncherPanel.Children.Count);
        Assert.False(window.WindowsTab.IsVisible);
        Assert.Equal("Off", ((RoundedComboBox)RowControl(window, "TextureCompression")).SelectedItem);
        var help = window.GamePanel.GetLogicalDescendants().OfType<HelpIcon>().Select(icon => icon.Text).ToList();
        Assert.Contains(AdvancedSettings.Find("Shaders").Help, help);
        // MSAAEnabled is enabled here because the installed folder has client version 1.4.0.2.
        Assert.True(RowControl(window, "MSAAEnabled").IsEnabled);

        var mipmaps = (CheckBox)RowControl(window, "TextureMipmaps");
        var anisotropic = RowControl(window, "AnisotropicFiltering");
        // Anisotropic filtering stays disabled while mipmaps are off.
        Assert.False(anisotropic.IsEnabled);
        mipmaps.IsChecked = true;
        // Setting IsChecked alone does not raise Click, so the event is raised by hand to run the
        // window's handler.
        mipmaps.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(anisotropic.IsEnabled);

        TestSupport.Click(window, "SAVE");
        // TextureCompression=0 comes from the setup write and TextureMipmaps=1 from the click. No
        // other advanced row appears. WindowMode lines are skipped because that key is also
        // written by the main window.
        Assert.Equal(new[] { "TextureCompression=0", "TextureMipmaps=1" }, File.ReadAllLines(Path.Combine(folder, "settings.txt")).Where(l => !l.StartsWith("WindowMode")));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PerVersionRowsAreOffWithoutAClientVersion()
    {
        // A new folder has no client version, so per-version rows like MSAAEnabled are disabled
        // with a tooltip. MultipleThreads is not per-version and stays enabled.
        TestSupport.NewGameFolder();
        var window = OpenAdvanced();
        var msaa = RowControl(window, "MSAAEnabled");
        Assert.False(msaa.IsEnabled);
        Assert.Equal("fenrevik not found", ToolTip.GetTip(msaa));
        Assert.True(RowControl(window, "MultipleThreads").IsEnabled);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LowRamPresetWritesItsValuesSaysWhatChangedAndTheSettingsWindowShowsThem()
    {
        string folder = TestSupport.InstalledGameFolder();
        GameRegistry.WriteString("Graphics", "OpenGL");
        var settings = OpenSettings();
        string message = null;
        // The message-box handler is registered inside the advanced handler, before the "LOW RAM"
        // click that shows the message.
        TestSupport.OnDialog<AdvancedWindow>(settings, advanced =>
        {
            TestSupport.OnDialog<MessageWindow>(advanced, box =>
            {
                message = box.MessageText.Text;
                TestSupport.Click(box, "OK");
            });
            TestSupport.Click(advanced, "LOW RAM");
            TestSupport.Click(advanced, "CANCEL");
        });
        TestSupport.Click(settings, "ADVANCED");

        Assert.Equal("Changed: mipmap generation and anisotropic filtering off, texture compression on, memory profile Low, graphics OpenGL Legacy, graphics level Low.\nIt applies the next time the game starts.", message);
        // The preset is written at once: cancelling the advanced window does not undo it, and the
        // settings window shows the new graphics values.
        Assert.Equal("OpenGL Legacy", settings.GraphicsBox.SelectedItem);
        Assert.Equal("Low", settings.GraphicLevelsBox.SelectedItem);
        // Per-version values are stored under the client version followed by a backslash and the
        // name.
        Assert.Contains("1.4.0.2\\MemoryProfile=2", File.ReadAllLines(Path.Combine(folder, "settings.txt")));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DefaultPresetKeepsShadersAndNamesPerVersionRowsItCouldNotReset()
    {
        // The folder has no client version, so the preset cannot reset per-version rows and lists
        // them as not changed.
        TestSupport.NewGameFolder();
        GameRegistry.WriteDword("Shaders", 0);
        GameRegistry.WriteDword("MultipleThreads", 0);
        var window = OpenAdvanced();
        string message = null;
        TestSupport.OnDialog<MessageWindow>(window, box =>
        {
            message = box.MessageText.Text;
            TestSupport.Click(box, "OK");
        });
        TestSupport.Click(window, "DEFAULT");
        Assert.Contains("Not changed: anti-aliasing (MSAA), memory profile, application monitor, render data audit (fenrevik not found).", message);
        // Shaders keeps its stored 0, while MultipleThreads is deleted from the store rather than
        // written.
        Assert.Equal("0", GameRegistry.ReadText("Shaders"));
        Assert.Null(GameRegistry.ReadText("MultipleThreads"));
        Assert.Equal(Settings.Default.GraphicsLevelDefault, GameRegistry.ReadText("GraphicLevel"));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Store_PerVersionValuesCaseMissingValuesAndDeletes()
    {
        string folder = TestSupport.NewGameFolder();
        var msaa = AdvancedSettings.Find("MSAAEnabled");
        GameRegistry.WriteDword(msaa, "1.0.0.1", 0);
        Assert.True(GameRegistry.TryReadDword(msaa, "1.0.0.1", out int value));
        Assert.Equal(0, value);
        // A value stored for one version is not found for another or with a null version. The out
        // value then holds the setting's Default.
        Assert.False(GameRegistry.TryReadDword(msaa, "1.0.0.2", out value));
        Assert.Equal(msaa.Default, value);
        Assert.False(GameRegistry.TryReadDword(msaa, null, out value));
        // A write with a null version stores nothing under the plain name.
        GameRegistry.WriteDword(msaa, null, 5);
        Assert.Null(GameRegistry.ReadText("MSAAEnabled"));

        // Names match without regard to case: the second write replaces the first line and keeps a
        // single entry.
        GameRegistry.WriteDword("customSocks5Port", 1081);
        GameRegistry.WriteDword("CUSTOMSOCKS5PORT", 1082);
        Assert.Equal("1082", GameRegistry.ReadText("CustomSocks5Port"));
        Assert.Single(File.ReadAllLines(Path.Combine(folder, "settings.txt")), line => line.StartsWith("customSocks5Port=", StringComparison.OrdinalIgnoreCase));

        Assert.Null(GameRegistry.ReadText("Missing"));
        var compression = AdvancedSettings.Find("TextureCompression");
        // Text that is not a number fails TryReadDword, which then gives the Default.
        GameRegistry.WriteString("TextureCompression", "abc");
        Assert.False(GameRegistry.TryReadDword(compression, null, out value));
        Assert.Equal(compression.Default, value);

        // A delete with a version removes only that version's key, and with null it removes the
        // plain key.
        GameRegistry.DeleteValue(msaa, "1.0.0.1");
        Assert.False(GameRegistry.TryReadDword(msaa, "1.0.0.1", out value));
        GameRegistry.DeleteValue(compression, null);
        Assert.Null(GameRegistry.ReadText("TextureCompression"));
    }
}
