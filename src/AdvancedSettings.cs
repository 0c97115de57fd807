/*
 * Describes every value the launcher's advanced window can change as a static table of GameSetting
 * rows. Each row gives the stored value name, the tab it sits on, whether it is kept once or per
 * game version, its default, and either combo choices or a checkbox. GameRegistry takes these rows
 * to read, write and delete the stored numbers. It keys them by Name and picks where they are kept
 * by Scope. Find looks a row up by name in All. The CrashCount row and the string constants sit
 * outside All, so Find never returns the crash count row.
 */
using System;
using System.Collections.Generic;

namespace Launcher;

// one row of the advanced window
internal sealed class GameSetting
{
  /// <summary>
  /// the tab of the advanced window the row is placed on; only the parallel downloads row uses
  /// AdvancedTab.Launcher, the others are game, Windows or diagnostics rows
  /// </summary>
  public AdvancedTab Tab;
  /// <summary>
  /// the stored value name: GameRegistry reads, writes and deletes under it, Find matches it with
  /// an exact, case-sensitive comparison, and another row's DependsOn refers to it
  /// </summary>
  public string Name;
  /// <summary>
  /// PerVersion rows are stored against a client version, and GameRegistry skips them when it is
  /// given no version; Config rows hold a single value
  /// </summary>
  public GameValueScope Scope;
  /// <summary>
  /// the label shown beside the control, ending in a colon
  /// </summary>
  public string Title;
  /// <summary>
  /// shown text whose paragraphs are separated by \n
  /// </summary>
  public string Help;
  /// <summary>
  /// the number GameRegistry.TryReadDword reports when nothing is stored; for combo rows it is one
  /// of the values in Choices, e.g. 2 (Auto) for TextureCompression, and CrashCount leaves it at 0
  /// </summary>
  public int Default;
  // the label of each combo entry and the value stored for it, null means it is a checkbox
  public KeyValuePair<string, int>[] Choices;
  // the name of another row that has to be on, null means no dependency
  public string DependsOn;

  // shown on Windows only
  public bool WindowsOnly;

  /// <summary>
  /// set only on the Shaders row, whose help text says the presets leave it unchanged
  /// </summary>
  public bool ManualOnly;
}

internal static class AdvancedSettings
{
  /// <summary>
  /// name of the OpenGL profile row, also used by GameRegistry.EnsureExists to look up and seed
  /// that value on Windows
  /// </summary>
  public const string OpenGLProfileValue = "OpenGLProfile";
  /// <summary>
  /// further stored value names and texts those values can hold; GraphicLevelLow also labels the
  /// Low choice of the memory profile row
  /// </summary>
  public const string LastCrashValue = "LastCrash";
  public const string GraphicsValue = "Graphics";
  public const string GraphicLevelValue = "GraphicLevel";
  public const string GraphicsOpenGL = "OpenGL";
  public const string GraphicsOpenGLLegacy = "OpenGL Legacy";
  public const string GraphicLevelLow = "Low";

