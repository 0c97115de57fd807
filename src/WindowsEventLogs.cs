/*
 * Exports the System and Application event logs of the past seven days with wevtutil into a
 * folder, beside a summary text file, and reports the Windows version from the registry. SaveTo
 * stops at the first export that fails and returns an error text instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// Saves the Windows event logs of the last week beside the game's own logs, so the client can send
/// them with its logs.
/// </summary>
internal static class WindowsEventLogs
{
    private static readonly string[] Logs = { "System", "Application" };
    /// <summary>
    /// Seven days in milliseconds, 604,800,000; the query's timediff compares in milliseconds.
    /// </summary>
    private const long WeekMs = 7L * 24 * 60 * 60 * 1000;

    /// <returns>null when saved, else the reason</returns>
    public static string SaveTo(string folder, string summary)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "WindowsReport.txt"), summary);
            foreach (string log in Logs)
            {
                string target = Path.Combine(folder, "Windows" + log + ".evtx");
                var start = new ProcessStartInfo("wevtutil.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                // epl exports the log to target, /ow:true overwrites an earlier file, and the
                // XPath query keeps only events no older than a week.
                foreach (string arg in new[] { "epl", log, target, "/ow:true", "/q:*[System[TimeCreated[timediff(@SystemTime) <= " + WeekMs + "]]]" })
                    start.ArgumentList.Add(arg);
                using Process process = Process.Start(start);
                // Standard error is read to its end before WaitForExit, so a full pipe can't stall
                // the tool while the launcher waits for it.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    return "Couldn't save the " + log + " log: " + error.Trim();
            }
            return null;
        }
        catch (Exception e)
        {
            return "Couldn't save the Windows logs: " + e.Message;
        }
    }

    /// <summary>Such as "Windows 10 Pro 22H2, build 19045.3803".</summary>
    public static string WindowsVersion()
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (key == null)
            return RuntimeInformation.OSDescription;
        return key.GetValue("ProductName") + " " + key.GetValue("DisplayVersion") + ", build " + key.GetValue("CurrentBuild") + "." + key.GetValue("UBR");
    }
}
