using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// The Windows settings of the advanced window: the GPU timeout (TDR delay), the page file and the
/// compatibility flags of the game client. Changes to the machine's settings need administrator
/// rights: they run reg.exe elevated, and a refusal comes back as the error text.
/// </summary>
internal static class WindowsTweaks
{
    private const string TdrKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    private const string TdrValue = "TdrDelay";
    private const string MemoryKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string PagingFilesValue = "PagingFiles";
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const int ErrorCancelled = 1223;
    private const long Mb = 1024 * 1024;

    /// <summary>A TDR delay was written in this session; it applies after a restart.</summary>
    public static bool TdrRestartPending { get; private set; }

    private static bool pageFileWritten;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <returns>the stored delay in seconds, null when Windows uses its default</returns>
    public static int? ReadTdrDelay()
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(TdrKey);
        return key?.GetValue(TdrValue) is int seconds ? seconds : null;
    }

    /// <param name="seconds">null removes the value, so Windows takes its default again</param>
    /// <returns>null when written, else the reason</returns>
    public static string WriteTdrDelay(int? seconds)
    {
        string err = seconds.HasValue
            ? RunElevatedReg("add", @"HKLM\" + TdrKey, "/v", TdrValue, "/t", "REG_DWORD", "/d", seconds.Value.ToString(), "/f")
            : RunElevatedReg("delete", @"HKLM\" + TdrKey, "/v", TdrValue, "/f");
        if (err == null)
            TdrRestartPending = true;
        return err;
    }

    public static PageFileState ReadPageFile()
    {
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref memory))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        string systemDrive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
        string[] paging;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MemoryKey))
            paging = key?.GetValue(PagingFilesValue) as string[] ?? new string[0];
        var state = ParsePagingFiles(paging, systemDrive);
        state.RamGb = (int)Math.Ceiling(memory.TotalPhys / (double)(1024 * Mb));
        // the commit limit is the memory plus every page file
        state.CurrentMb = (long)(memory.TotalPageFile > memory.TotalPhys ? (memory.TotalPageFile - memory.TotalPhys) / Mb : 0);
        var file = new FileInfo(state.Drive + @"\pagefile.sys");
        state.CurrentOnDriveMb = file.Exists ? file.Length / Mb : 0;
        state.FreeOnDriveMb = new DriveInfo(state.Drive).AvailableFreeSpace / Mb;
        state.RestartPending = pageFileWritten || !state.SystemManaged && state.ConfiguredMaxMb > 0 &&
            (state.CurrentOnDriveMb < state.ConfiguredInitialMb || state.CurrentOnDriveMb > state.ConfiguredMaxMb);
        return state;
    }

    /// <summary>
    /// Reads the PagingFiles lines ("C:\pagefile.sys 4096 8192"; "?:\pagefile.sys" or sizes 0 0
    /// when Windows manages the size). The first line names the drive, the system drive without one.
    /// </summary>
    internal static PageFileState ParsePagingFiles(string[] lines, string systemDrive)
    {
        var state = new PageFileState { Drive = systemDrive };
        foreach (string line in lines)
        {
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                continue;
            if (parts[0].StartsWith("?"))
            {
                state.SystemManaged = true;
                break;
            }
            state.Drive = parts[0].Substring(0, 2).ToUpperInvariant();
            state.ConfiguredInitialMb = parts.Length > 1 ? long.Parse(parts[1]) : 0;
            state.ConfiguredMaxMb = parts.Length > 2 ? long.Parse(parts[2]) : 0;
            state.SystemManaged = state.ConfiguredInitialMb == 0 && state.ConfiguredMaxMb == 0;
            break;
        }
        return state;
    }

    /// <summary>Sets a fixed page file of sizeGb on the page file's drive.</summary>
    public static string WritePageFile(int sizeGb)
    {
        string drive = ReadPageFile().Drive;
        long mb = sizeGb * 1024L;
        string err = RunElevatedReg("add", @"HKLM\" + MemoryKey, "/v", PagingFilesValue, "/t", "REG_MULTI_SZ",
            "/d", drive + @"\pagefile.sys " + mb + " " + mb, "/f");
        if (err == null)
            pageFileWritten = true;
        return err;
    }

    /// <summary>
    /// The largest page file the slider offers: three times the memory (16 GB when the memory is
    /// unknown), no more than the drive can hold besides the page file already on it, at least 1 GB.
    /// </summary>
    public static int PageFileSliderMaxGb(PageFileState state)
    {
        long limit = state.RamGb > 0 ? 3L * state.RamGb : 16;
        long fits = (state.FreeOnDriveMb + state.CurrentOnDriveMb) / 1024;
        return (int)Math.Max(1, Math.Min(limit, fits));
    }

    /// <summary>The compatibility flags set for the game client, per user and for the machine.</summary>
    /// <returns>one line a flagged file, empty when none, null when they can't be read</returns>
    public static List<string> FindCompatibilityFlags()
    {
        var clients = new[] { Path.Combine(GameInstall.Folder, GameInstall.ExeName), Path.Combine(GameInstall.Folder, "x64", GameInstall.ExeName) };
        var found = new List<string>();
        foreach (var (hive, owner) in new[] { (Registry.CurrentUser, "this user"), (Registry.LocalMachine, "all users") })
        {
            using RegistryKey key = hive.OpenSubKey(LayersKey);
            if (key == null)
                continue;
            var values = new Dictionary<string, string>();
            foreach (string name in key.GetValueNames())
                values[name] = key.GetValue(name) as string;
            found.AddRange(CompatibilityFlags(values, clients, owner));
        }
        return found;
    }

    /// <summary>The values whose names are one of the clients' paths, as "path: flags (owner)".</summary>
    internal static IEnumerable<string> CompatibilityFlags(IDictionary<string, string> values, IEnumerable<string> clients, string owner)
    {
        foreach (string client in clients)
            foreach (var value in values)
                if (string.Equals(value.Key, client, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value.Value))
                    yield return GameInstall.ExeName + " (" + value.Key + "): " + value.Value.Trim().TrimStart('~').Trim() + " (" + owner + ")";
    }

    /// <summary>Runs reg.exe with administrator rights, which Windows asks the user for.</summary>
    /// <returns>null when done, else the reason</returns>
    private static string RunElevatedReg(params string[] args)
    {
        try
        {
            var start = new ProcessStartInfo("reg.exe", string.Join(" ", Array.ConvertAll(args, arg => arg.Contains(' ') ? "\"" + arg + "\"" : arg)))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using Process process = Process.Start(start);
            process.WaitForExit();
            return process.ExitCode == 0 ? null : "reg.exe ended with code " + process.ExitCode + ".";
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return "Administrator rights are needed for this change, and they were refused.";
        }
        catch (Exception e)
        {
            return "The change could not be made: " + e.Message;
        }
    }
}
