/*
 * Tests the launcher main window's jobs in headless Avalonia: fade-in and logging, the server
 * status poll, the Discord presence count, links, window mode, minimise, the version label and
 * message windows. Each test prepares a game folder through TestSupport before creating windows.
 * Tests that change Settings.Default, PATH or Console.Error set them back afterwards, so later
 * tests see the usual values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Launcher.Controls;
using Launcher.Properties;
using Xunit;

namespace Launcher.Tests;

/// <summary>The main window's jobs: start, status, links, window mode, version, messages.</summary>
public class StartTests
{
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void MainWindowFadesInAndWritesTheLog()
    {
        string folder = TestSupport.NewGameFolder();
        var window = new MainWindow();
        window.Show();
        // Opacity reaching 1 means the fade-in has finished. The log in the game folder records
        // the opening.
        Assert.True(TestSupport.Pump(() => window.MainCanvas.Opacity == 1));
        Assert.Contains("Window MainWindow opened", File.ReadAllText(Path.Combine(folder, "Launcher.log")));
        window.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ServerStatusIsOnlineWithAListenerAndOfflineWithout()
    {
        TestSupport.NewGameFolder();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Settings.Default.GSAddress = "127.0.0.1";
        Settings.Default.GSPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A 500 ms check interval lets both status changes happen within the pump timeouts. The
        // interval is set back to 60000 at the end.
        Settings.Default.OnlineCheckInterval_ms = 500;
        var window = new MainWindow();
        Assert.True(TestSupport.Pump(() => (string)window.OnlineStateLabel.Content == "Online"));
        listener.Stop();
        // After the listener stops, the next check fails. A 15 second timeout is allowed, and the
        // failure message shows the current label.
        Assert.True(TestSupport.Pump(() => (string)window.OnlineStateLabel.Content == "Offline", 15000), (string)window.OnlineStateLabel.Content);
        Settings.Default.OnlineCheckInterval_ms = 60000;
        window.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void DiscordButtonShowsThePresenceCountOfTheWidget()
    {
        TestSupport.NewGameFolder();
        var window = new MainWindow();
        // The event args type has no public constructor, so its first nonpublic one is invoked
        // with the widget's JSON as the result.
        var answer = (System.Net.DownloadStringCompletedEventArgs)typeof(System.Net.DownloadStringCompletedEventArgs)
            .GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
            .Invoke(new object[] { "{\"id\":\"1\",\"presence_count\": 42,\"members\":[]}", null, false, null });
        // Invokes the completion handler directly with a null sender, so no network request is
        // made. The count 42 comes from presence_count.
        typeof(MainWindow).GetMethod("DiscordApiCompleted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, answer });
        Assert.True(TestSupport.Pump(() => window.DiscordButton.OnlineCount == 42));
        window.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ButtonsAndNewsCardsOpenTheirLinksInTheBrowser()
    {
        string folder = TestSupport.NewGameFolder();
        string bin = Path.Combine(folder, "bin");
        Directory.CreateDirectory(bin);
        string opened = Path.Combine(folder, "opened.txt");
        // A shell script named xdg-open appends its first argument to opened.txt. It is made
        // executable and put first on PATH (":" separated), so each link the launcher opens
        // becomes a line in that file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
        GameInstall.MakeExecutable(Path.Combine(bin, "xdg-open"));
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // ShowNews is switched on so the news cards exist. It is turned off again in the
            // finally block.
            Settings.Default.ShowNews = true;
            var window = new MainWindow();
            window.Show();
            window.RegisterBtn.InnerButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.WebBtn.InnerButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.DiscordButton.RaiseEvent(new RoutedEventArgs(OnlineButton.ClickEvent));
            // An unhandled press starts the window's move, and under a window manager the card never sees the release.
            int unhandledPresses = 0;
            window.PointerPressed += (_, _) => unhandledPresses++;
            // Point (60, 20) inside the News2 card is converted to window coordinates for the
            // simulated mouse press.
            var card = window.News2.TranslatePoint(new Point(60, 20), window).Value;
            window.MouseDown(card, MouseButton.Left);
            // The card must handle the press itself. An unhandled press would reach the window's
            // PointerPressed and be counted.
            Assert.Equal(0, unhandledPresses);
            window.MouseUp(card, MouseButton.Left);
            // Each link opens in its own process, so the lines may come in any order.
            string[] expected = { Settings.Default.RegisterLink, Settings.Default.WebsiteLink, Settings.Default.DiscordInviteLink, window.News2.Url };
            // Sorted so the file's lines can be compared after ordering them the same way.
            Array.Sort(expected);
            Assert.True(TestSupport.Pump(() => File.Exists(opened) && File.ReadAllLines(opened).Order().SequenceEqual(expected)), File.Exists(opened) ? File.ReadAllText(opened) : "nothing opened");
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Settings.Default.ShowNews = false;
        }
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void WindowModeIsStoredAndShownAtTheNextStart()
    {
        TestSupport.InstalledGameFolder();
        var first = new MainWindow();
        // An installed folder starts in window mode, and creating the window writes WindowMode 1.
        Assert.True(first.WinMode.IsChecked);
        Assert.Equal("1", GameRegistry.ReadText("WindowMode"));
        first.WinMode.IsChecked = false;
        // Clicking after unchecking stores 0, which the next window then reads on creation.
        first.WinMode.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("0", GameRegistry.ReadText("WindowMode"));
        first.Close();

        var next = new MainWindow();
        Assert.False(next.WinMode.IsChecked);
        next.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void MinimiseButtonMinimisesTheWindow()
    {
        TestSupport.NewGameFolder();
        var window = new MainWindow();
        window.Show();
        window.MinimizeButton.RaiseEvent(new RoutedEventArgs(ImageStateButton.ClickEvent));
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.RestoreAndActivate();
        Assert.Equal(WindowState.Normal, window.WindowState);
        window.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void VersionLabelShowsMajorAndMinorOfTheClientsVersionMark()
    {
        TestSupport.InstalledGameFolder();
        var window = new MainWindow();
        Assert.Equal("Ver. 1.4", window.VersionLabel.Content);
        window.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void MessageWindowGrowsToFitItsTextAndClosesWithAFade()
    {
        TestSupport.NewGameFolder();
        var owner = new Window();
        owner.Show();
        // Joining 60 nulls gives 59 spaces, and each space becomes the sentence. The text is 59
        // copies, long enough to wrap and make the window taller than 220.
        string text = string.Join(" ", new string[60]).Replace(" ", "A long message line that wraps. ");
        TestSupport.OnDialog<MessageWindow>(owner, dialog =>
        {
            Assert.Equal(text, dialog.MessageText.Text);
            Assert.True(dialog.Height > 220);
            Assert.Equal(dialog.Height, dialog.MainCanvas.Height);
            TestSupport.Click(dialog, "OK");
        });
        MessageWindow.ShowMessage(owner, "Title", text);
        // ShowMessage returns after OK and the fade, and by then the dialog is no longer owned by
        // the window.
        Assert.Empty(owner.OwnedWindows);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void MessageBoxBeforeTheAppRunsGoesToStandardError()
    {
        TestSupport.NewGameFolder();
        var error = new StringWriter();
        TextWriter old = Console.Error;
        // Standard error is swapped for a StringWriter and restored in finally, even if Show
        // throws.
        Console.SetError(error);
        try
        {
            MessageBox.Show("no window yet", "Caption");
        }
        finally
        {
            Console.SetError(old);
        }
        Assert.Equal("Caption: no window yet", error.ToString().Trim());
    }
}
