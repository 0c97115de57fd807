using System;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Launcher
{
    /// Avalonia-themed replacement for WPF's MessageBox. Every call site keeps the
    /// WPF-shaped API (Show(text) / Show(text, caption)) and compiles unchanged. A real
    /// dispatcher is shown as a MessageWindow; the native Win32 MessageBox is kept only for
    /// the window-less phase before the Avalonia app has started (no window to own the
    /// native dialog), and as a fallback.
    internal static class MessageBox
    {
        private const string DefaultCaption = "Launcher";

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int NativeMessageBox(IntPtr hWnd, string text, string caption, uint type);

        public static void Show(string text)
        {
            Show(text, null);
        }

        public static void Show(string text, string caption)
        {
            try
            {
                // Before the desktop lifetime exists there is no window to own a themed dialog, so
                // the native box is used.
                if (!IsAppRunning())
                {
                    ShowNative(text, caption);
                    return;
                }

                if (Dispatcher.UIThread.CheckAccess())
                    ShowWindow(text, caption);
                else
                    Dispatcher.UIThread.Invoke(() => ShowWindow(text, caption));
            }
            catch (Exception ex)
            {
                Log.Write("MessageBox: " + ex.Message);
                // Any failure in the themed path falls back to the native box so the message is
                // not lost.
                ShowNative(text, caption);
            }
        }

        public static void ShowNative(string text, string caption)
        {
            if (OS.IsWindows)
                NativeMessageBox(IntPtr.Zero, text ?? "", caption ?? DefaultCaption, 0);
            else
                Console.Error.WriteLine((caption ?? DefaultCaption) + ": " + text);
        }

        private static bool IsAppRunning()
        {
            var app = Avalonia.Application.Current;
            return app != null && app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime;
        }

        private static void ShowWindow(string text, string caption)
        {
            MessageWindow.ShowMessage(ActiveWindow(), caption ?? DefaultCaption, text ?? "");
        }

        private static Avalonia.Controls.Window ActiveWindow()
        {
            var lifetime = Avalonia.Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime == null)
                return null;

            foreach (Avalonia.Controls.Window w in lifetime.Windows)
            {
                if (w.IsActive && w.IsVisible)
                    return w;
            }
            // With no active visible window the dialog is owned by the main window, which may be
            // null.
            return lifetime.MainWindow;
        }
    }
}
