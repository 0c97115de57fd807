using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Launcher;

/// <summary>
/// The launcher's windows have no system frame: they are drawn by their own art on a transparent,
/// fixed-size window.
/// </summary>
internal static class TransparentWindow
{
    private const int GWL_STYLE = -16;
    private const int WS_MINIMIZEBOX = 0x00020000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    public static void Attach(Window window)
    {
        window.SystemDecorations = SystemDecorations.None;
        window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        window.Background = Brushes.Transparent;
        window.CanResize = false;
        window.SizeToContent = SizeToContent.Manual;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Title = Properties.Settings.Default.WindowTitle;
    }

    /// <summary>
    /// A window without a frame has no minimise box on Windows, so the taskbar could not minimise
    /// it; this gives it one back. Elsewhere it does nothing.
    /// </summary>
    public static void EnsureMinimizeBox(Window window)
    {
        if (!OS.IsWindows)
            return;
        try
        {
            IntPtr hwnd = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
                return;
            long style = GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
            if ((style & WS_MINIMIZEBOX) == 0)
                SetWindowLongPtr(hwnd, GWL_STYLE, new IntPtr(style | WS_MINIMIZEBOX));
        }
        catch (Exception e)
        {
            Log.Write("EnsureMinimizeBox: " + e.Message);
        }
    }

    /// <summary>
    /// The window's shape: width x height cells, row by row, true where a visible shape element of
    /// content (an Image with a source, a Border or Panel with a background) covers the cell.
    /// Positions are taken relative to root and scaled. Null when content has no shape element.
    /// </summary>
    /// <param name="includeHidden">counts elements that are not visible too</param>
    public static bool[] BuildMask(Visual root, Visual content, int width, int height, double scaleX, double scaleY, bool includeHidden)
    {
        bool[] mask = null;
        Add(root, content, width, height, scaleX, scaleY, includeHidden, ref mask);
        return mask;
    }

    private static void Add(Visual root, Visual visual, int width, int height, double scaleX, double scaleY, bool includeHidden, ref bool[] mask)
    {
        if (!visual.IsVisible && !includeHidden)
            return;
        bool shape = visual is Image { Source: not null } || visual is Border { Background: not null } || visual is Panel { Background: not null };
        Matrix? transform = shape ? visual.TransformToVisual(root) : null;
        if (transform != null)
        {
            mask ??= new bool[width * height];
            Rect area = new Rect(visual.Bounds.Size).TransformToAABB(transform.Value);
            int left = Math.Max(0, (int)Math.Floor(area.Left * scaleX));
            int top = Math.Max(0, (int)Math.Floor(area.Top * scaleY));
            int right = Math.Min(width, (int)Math.Ceiling(area.Right * scaleX));
            int bottom = Math.Min(height, (int)Math.Ceiling(area.Bottom * scaleY));
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                    mask[y * width + x] = true;
        }
        foreach (Visual child in visual.GetVisualChildren())
            Add(root, child, width, height, scaleX, scaleY, includeHidden, ref mask);
    }
}
