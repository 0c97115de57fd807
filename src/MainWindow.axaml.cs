/*
 * Drives the launcher's main window. The constructor connects a MiniUpdate instance to the
 * window's progress controls, reads the game's registry values for tunnel and window mode, and
 * starts a timer that probes the game server port and fetches the Discord online count. When the
 * window opens, it stages an embedded updater and either resumes a web install left from the
 * previous session or starts a precheck of the installed files. A single start button is
 * relabelled from the updater's state to act as download, start/update, or pause/continue. The
 * tray icon exists only on Windows, and canvas effects pause while the window is dragged,
 * minimised or hidden.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Launcher.Properties;
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Launcher
{
    public partial class MainWindow : LauncherWindow
    {
        public static MainWindow _FormInstance;             // Global internal reference to this form instance.

        /// <summary>
        /// Fires on the UI thread, so timerOnline_Tick can touch labels directly; its interval
        /// comes from settings and is applied at the end of the constructor.
        /// </summary>
        private readonly Avalonia.Threading.DispatcherTimer timerOnline = new Avalonia.Threading.DispatcherTimer();
        /// <summary>
        /// Stays null on non-Windows platforms or if creation failed; every use checks for null,
        /// and that null decides whether Minimize hides the window.
        /// </summary>
        private Avalonia.Controls.TrayIcon MainNotifyIcon;

        private MiniUpdate updater = new MiniUpdate();
        private bool isWindowed;                        // If the game runs windowed or not
        private bool isDragging;
        /// <summary>
        /// Holds the last paused state sent to the canvas, so UpdateEffectsPaused only calls
        /// SetPaused when the state actually changes.
        /// </summary>
        private bool effectsPaused;
        private bool onlineCheckRunning;                // Guards against overlapping online-state checks

        // Start/pause button labels
        private const string StartGameText = "START GAME";
        private const string DownloadGameText = "DOWNLOAD GAME";
        private const string PauseText = "PAUSE";
        private const string ContinueText = "CONTINUE";

        private const int OnlineCheckTimeout_ms = 1000;         // Per-attempt TCP connect timeout
        private const int OnlineCheckRetries = 3;               // Re-checks before reporting offline
        private const int OnlineCheckRetryInterval_ms = 1000;   // Gap between re-checks

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                InitLauncherWindow(MainCanvas);

                // The updater needs these controls before any session can start, and the Opened
                // handler may start one at once, so this wiring has to come first.
                updater.parent = this;
                updater.totalProgressBar = totalProgressBar;
                updater.fileProgressBar = fileProgressBar;
                updater.ProgressLabel = ProgressLabel;
                // Every updater state change relabels the start button, so pause, resume and
                // completion show up without polling.
                updater.StateChanged += RefreshStartButton;

                bool showNews = Properties.Settings.Default.ShowNews;
                LastNewsLabel.IsVisible = showNews;
                News1.IsVisible = showNews;
                News2.IsVisible = showNews;
                News3.IsVisible = showNews;

                CreateNotifyIcon();

                // Pause the ambient Canvas effects only while they can't be seen.
                PropertyChanged += (s, ea) =>
                {
                    if (ea.Property == Window.WindowStateProperty || ea.Property == IsVisibleProperty)
                        UpdateEffectsPaused();
                };

                // Runs after the window is shown. A leftover download from the previous session
                // takes priority, and the precheck runs only if nothing is updating and a game is
                // already installed.
                Opened += (s, ea) =>
                {
                    TransparentWindow.EnsureMinimizeBox(this);
                    if (OS.IsWindows && GameInstall.IsGameInstalled())
                        EmbeddedUpdater.Stage(GameInstall.Folder);
                    ContinueGameDownload();
                    if (!updater.IsUpdating && GameInstall.IsGameInstalled())
                        updater.StartPrecheck();                // Compare local files against the manifest
                };

                // Re-reads the install state when the window regains focus, for example after
                // files were changed outside the launcher.
                Activated += (s, ea) => RefreshStartButton();

                CheckRegistryPath();
                UpdateTunnelAddress();
                CheckWindowMode();                      // Load the WinMode Checkbox state from registry value
                _FormInstance = this;

                ProgressLabel.Content = "Launcher started, have a good game.";
                RefreshStartButton();

                // Overrides the greeting just set above, so a missing install is reported instead.
                if (!GameInstall.IsGameInstalled()) // Check if the game/MuClient is installed else change the label
                    ProgressLabel.Content = "The game is not installed, press DOWNLOAD GAME";

                // Runs one check right away so the online label and Discord count are filled
                // before the first timer interval passes.
                timerOnline_Tick(this, EventArgs.Empty);

                string version = GameInstall.VersionLabel();
                if (version != null)
                    VersionLabel.Content = version;

                //  Timer Online
                timerOnline.Tick += timerOnline_Tick;
                timerOnline.Interval = TimeSpan.FromMilliseconds(Properties.Settings.Default.OnlineCheckInterval_ms);
                timerOnline.Start();
            }
            catch (Exception ex)
            {
                // Any failure during setup is shown in full, and the window stays in whatever
                // partly initialised state it reached.
                MessageBox.Show(ex.ToString());
            }
        }

        private void CreateNotifyIcon()
        {
            // No tray icon on other platforms, so Minimize just minimises there.
            if (!OS.IsWindows) return;
            try
            {
                // Created hidden. It only becomes visible when Minimize hides the window, and
                // RestoreAndActivate hides it again.
                MainNotifyIcon = new Avalonia.Controls.TrayIcon
                {
                    Icon = new Avalonia.Controls.WindowIcon(
                        Avalonia.Platform.AssetLoader.Open(
                            new Uri("avares://Launcher/favicon.ico"))),
                    ToolTipText = Settings.Default.WindowTitle,
                    IsVisible = false
                };
                MainNotifyIcon.Clicked += (sender, args) => RestoreAndActivate();
            }
            catch (Exception ex)
            {
                Log.Write("CreateNotifyIcon: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports whether a tray icon currently exists, which drops to false after
        /// RemoveNotifyIcon.
        /// </summary>
        internal bool HasNotifyIcon => MainNotifyIcon != null;

        internal void RemoveNotifyIcon()
        {
            if (MainNotifyIcon != null)
            {
                // The field is cleared after disposal, so a second call does nothing and Minimize
                // falls back to a plain minimise.
                MainNotifyIcon.Dispose();
                MainNotifyIcon = null;
            }
        }

        public void RestoreAndActivate()
        {
            // Show comes first because Minimize may have hidden the window. Restoring only the
            // state would leave it invisible.
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            if (MainNotifyIcon != null)
                MainNotifyIcon.IsVisible = false;

            Activate();
            if (!IsActive)
            {
                // Some platforms refuse Activate() while the app is inactive.
                Topmost = true;
                // Briefly making the window topmost pulls it to the front when Activate alone did
                // not give it focus.
                Topmost = false;
            }
        }

        private void DiscordApiCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // A failed request keeps the previously shown count, and no error is reported.
                if (e.Error != null) return;

                // Pulls the digits out of the widget JSON with a pattern instead of a parser. For
                // example, "presence_count": 42 gives 42. A number too large for int throws and is
                // swallowed by the empty catch.
                var m = Regex.Match(e.Result, @"""presence_count""\s*:\s*(\d+)");
                if (!m.Success) return;

                int count = int.Parse(m.Groups[1].Value);
                // The completion callback may not run on the UI thread, so the button update is
                // posted to the dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => DiscordButton.OnlineCount = count);
            }
            catch { }
        }

        private void timerOnline_Tick(object sender, EventArgs e)
        {
            // The returned task is not awaited, so the tick returns at once and the port check
            // continues over its retries in the background.
            checkPort(Settings.Default.GSAddress, Settings.Default.GSPort, OnlineStateLabel);
            try
            {
                // async request so the server never blocks the dispatcher thread
                var wc = new WebClient();
                wc.DownloadStringCompleted += DiscordApiCompleted;

                string apiUrl = "https://discordapp.com/api/guilds/"
                                + Settings.Default.DiscordServerId + "/widget.json";

                wc.DownloadStringAsync(new Uri(apiUrl));
            }
            catch (Exception) { }
        }

        private void CheckRegistryPath()
        {
            GameRegistry.EnsureExists();
        }

        private void UpdateTunnelAddress()
        {
            try
            {
                // A null value means no tunnel is chosen in the registry, and the stored address
                // is left as it is.
                string tunnel = GameRegistry.ReadText("Tunnel");

                if (tunnel == null)
                    return;

                // Make sure the Tunnels and TunnelAddresses are collections of type string.
                System.Collections.Specialized.StringCollection tunnelAddresses = Settings.Default.TunnelAddresses;
                // Tunnels and TunnelAddresses are parallel lists: the chosen tunnel's position in
                // Tunnels selects its address at the same position. If the name is not found, or
                // the address list is shorter, nothing is written.
                int index = Settings.Default.Tunnels.IndexOf(tunnel);

                if (index < 0 || index >= tunnelAddresses.Count)
                    return;

                // Writes only when the stored address differs, which avoids needless registry
                // writes on every start.
                if (GameRegistry.ReadText("TunnelAddress") != tunnelAddresses[index])
                    GameRegistry.WriteString("TunnelAddress", tunnelAddresses[index]);
            }
            catch (Exception) { }
        }

        // Check what the Windows Mode value is Fullscrenn or Windowed.
        private void CheckWindowMode()
        {
            // Windowed is the default. It is used when the value is missing and also when reading
            // it throws.
            string windowMode = "1";

            try
            {
                string current = GameRegistry.ReadText("WindowMode");                
                // Creates the value as 1 (windowed), so later runs find it. Any stored text other
                // than "1" is treated as fullscreen.
                if (current == null) // The key didn't exist so we created it as " 1 "
                    GameRegistry.WriteDword("WindowMode", 1);
                else
                    windowMode = current;                     // return the key string value
            }
            catch (Exception) { windowMode = "1"; }

            // Sets both the flag and the checkbox, so the checkbox and SetWinMode start out in
            // agreement.
            if (windowMode == "1") { isWindowed = true; WinMode.IsChecked = true; }
            else { isWindowed = false; WinMode.IsChecked = false; }
        }

        protected override void OnDragStarted()
        {
            isDragging = true;
            UpdateEffectsPaused();
        }

        protected override void OnDragFinished()
        {
            isDragging = false;
            UpdateEffectsPaused();
        }

        private void UpdateEffectsPaused()
        {
            // Effects are paused while dragging, minimised or hidden. Minimize to the tray sets
            // both minimised and hidden, and either one alone is enough.
            bool paused = isDragging || WindowState == WindowState.Minimized || !IsVisible;
            if (paused == effectsPaused) return;

            effectsPaused = paused;
            Controls.EffectPause.SetPaused(MainCanvas, paused);
        }

        private void button_PreviewMouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            Log.Write("Close button");
            // The process exits only after the fade-out animation completes.
            FadeOut(() => AppExit.Exit(0));
        }

        // Update the registry key when switching between Fullscreen and Window
        // Fullscreen = 0 or Windowed = 1, this sets the game client WinMain call.
        private void SetWinMode()
        {
            // Flips the stored value from the current flag, so the flag must match the checkbox,
            // as set by CheckWindowMode.
            if (!isWindowed)
            {
                // Writes a DWORD, while CheckWindowMode reads the value as text and compares it
                // with "1".
                GameRegistry.WriteDword("WindowMode", 1);
                isWindowed = true;
            }
            else
            {
                GameRegistry.WriteDword("WindowMode", 0);
                isWindowed = false;
            }
        }

        private void WinMode_Click(object sender, RoutedEventArgs e)
        {
            // Registry write errors are shown to the user. The flag is flipped only after a write
            // returns without error, but the checkbox has already toggled.
            try { SetWinMode(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private bool closeSettingsWindow()
        {
            // Returns false when there is no desktop lifetime, which closes nothing, so the caller
            // goes on to open a window.
            var lifetime = Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            if (lifetime == null)
                return false;
            foreach (Window w in lifetime.Windows)
            {
                if (w is SettingsWindow settings)
                {
                    // Only the first SettingsWindow found is closed, through its own close
                    // handler, which is given a null event argument.
                    settings.Close_PreviewMouseLeftButtonUp(settings, null);
                    return true;
                }
            }
            return false;
        }

        private void OptionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Makes the options button a toggle: a click closes an open settings window instead of
            // opening a second one.
            if (closeSettingsWindow())
                return;

            new SettingsWindow().Show(this);
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenLink(Settings.Default.RegisterLink);
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLink(Settings.Default.DiscordInviteLink);
        }

        private void WebBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenLink(Settings.Default.WebsiteLink);
        }

        private void OpenLink(string link)
        {
            try { OS.OpenUrl(link); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void minimaze_btn_Click(object sender, RoutedEventArgs e)
        {
            Minimize();
        }

        private void Minimize()
        {
            // If there is no tray icon, the window is only minimised and stays on the taskbar.
            WindowState = WindowState.Minimized;
            if (MainNotifyIcon != null)
            {
                MainNotifyIcon.IsVisible = true;
                // Hidden after minimising, so only the tray icon remains and its click calls
                // RestoreAndActivate.
                Hide();
            }
        }

        /// <summary>
        /// Refreshes WinMode and the start/pause button based on whether the game
        /// is installed and whether an update session is running.
        /// </summary>
        private void RefreshStartButton()
        {
            bool installed = GameInstall.IsGameInstalled();

            // Settings and window mode are locked until the game is installed.
            SetControlEnabled(SettingsButton, installed);
            SetControlEnabled(WinMode, installed);

            // During a session the label follows the pause state, and outside one it follows the
            // install state. For example, a paused update shows CONTINUE, and an idle machine with
            // no game shows DOWNLOAD GAME.
            if (updater.IsUpdating)
                StartGameButton.Text = updater.IsPaused ? ContinueText : PauseText;
            else
                StartGameButton.Text = installed ? StartGameText : DownloadGameText;
        }

        private static void SetControlEnabled(Avalonia.Controls.Control control, bool enabled)
        {
            control.IsEnabled = enabled;
            // Besides disabling the control, dims it to 45% opacity so the locked state is
            // visible.
            control.Opacity = enabled ? 1.0 : 0.45;
        }

        /// <summary>
        /// True while a download/update session is active.
        /// </summary>
        public bool IsUpdating => updater.IsUpdating;

        /// <summary>Starts a reinstall download of the game files.</summary>
        public void StartReinstall()
        {
            // Ignored while a session is running, so two downloads never overlap.
            if (updater.IsUpdating)
                return;

            if (!GameInstall.IsGameInstalled())
            {
                // With nothing installed, a reinstall becomes a normal first download, including
                // the options window on Windows.
                StartGameDownload();
                return;
            }

            // Reuses the existing install and skips the redistributable and shortcuts, which a
            // first install would have set up.
            updater.startGameDownload(new GameDownloadOptions
            {
                Reinstall = true,
                InstallVcRedist = false,
                LauncherShortcut = false,
                GameShortcut = false
            });
        }

        private void StartGameBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // While an update session is running the same button acts as pause/resume.
                if (updater.IsUpdating)
                {
                    // Toggles pause and returns before the install check, so a running session is
                    // never restarted.
                    updater.TogglePause();
                    return;
                }

                // Closes any open settings window before an update or download begins.
                closeSettingsWindow();              // Make sure we don't fall over ourself and make two new windows

                if (GameInstall.IsGameInstalled())  // Update the game files if the game directory
                    updater.startUpdateCheck();     // exist else download the game.
                else
                    StartGameDownload();
            }
            catch (Exception ex)
            {
                // Unlocks the buttons after a failure so the user can retry.
                updater.LockUpdateButtons(false);   // Unlock the buttons and try again
                Log.Write(ex.Message);
                updater.setTextLabelInvoke("An error occurred while updating...", 1);
            }
        }

        /// <summary>
        /// Shows the pre-download options window (install path, optional components,
        /// shortcuts). On other platforms there is no install path, so the download starts right away.
        /// </summary>
        private void StartGameDownload()
        {
            if (!OS.IsWindows)
            {
                updater.startGameDownload(new GameDownloadOptions());
                return;
            }

            var window = new InstallWindow(
                MiniUpdate.GameDownloadStarted() ? GameInstall.Folder : GameInstall.DefaultInstallFolder(),
                MiniUpdate.LoadDownloadOptions());
            // A null dialog result counts as cancelled, and nothing starts unless options were
            // returned.
            if (window.ShowDialogBlocking(this).GetValueOrDefault() && window.Options != null)
            {
                MiniUpdate.SaveParallelDownloads(window.Options.ParallelDownloads);
                updater.startGameDownload(window.Options);
            }
        }

        /// <summary>
        /// Continues the web-install download left by the previous launcher session,
        /// skipping the self-update hash check and the options window.
        /// </summary>
        private void ContinueGameDownload()
        {
            bool reinstall;
            // Returns null when no marker was left. The marker is taken, so it resumes only once.
            string skippedHash = MiniUpdate.TakeContinueMarker(out reinstall);
            // Does nothing if a session is already running, or if a normal install finds the game
            // already present.
            if (skippedHash == null || updater.IsUpdating ||
                (!reinstall && GameInstall.IsGameInstalled()))
                return;

            var options = MiniUpdate.LoadDownloadOptions();
            // Records the launcher hash that was skipped, so this download does not repeat the
            // self-update check.
            options.SkippedLauncherUpdate = skippedHash;
            if (reinstall)
            {
                options.Reinstall = true;
                options.InstallVcRedist = false;
                options.LauncherShortcut = false;
                options.GameShortcut = false;
            }
            updater.startGameDownload(options);
        }

        // Check Port for Online Check, use a 1 second timeout per attempt.
        private async Task checkPort(string host, int port, Avalonia.Controls.Label statusLabel)
        {
            // The flag prevents overlapping checks: a timer tick that arrives while one is still
            // retrying is dropped.
            if (onlineCheckRunning)
                return;
            onlineCheckRunning = true;
            try
            {
                bool online = false;
                // Makes up to four attempts (the first plus three retries) and stops at the first
                // success. If each attempt used its full 1000 ms timeout, an offline server would
                // be reported after about 7 seconds.
                for (int attempt = 0; attempt <= OnlineCheckRetries && !online; attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(OnlineCheckRetryInterval_ms);
                    var ping = await TcpPing.SendAsync(host, port, OnlineCheckTimeout_ms, System.Threading.CancellationToken.None);
                    online = ping.Success;
                }

                if (online)
                {
                    statusLabel.Content = "Online";
                    statusLabel.Foreground = Avalonia.Media.Brush.Parse("#4eff00");
                }
                else
                {
                    statusLabel.Content = "Offline";
                    statusLabel.Foreground = Avalonia.Media.Brush.Parse("#e03364");
                }
            }
            catch (Exception)
            {
                // On an exception, the label keeps its previous text and colour.
                return;
            }
            finally
            {
                // Cleared on every exit path, including exceptions, so the next tick can check
                // again.
                onlineCheckRunning = false;
            }
        }
    }
}
