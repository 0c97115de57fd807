namespace Launcher;

/// <summary>The tabs of the advanced window.</summary>
internal enum AdvancedTab
{
    Game,
    Windows,
    Diagnostics,
    Launcher
}

/// <summary>Where a game value is stored: shared by all versions, or per client version.</summary>
internal enum GameValueScope
{
    Config,
    PerVersion
}
