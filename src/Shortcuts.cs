/*
 * Writes Windows .lnk shortcut files through the shell's COM link object. Create makes the object
 * and uses it through the declared link interface to set the target, working folder and icon. It
 * then saves the link as a file through IPersistFile and logs the outcome. Any failure is caught,
 * logged and returned as false.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Launcher;

/// <summary>Windows shell links (.lnk), made through the shell's IShellLink.</summary>
internal static class Shortcuts
{
    /// <summary>
    /// The CLSID of the shell's link object; new on this empty ComImport class creates that COM
    /// object.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// COM calls these methods by their position in the vtable, so their order must match the
    /// native interface, including the methods never called here.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, int flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathSize, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>Writes linkFile pointing at target, started in workingDirectory.</summary>
    /// <returns>false when the link could not be written; the reason is logged</returns>
    public static bool Create(string linkFile, string target, string workingDirectory)
    {
        try
        {
            // The cast queries the COM object for this interface; the same object is later cast to
            // IPersistFile to save it.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(workingDirectory);
            // The icon is taken from the target file itself, at index 0.
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(linkFile, true);
            // Releases the COM object now rather than leaving it to the finalizer.
            Marshal.FinalReleaseComObject(link);
            Log.Write("Shortcut " + linkFile + " -> " + target);
            return true;
        }
        catch (Exception e)
        {
            Log.Write("Shortcut " + linkFile + ": " + e.Message);
            return false;
        }
    }
}
