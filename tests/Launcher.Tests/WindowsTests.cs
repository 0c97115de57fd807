/*
 * Checks the rules of the Windows tweak and event log helpers that do not depend on Windows: the
 * largest page file size the slider offers, parsing of paging file entries, finding the client's
 * compatibility flags, and how a failed change reaches the user. The last test shows
 * AdvancedWindow, presses APPLY and reads the message box that appears.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Launcher.Tests;

/// <summary>The rules of the Windows-only parts that hold anywhere, and what their callers show.</summary>
public class WindowsTests
{
    /// <summary>
    /// When the drive is the limit, 10 * 1024 MB free plus the 2 * 1024 MB page file already there
    /// is 12288 MB, or 12 GB, which is below the 48 GB that three times 16 GB of memory would
    /// allow.
    /// </summary>
    [Theory]
    [InlineData(8, 500 * 1024, 0, 24)]      // three times the memory
    [InlineData(0, 500 * 1024, 0, 16)]      // memory unknown
    [InlineData(16, 10 * 1024, 2 * 1024, 12)] // what the drive holds, the page file on it counted
    [InlineData(16, 100, 0, 1)]             // at least 1 GB
    public void PageFileSliderMaxGb(int ramGb, long freeMb, long onDriveMb, int expected)
    {
        var state = new PageFileState { RamGb = ramGb, FreeOnDriveMb = freeMb, CurrentOnDriveMb = onDriveMb };
        Assert.Equal(expected, WindowsTweaks.PageFileSliderMaxGb(state));
    }

    [Fact]
    public void PagingFilesGiveTheDriveSizesAndWhoManagesThem()
    {
        // Each entry reads drive, pagefile.sys, then initial and maximum size in MB; the drive
        // letter comes back in upper case.
        var fixedSize = WindowsTweaks.ParsePagingFiles(new[] { @"d:\pagefile.sys 4096 8192" }, "C:");
        Assert.Equal(("D:", 4096L, 8192L, false), (fixedSize.Drive, fixedSize.ConfiguredInitialMb, fixedSize.ConfiguredMaxMb, fixedSize.SystemManaged));
        // A "?:" drive, or sizes of 0 0, means the system manages the page file.
        Assert.True(WindowsTweaks.ParsePagingFiles(new[] { @"?:\pagefile.sys" }, "C:").SystemManaged);
        Assert.True(WindowsTweaks.ParsePagingFiles(new[] { @"C:\pagefile.sys 0 0" }, "C:").SystemManaged);
        // With no entries, the drive passed in is reported, with no size and not system managed.
        var none = WindowsTweaks.ParsePagingFiles(new string[0], "C:");
        Assert.Equal(("C:", 0L, false), (none.Drive, none.ConfiguredMaxMb, none.SystemManaged));
    }

    [Fact]
    public void CompatibilityFlagsAreReadFromTheValuesNamingTheClient()
    {
        var values = new Dictionary<string, string>
        {
            [@"C:\GAMES\XMU\MAIN.EXE"] = "~ WIN7RTM RUNASADMIN",
            [@"C:\Games\xMU\x64\Main.exe"] = "",
            [@"C:\Other\Main.exe"] = "~ HIGHDPIAWARE",
        };
        // Values are matched to the client paths without regard to case, an empty value gives no
        // entry, and a path that was not asked for is skipped; the leading "~" is dropped from the
        // flags.
        var found = WindowsTweaks.CompatibilityFlags(values, new[] { @"C:\Games\xMU\Main.exe", @"C:\Games\xMU\x64\Main.exe" }, "this user").ToList();
        Assert.Equal(new[] { GameInstall.ExeName + @" (C:\GAMES\XMU\MAIN.EXE): WIN7RTM RUNASADMIN (this user)" }, found);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AFailedChangeIsShownAsNotAppliedWithItsReason()
    {
        string folder = TestSupport.NewGameFolder();
        var window = new AdvancedWindow();
        window.Show();
        string title = null, text = null;
        // Queued before the click because the message box's ShowDialog blocks until OK is clicked.
        TestSupport.OnDialog<MessageWindow>(window, box =>
        {
            title = box.TitleLabel.Text;
            text = box.MessageText.Text;
            TestSupport.Click(box, "OK");
        });
        TestSupport.Click(window, "APPLY");
        Assert.Equal("Not applied", title);
        Assert.StartsWith("The change could not be made: ", text);
        // A change that failed leaves no TDR restart pending.
        Assert.False(WindowsTweaks.TdrRestartPending);

        // Saving the event logs also fails on this platform and returns a message rather than
        // throwing.
        Assert.StartsWith("Couldn't save the ", WindowsEventLogs.SaveTo(Path.Combine(folder, "Log"), "summary"));
    }
}
