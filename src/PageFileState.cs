namespace Launcher;

/// <summary>The page file of the system drive as the advanced window shows it; sizes in MB.</summary>
internal sealed class PageFileState
{
    /// <summary>The drive the page file is set on, such as C:.</summary>
    public string Drive;
    /// <summary>The page file in use on all drives.</summary>
    public long CurrentMb;
    /// <summary>The page file in use on <see cref="Drive"/>.</summary>
    public long CurrentOnDriveMb;
    public long ConfiguredInitialMb;
    public long ConfiguredMaxMb;
    /// <summary>Windows decides the size.</summary>
    public bool SystemManaged;
    public long FreeOnDriveMb;
    public int RamGb;
    /// <summary>The size set differs from the one in use until the PC restarts.</summary>
    public bool RestartPending;
}