  /// <summary>
  /// In a combo the stored number is the pair's Value, not its position. TextureCompression lists
  /// Auto, On and Off with values 2, 1 and 0, so picking On, the second entry, stores 1.
  /// MemoryProfile and OpenGLProfile number theirs in list order from 0, so code that turns a combo
  /// index into a stored value, or back, has to go through Choices to handle both kinds.
  /// </summary>
  public static readonly GameSetting[] All = new[]
  {
    new GameSetting
    {
      // a row with no Choices, like this one, is a checkbox; of all rows only AnisotropicFiltering
      // sets DependsOn, naming the TextureMipmaps checkbox
      Tab = AdvancedTab.Game,
      Name = "Shaders",
      Scope = GameValueScope.Config,
      Title = "Shaders:",
      Help = "Lets the game draw the ground, grass, water, the interface and damage numbers with its own shaders. Keep it on: the presets below don't change it.\nTurn it off if the ground is black or the game shows broken graphics on old or weak integrated graphics: the game then draws everything the way it does on video cards without OpenGL 3.1, and the interface has no effects.\nTakes effect the next time the game starts.",
      Default = 1,
      ManualOnly = true
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "TextureMipmaps",
      Scope = GameValueScope.Config,
      Title = "Mipmap generation:",
      Help = "Builds mipmaps: smaller copies of each texture that the game draws on distant surfaces. Without them distant ground, walls and clothes shimmer when the camera moves.\nMipmaps take about a third more memory for textures. Turn them off on PCs with little memory or with old or weak integrated graphics. With memory profile Low the game doesn't build them anyway.\nAnisotropic filtering works only on textures with mipmaps.\nTakes effect the next time the game starts.",
      Default = 1
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "AnisotropicFiltering",
      Scope = GameValueScope.Config,
      Title = "Anisotropic filtering:",
      Help = "Keeps textures on the ground and walls sharp when you look at them at an angle. It works only on textures with mipmaps, so it is available while mipmap generation is on.\nIt loads the video card a little more. Turn it off on old or weak integrated graphics, or if the video driver crashes.\nTakes effect the next time the game starts.",
      Default = 1,
      DependsOn = "TextureMipmaps"
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "TextureCompression",
      Scope = GameValueScope.Config,
      Title = "Texture compression:",
      Help = "Keeps textures compressed (DXT). They then take 4 to 8 times less video memory, and on integrated graphics video memory is the same RAM.\nThe price: maps load a little longer on a weak processor, and smooth color gradients show small blocks.\nAuto: on with graphics level Low.\nOn: at every graphics level.\nOff: never.\nTakes effect the next time the game starts.",
      Default = 2,
      Choices = new[]
      {
        Choice("Auto", 2),
        Choice("On", 1),
        Choice("Off", 0)
      }
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "MSAAEnabled",
      Scope = GameValueScope.PerVersion,
      Title = "Anti-aliasing (MSAA):",
      Help = "Lets the game smooth jagged edges with multisample anti-aliasing (MSAA). How strong it is (x2, x4, x8) is chosen in the game's own settings, under Anti-aliasing.\nTurn it off if the game crashes, freezes or shows a black screen at start, or on old or weak integrated graphics: the game then doesn't use MSAA at all, and its Anti-aliasing setting is greyed out. The /msaa command in the game does the same.\nTakes effect the next time the game starts. Returns to on after a game update.",
      Default = 1
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "MemoryProfile",
      Scope = GameValueScope.PerVersion,
      Title = "Memory profile:",
      Help = "How much memory the game sets aside for drawing the world.\nAuto: the game decides. It picks Low for the 32-bit client and for Intel graphics, Normal otherwise.\nNormal: the most memory up front, smoothest with many players on screen.\nLow: less memory at start, more only when needed. Pick it if the game closes with out-of-memory errors or you play in several windows.\nTakes effect the next time the game starts. Returns to Auto after a game update.",
      Default = 0,
      Choices = new[]
      {
        Choice("Auto", 0),
        Choice("Normal", 1),
        Choice(GraphicLevelLow, 2)
      }
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "ProcessPriority",
      Scope = GameValueScope.Config,
      Title = "Process priority:",
      Help = "How much processor time Windows gives the game compared to other programs.\nNormal is recommended. Above normal can help if the game stutters while other programs work in the background.\nHigh is not recommended: the game then loads the video card harder, which can make the video driver hang and end in a TDR reset (black screen, freeze or crash).\nTakes effect the next time the game starts.",
      Default = 0,
      WindowsOnly = true,
      Choices = new[]
      {
        Choice("Normal", 0),
        Choice("Above normal", 1),
        Choice("High", 2)
      }
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "MultiCopyFPSLimit",
      Scope = GameValueScope.Config,
      Title = "Multi-window FPS limit:",
      Help = "While two or more game windows are open, caps the frame rate of each one at your monitor's refresh rate (at least 60 FPS). The windows then load the video card and processor less: they run smoother together, the PC stays cooler and the video driver is less likely to hang.\nAuto: works at every graphics level except Ultra.\nAlways: works at any graphics level.\nOff: no cap, every window runs as fast as it can.\nTakes effect the next time the game starts. In game you can switch it right away with /mcfpslimit.",
      Default = 2,
      Choices = new[]
      {
        Choice("Auto", 2),
        Choice("Always", 1),
        Choice("Off", 0)
      }
    },
    new GameSetting
    {
      Tab = AdvancedTab.Game,
      Name = "MultipleThreads",
      Scope = GameValueScope.Config,
      Title = "Multithreading:",
      Help = "Prepares characters for drawing on several processor cores at once. This gives more FPS in crowded places: towns, events, castle siege.\nTurn it off only if the game crashes or shows glitches around many players, or on an old dual-core processor.\nTakes effect the next time the game starts. In game you can switch it right away with /mt.",
      Default = 1
    },
    // launcher-only: how many game files are downloaded in parallel when the
    // launcher installs, updates or reinstalls the game
    new GameSetting
    {
      Tab = AdvancedTab.Launcher,
      Name = "LauncherParallelDownloads",
      Scope = GameValueScope.Config,
      Title = "Parallel downloads:",
      Help = "Downloads several game files at the same time when the launcher installs, updates or reinstalls the game. Many small files then load several times faster.\nTurn it off if downloads keep failing on a slow or unstable connection: files then load one at a time.\nThe same choice as \"Download several files at once\" in the install window. Takes effect from the next update.",
      Default = 1
    },
    new GameSetting
    {
      Tab = AdvancedTab.Windows,
      Name = OpenGLProfileValue,
      Scope = GameValueScope.Config,
      Title = "OpenGL profile:",
      Help = "Which OpenGL the game asks the video driver for.\nCompatibility (default) uses the older profile and can help if Core crashes, freezes or shows a black screen or broken graphics.\nCore uses the game's own shaders for all rendering.\nWorks only with graphics OpenGL and Mesa 3D: OpenGL Legacy and Mesa 3D Software always use Compatibility. If the video driver can't give Core, the game uses Compatibility by itself.\nTakes effect the next time the game starts.",
      Default = 1,
      WindowsOnly = true,
      Choices = new[]
      {
        Choice("Core", 0),
        Choice("Compatibility", 1)
      }
    },
    new GameSetting
    {
      Tab = AdvancedTab.Diagnostics,
      Name = "ApplicationMonitorMode",
      Scope = GameValueScope.PerVersion,
      Title = "Application monitor:",
      Help = "Starts the game together with a crash monitor: a second Main.exe process that watches the game and saves a crash dump with details when it fails. The developers need these files to find the cause. The monitor lowers FPS.\nAuto: the game turns the monitor on by itself after the first crash and off if the game can't start with it.\nOn: always. Keep it while the game crashes.\nOff: never. Mesa 3D graphics still run under the monitor.\nTakes effect the next time the game starts. Returns to Auto after a game update.",
      Default = 2,
      Choices = new[]
      {
        Choice("Auto", 2),
        Choice("On", 1),
        Choice("Off", 0)
      }
    },
    new GameSetting
    {
      Tab = AdvancedTab.Diagnostics,
      Name = "RenderAudit",
      Scope = GameValueScope.PerVersion,
      Title = "Render data audit:",
      Help = "Makes the game check its drawing data for damaged values and write what it finds to the log. This helps the developers find the cause of rare crashes. It can cost a little FPS.\nAuto: on after a crash.\nOn: from every start, like the /audit command. Choose it only if support asks you to.\nOff: never, even after a crash.\nTakes effect the next time the game starts. Returns to Auto after a game update.",
      Default = 2,
      Choices = new[]
      {
        Choice("Auto", 2),
        Choice("On", 1),
        Choice("Off", 0)
      }
    }
  };

  // the "crash count" row of the advanced window
  public static readonly GameSetting CrashCount = new()
  {
    Tab = AdvancedTab.Diagnostics,
    Name = "CrashCount",
    Scope = GameValueScope.PerVersion,
    Title = "Crash count:",
    Help = "How many times this version of the game has crashed on this PC. The count starts over with every game update.\nWhile it is above zero, the game writes extended logs and crash dumps that help the developers find the cause, at a small cost in speed.\nPress RESET once the crashes are fixed to put the game back into normal mode."
  };

  /// <summary>
  /// returns the first row of All whose Name equals name, or null when none does, which is the case
  /// for "CrashCount" since that row is kept outside All
  /// </summary>
  public static GameSetting Find(string name) => Array.Find(All, setting => setting.Name == name);

  /// <summary>
  /// short form for one combo entry, so each table entry reads as label then stored value
  /// </summary>
  private static KeyValuePair<string, int> Choice(string text, int value) => new(text, value);
}
