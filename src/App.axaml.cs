using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Launcher
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            Name = "xMU Launcher";
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // Warm up catalog/client-version fetch early so the manager window pops
                // up with data already loaded instead of a cold HTTP/SSL start.
                MiniUpdate.WarmUpNetwork();

                // Exceptions reaching this handler cannot be marked handled, so the process still
                // ends after the box; it only reports.
                AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
                    MessageBox.ShowNative(ev.ExceptionObject + "\n\nLog: " + Log.FilePath, null);

                // Last-resort guard: a failure on the UI thread (for example rendering the
                // manager window) must never close the app. We always log it, and we only
                // raise one modal notification box at a time, so the UI can not be locked
                // behind repeated dialogs.
                bool showingError = false;
                Dispatcher.UIThread.UnhandledException += (s, ev) =>
                {
                    // Marking the exception handled stops the dispatcher from rethrowing it, which
                    // keeps the app running.
                    ev.Handled = true;
                    Log.Write("Unhandled exception on the UI thread: " + ev.Exception);

                    if (showingError)
                        return;

                    showingError = true;
                    // The finally clears the flag even if showing the box throws, so one failed
                    // box never silences every later error.
                    try { MessageBox.Show(ev.Exception + "\n\nLog: " + Log.FilePath); }
                    finally { showingError = false; }
                };

                // Rendering backend. "frame timer" shows whether the platform renderer is
                // driving frames; "graphics none (software)" means CPU rendering is active.
                Log.Write("Rendering backend: " + RenderingBackend());

                var window = new MainWindow();
                lifetime.MainWindow = window;

                // Bring the running launcher to the front when a second instance tries to start.
                SingleInstance.Activated += () => Dispatcher.UIThread.Post(window.RestoreAndActivate);

                // macOS: clicking the Dock icon while the (possibly minimized) window is open
                // reactivates the app; restore and focus the window then.
                if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                {
                    activatable.Activated += (s, ev) =>
                    {
                        // Other activation kinds are ignored; only a Dock reopen restores the
                        // window.
                        if (ev.Kind == ActivationKind.Reopen)
                            window.RestoreAndActivate();
                    };
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Describes the active Avalonia rendering path (frame timer vs. software, graphics
        /// backend). Diagnostic only; falls back to "unknown" if the services are unavailable.
        /// </summary>
        internal static string RenderingBackend()
        {
            try
            {
                var locatorType = typeof(Avalonia.AvaloniaLocator);
                // NonPublic is included so the lookup still finds Current if it is not public. Any
                // missing step returns "unknown" instead of throwing.
                var currentProp = locatorType.GetProperty(
                    "Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object? locator = currentProp?.GetValue(null);
                var getService = locator?.GetType().GetMethod("GetService", new Type[] { typeof(Type) });
                if (getService == null)
                    return "unknown";

                object? timer = getService.Invoke(locator, new object[] { typeof(Avalonia.Rendering.IRenderTimer) });
                object? graphics = getService.Invoke(locator, new object[] { typeof(Avalonia.Platform.IPlatformGraphics) });
                // A service that is not registered prints as "none", e.g. "frame timer none,
                // graphics none (software)".
                return "frame timer " + (timer?.GetType().Name ?? "none") +
                       ", graphics " + (graphics?.GetType().Name ?? "none (software)");
            }
            catch (Exception ex)
            {
                // Reflection failures, including exceptions thrown inside GetService, become text,
                // so the diagnostic log line never throws.
                return "? (" + ex.Message + ")";
            }
        }
    }
}
