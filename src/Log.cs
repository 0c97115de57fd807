using System;
using System.IO;

namespace Launcher;

/// <summary>
/// Launcher.log in the game folder: one time-stamped line a call.
/// </summary>
internal static class Log
{
    private static readonly object sync = new object();

    public static string FilePath => Path.Combine(GameInstall.Folder, "Launcher.log");

    /// <summary>Never throws: a line that can't be written is lost.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (sync)
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }
}
