namespace Launcher;

/// <summary>What a game download does besides the files; new options have everything on.</summary>
public sealed class GameDownloadOptions
{
    /// <summary>The install folder chosen in the InstallWindow; null keeps the game folder.</summary>
    public string Folder { get; set; }
    public bool ParallelDownloads { get; set; } = true;
    public bool InstallVcRedist { get; set; } = true;
    public bool LauncherShortcut { get; set; } = true;
    public bool GameShortcut { get; set; } = true;
    /// <summary>Downloads the whole game again over an existing install.</summary>
    public bool Reinstall { get; set; }
    /// <summary>The md5 of a launcher update already taken before a restart: not taken again.</summary>
    public string SkippedLauncherUpdate { get; set; }
}
