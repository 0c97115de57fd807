using System;
using System.IO;

namespace Launcher;

/// <summary>
/// The helper that finishes the launcher's own update on Windows, where the running launcher can't
/// overwrite itself. It is kept in the launcher and written into the game folder.
/// </summary>
internal static class EmbeddedUpdater
{
    public const string FileName = "LauncherUpdate.cmd";

    // arguments: the launcher's process id, the launcher's path, then each updated file, whose new
    // version lies beside it with the suffix .new
    private const string Script =
        "@echo off\r\n" +
        "rem Launcher update helper: waits for the launcher to end, puts the new files in place and starts it again.\r\n" +
        "set pid=%~1\r\n" +
        "set exe=%~2\r\n" +
        ":wait\r\n" +
        "tasklist /FI \"PID eq %pid%\" /NH 2>nul | find \" %pid% \" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
        "shift\r\n" +
        ":next\r\n" +
        "shift\r\n" +
        "if \"%~1\"==\"\" goto start\r\n" +
        "move /y \"%~1.new\" \"%~1\" >nul\r\n" +
        "goto next\r\n" +
        ":start\r\n" +
        "start \"\" \"%exe%\"\r\n";

    /// <summary>Writes the helper into folder unless it is there already.</summary>
    /// <returns>the helper's path</returns>
    public static string Stage(string folder)
    {
        string path = Path.Combine(folder, FileName);
        try
        {
            if (!File.Exists(path) || File.ReadAllText(path) != Script)
                File.WriteAllText(path, Script);
        }
        catch (Exception e)
        {
            Log.Write("EmbeddedUpdater: " + e.Message);
        }
        return path;
    }
}
