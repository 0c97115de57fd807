/*
 * Builds the advanced settings window and carries out its edits. On load it reads each game
 * setting from the registry through GameRegistry and adds one row for it to the panel of that
 * setting's tab. On Windows it also loads the TDR delay, the page file and the diagnostics. Rows
 * record whether the user touched them, and Save writes only those rows. Presets, reset buttons
 * and the TDR and page file Apply buttons write at once and then refresh the display.
 * clientVersion, read once in Grid_Loaded, gates every per-version setting: while it is null those
 * settings are disabled and skipped. The other handlers use settingRows, clientVersion, tdrStored
 * and pageFile, which the load step fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Launcher.Controls;

namespace Launcher
{
  public partial class AdvancedWindow : LauncherWindow
  {
    /// <summary>
    /// Set by OnClosed. SendLogs_Click checks it after its await, so it stops before touching
    /// controls of a window that has closed.
    /// </summary>
    private bool m_Closed;
    private const double RowMinHeight = 38.0;
    private const double ComboBoxWidth = 136.0;
    private const double ControlColumnWidth = 138.0;
    private static readonly IBrush TextBrush = Brush.Parse("#FFD9DAE3");
    private static readonly IBrush MutedBrush = Brush.Parse("#FFADAFC0");
    private static readonly IBrush GoodBrush = Brush.Parse("#4eff00");
    private static readonly IBrush BadBrush = Brush.Parse("#e03364");
    /// <summary>
    /// Holds the rows in the order they were built from AdvancedSettings.All. Dependencies,
    /// presets, Save and the log report look rows up here by setting.
    /// </summary>
    private readonly List<SettingRow> settingRows = new List<SettingRow>();
    /// <summary>
    /// Null when the client version could not be read. Per-version settings are then disabled in
    /// the UI and skipped by Save and the presets.
    /// </summary>
    private string clientVersion;
    private string clientExe;
    /// <summary>
    /// Null means no TDR delay is stored or the read failed. The display, the Apply comparison and
    /// the report all treat null as 2 seconds.
    /// </summary>
    private int? tdrStored;
    /// <summary>
    /// Null when reading the page file failed. The page file controls check it before using it.
    /// </summary>
    private PageFileState pageFile;

    public AdvancedWindow()
    {
      this.InitializeComponent(true);
      this.InitLauncherWindow(this.MainCanvas);
      // Each slider keeps its value label and its Apply button in step while it is dragged.
      this.TdrSlider.ValueChanged += (sender, e) => this.UpdateTdrControls();
      this.PageFileSlider.ValueChanged += (sender, e) => this.UpdatePageFileControls();
      // On Windows the constructor returns here and all tabs stay visible. Elsewhere the Windows
      // and Diagnostics tabs and the reinstall row are hidden.
      if (OS.IsWindows)
        return;
      this.WindowsTab.IsVisible = false;
      this.DiagnosticsTab.IsVisible = false;
      this.ReinstallRow.IsVisible = false;
    }

    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // Both values sit in one try. If GetExeFullPath throws, clientExe stays null. If
        // ClientVersion throws, clientExe is set but the version is null.
        this.clientExe = AdvancedWindow.GameRelativePath(GameInstall.GetExeFullPath());
        this.clientVersion = GameRegistry.ClientVersion();
      }
      catch (Exception ex)
      {
        Log.Write("Advanced: client version: " + ex.Message);
        this.clientVersion = null;
      }
      Log.Write("Advanced: client " + this.clientExe + " " + (this.clientVersion ?? "(version unknown)"));
      foreach (GameSetting setting in AdvancedSettings.All)
      {
        // Away from Windows, this skips Windows-only settings and every setting on the hidden
        // Windows and Diagnostics tabs, so no row is built for them.
        if (OS.IsWindows || !setting.WindowsOnly && setting.Tab != AdvancedTab.Windows && setting.Tab != AdvancedTab.Diagnostics)
          this.AddSettingRow(this.TabPanel(setting.Tab), setting);
      }
      if (OS.IsWindows)
      {
        Log.Write("Advanced: TDR");
        this.LoadTdr();
        Log.Write("Advanced: page file");
        this.LoadPageFile();
        Log.Write("Advanced: diagnostics");
        this.LoadDiagnostics();
      }
      Log.Write("Advanced: loaded");
    }

    protected override void OnClosed(EventArgs e)
    {
      this.m_Closed = true;
      base.OnClosed(e);
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
      // Returns while any of the four scroll viewers is unassigned, so the visibility updates
      // below cannot fail on null.
      if (this.GameScroll == null || this.WindowsScroll == null || this.DiagnosticsScroll == null || this.LauncherScroll == null)
        return;
      Log.Write("Advanced: tab " + (sender as Control)?.Name);
      // Each scroll viewer is visible exactly when its tab is checked. A null IsChecked counts as
      // unchecked.
      this.GameScroll.IsVisible = this.GameTab.IsChecked.GetValueOrDefault();
      this.WindowsScroll.IsVisible = this.WindowsTab.IsChecked.GetValueOrDefault();
      this.DiagnosticsScroll.IsVisible = this.DiagnosticsTab.IsChecked.GetValueOrDefault();
      this.LauncherScroll.IsVisible = this.LauncherTab.IsChecked.GetValueOrDefault();
    }

    /// <summary>
    /// Tells two cases apart: the executable is missing, or it exists but its version could not be
    /// read.
    /// </summary>
    private string ClientMissingReason()
    {
      return !File.Exists(GameInstall.GetExeFullPath()) ? GameInstall.ExeName + " not found" : "Game version unknown";
    }

    /// <summary>
    /// Any tab not listed here, including the game tab, falls through to GamePanel.
    /// </summary>
    private Panel TabPanel(AdvancedTab tab)
    {
      switch (tab)
      {
        case AdvancedTab.Windows:
          return this.WindowsPanel;
        case AdvancedTab.Diagnostics:
          return this.DiagnosticsPanel;
        case AdvancedTab.Launcher:
          return this.LauncherPanel;
        default:
          return this.GamePanel;
      }
    }

    private void AddSettingRow(Panel panel, GameSetting setting)
    {
      Control control;
      SettingRow row = new SettingRow()
      {
        Setting = setting
      };
      // Only per-version settings need a known client version. Other scopes are always read.
      bool available = setting.Scope != GameValueScope.PerVersion || this.clientVersion != null;
      int resolved = setting.Default;
      bool stored = false;
      if (available)
      {
        try
        {
          // stored tells the log whether the registry held a value. A read exception puts the
          // setting's default back into resolved.
          stored = GameRegistry.TryReadDword(setting, this.clientVersion, out resolved);
        }
        catch (Exception ex)
        {
          Log.Write("Advanced: " + setting.Name + ": " + ex.Message);
          resolved = setting.Default;
        }
      }
      Log.Write("Advanced: " + setting.Name + " = " + resolved + (stored ? "" : " (default)") + (available ? "" : ", unavailable"));
      Grid grid = new Grid();
      grid.MinHeight = RowMinHeight;
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition()
      {
        Width = new GridLength(ControlColumnWidth)
      });
      grid.Children.Add(this.CreateLabel(setting.Title, setting.Help));
      // A setting without Choices becomes an on/off checkbox. Otherwise it becomes a combo box
      // holding the choice keys in Choices order.
      if (setting.Choices == null)
      {
        row.Toggle = new CheckBox();
        row.Toggle.Theme = (Avalonia.Styling.ControlTheme) Avalonia.Application.Current.FindResource("MainCheckBoxStyle");
        row.Toggle.Content = "Enabled";
        row.Toggle.FontSize = 12.0;
        row.Toggle.Height = 25.0;
        row.Toggle.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        row.Toggle.Focusable = false;
        row.Toggle.HorizontalAlignment = HorizontalAlignment.Left;
        row.Toggle.VerticalAlignment = VerticalAlignment.Center;
        // Only user events set Changed, which decides whether Save writes this row.
        row.Toggle.Click += (sender, e) => row.Changed = true;
        control = row.Toggle;
      }
      else
      {
        row.List = new RoundedComboBox();
        row.List.Width = ComboBoxWidth;
        row.List.Height = 30.0;
        row.List.HorizontalAlignment = HorizontalAlignment.Left;
        row.List.VerticalAlignment = VerticalAlignment.Center;
        foreach (KeyValuePair<string, int> choice in setting.Choices)
          row.List.Items.Add(choice.Key);
        row.List.RefreshItems();
        // Setting SelectedItem from code also raises this handler, which is why ShowRowValue
        // clears Changed afterwards.
        row.List.SelectionChanged += (sender, e) => row.Changed = true;
        control = row.List;
      }
      // The handlers are already attached at this point. ShowRowValue clears Changed at its end,
      // so this first display does not count as an edit.
      AdvancedWindow.ShowRowValue(row, resolved);
      if (!available)
      {
        AdvancedWindow.SetControlAvailable(control, false, this.ClientMissingReason());
      }
      else
      {
        // The parent is found only if its row was built earlier in AdvancedSettings.All and is a
        // checkbox. Otherwise the dependent control stays enabled.
        if (setting.DependsOn != null)
        {
          SettingRow parent = this.settingRows.Find(item => item.Setting.Name == setting.DependsOn);
          if (parent != null && parent.Toggle != null)
          {
            // For example, a parent titled "Multithreading:" gives the reason "Turn on
            // multithreading first".
            string reason = "Turn on " + parent.Setting.Title.TrimEnd(':').ToLowerInvariant() + " first";
            EventHandler<RoutedEventArgs> cb = (sender, e) => AdvancedWindow.SetControlAvailable(control, parent.Toggle.IsChecked.GetValueOrDefault(), reason);
            parent.Toggle.IsCheckedChanged += cb;
            // Runs once with null arguments so the dependent control starts out matching the
            // parent's current checked state.
            cb(null, null);
          }
        }
      }
      Grid.SetColumn(control, 1);
      grid.Children.Add(control);
      panel.Children.Add(grid);
      this.settingRows.Add(row);
    }

    /// <summary>
    /// A disabled control is dimmed to 0.45 opacity and gets the reason as its tooltip.
    /// ShowOnDisabled is set so that tooltip still appears while the control is disabled.
    /// </summary>
    private static void SetControlAvailable(Control control, bool available, string reason)
    {
      control.IsEnabled = available;
      control.Opacity = available ? 1.0 : 0.45;
      ToolTip.SetTip(control, available ? null : reason);
      ToolTip.SetShowOnDisabled(control, true);
    }

    /// <summary>
    /// For a combo box, the value's own choice is chosen if there is one, then the default's
    /// choice, then the first item, because Math.Max turns -1 into 0. For example, with choices
    /// Off=0, On=1, default 1 and value 5, On is selected.
    /// </summary>
    private static void ShowRowValue(SettingRow row, int value)
    {
      GameSetting setting = row.Setting;
      if (row.Toggle != null)
      {
        row.Toggle.IsChecked = value != 0;
      }
      else
      {
        int index = Array.FindIndex(setting.Choices, choice => choice.Value == value);
        if (index < 0)
          index = Array.FindIndex(setting.Choices, choice => choice.Value == setting.Default);
        row.List.SelectedItem = setting.Choices[Math.Max(0, index)].Key;
      }
      // Setting IsChecked or SelectedItem above can raise the change handlers. Clearing the flag
      // here makes a value shown by code count as unchanged, so Save does not write it again.
      row.Changed = false;
    }

    /// <summary>
    /// The title is followed by a help icon whose text is the setting's help, centred on the text
    /// baseline.
    /// </summary>
    private TextBlock CreateLabel(string title, string help)
    {
      TextBlock textBlock = new TextBlock();
      textBlock.Classes.Add("advancedLabel");
      textBlock.Inlines.Add(new Avalonia.Controls.Documents.Run(title + " "));
      textBlock.Inlines.Add(new InlineUIContainer(new HelpIcon()
      {
        Text = help
      })
      {
        BaselineAlignment = BaselineAlignment.Center
      });
      return textBlock;
    }

    /// <summary>
    /// A read failure is handled the same as no stored value, so the window shows the 2 second
    /// default.
    /// </summary>
    private void LoadTdr()
    {
      try
      {
        this.tdrStored = WindowsTweaks.ReadTdrDelay();
      }
      catch (Exception ex)
      {
        Log.Write("Advanced: TDR: " + ex.Message);
        this.tdrStored = null;
      }
      Log.Write("Advanced: TDR delay " + (this.tdrStored.HasValue ? this.tdrStored.Value + " s" : "not set"));
      this.TdrCurrentText.Text = this.tdrStored.HasValue ? "Current: " + this.tdrStored.Value + " s" : "Current: 2 s (default)";
      this.TdrSlider.Minimum = 2.0;
      this.TdrSlider.Maximum = 30.0;
      // The slider covers 2 to 30 seconds. A stored value outside that range is clamped, so 60
      // shows as 30.
      this.TdrSlider.Value = AdvancedWindow.Clamp(this.tdrStored.GetValueOrDefault(2), 2, 30);
      this.UpdateTdrControls();
    }

    private void UpdateTdrControls()
    {
      // The cast truncates any fractional slider position to whole seconds.
      int seconds = (int) this.TdrSlider.Value;
      this.TdrValueText.Text = seconds + " s";
      // Apply is enabled only when the slider differs from the effective stored delay, with no
      // stored value counting as 2.
      AdvancedWindow.SetButtonEnabled(this.TdrApplyButton, seconds != this.tdrStored.GetValueOrDefault(2));
      this.TdrStatusText.Text = WindowsTweaks.TdrRestartPending ? "Restart the PC to apply" : "";
    }

    private void TdrApply_Click(object sender, RoutedEventArgs e)
    {
      int seconds = (int) this.TdrSlider.Value;
      // Reloads even on error, so the controls show what the registry now holds before the message
      // appears.
      string err = WindowsTweaks.WriteTdrDelay(seconds);
      this.LoadTdr();
      if (err != null)
        MessageWindow.ShowMessage(this, "Not applied", err);
      else
        MessageWindow.ShowMessage(this, "Restart required", "The TDR timeout is set to " + seconds + " seconds. Restart your PC to apply it.");
    }

    private void TdrReset_Click(object sender, RoutedEventArgs e)
    {
      if (!this.tdrStored.HasValue)
      {
        MessageWindow.ShowMessage(this, "Nothing to reset", "The TDR timeout is already the Windows default of 2 seconds.");
      }
      else
      {
        // Passes null for "no delay" and reloads afterwards, as Apply does.
        string err = WindowsTweaks.WriteTdrDelay(null);
        this.LoadTdr();
        if (err != null)
          MessageWindow.ShowMessage(this, "Not applied", err);
        else
          MessageWindow.ShowMessage(this, "Restart required", "The TDR timeout is back to the Windows default of 2 seconds. Restart your PC to apply it.");
      }
    }

    private void LoadPageFile()
    {
      try
      {
        this.pageFile = WindowsTweaks.ReadPageFile();
      }
      catch (Exception ex)
      {
        Log.Write("Advanced: page file: " + ex.Message);
        this.pageFile = null;
      }
      if (this.pageFile != null)
        Log.Write("Advanced: page file on " + this.pageFile.Drive + ": current " + this.pageFile.CurrentMb + " MB (" + this.pageFile.CurrentOnDriveMb + " MB on the drive), set " + this.pageFile.ConfiguredInitialMb + "-" + this.pageFile.ConfiguredMaxMb + " MB" + (this.pageFile.SystemManaged ? ", auto" : "") + ", free " + this.pageFile.FreeOnDriveMb + " MB, RAM " + this.pageFile.RamGb + " GB");
      if (this.pageFile == null)
      {
        this.PageFileCurrentText.Text = "Current: unknown";
        this.PageFileSlider.IsEnabled = false;
        AdvancedWindow.SetButtonEnabled(this.PageFileApplyButton, false);
        AdvancedWindow.SetButtonEnabled(this.PageFileResetButton, false);
      }
      else
      {
        // Shows "none" only when there is no current size, the file is not system managed and no
        // maximum is configured.
        if (this.pageFile.CurrentMb == 0L && !this.pageFile.SystemManaged && this.pageFile.ConfiguredMaxMb == 0L)
          this.PageFileCurrentText.Text = "Current: none";
        else
          this.PageFileCurrentText.Text = "Current: " + AdvancedWindow.FormatGb(this.pageFile.CurrentMb) + (this.pageFile.SystemManaged ? " (auto)" : "");
        this.PageFileSlider.Minimum = 1.0;
        this.PageFileSlider.Maximum = WindowsTweaks.PageFileSliderMaxGb(this.pageFile);
        // The slider starts at the configured maximum if one is set, else at the current size on
        // the drive, rounded to whole GB and clamped. Math.Round rounds halves to even, so 1536 MB
        // gives 2 and 2560 MB gives 2.
        long sizeMb = this.pageFile.ConfiguredMaxMb > 0L ? this.pageFile.ConfiguredMaxMb : this.pageFile.CurrentOnDriveMb;
        this.PageFileSlider.Value = AdvancedWindow.Clamp((int) Math.Round(sizeMb / 1024.0), (int) this.PageFileSlider.Minimum, (int) this.PageFileSlider.Maximum);
        this.PageFileSlider.IsEnabled = true;
        this.UpdatePageFileControls();
      }
    }

    private void UpdatePageFileControls()
    {
      // The value label is updated even when pageFile is null. The buttons and status are updated
      // only after a successful read.
      int sizeGb = (int) this.PageFileSlider.Value;
      this.PageFileValueText.Text = sizeGb + " GB";
      if (this.pageFile == null)
        return;
      // Apply is disabled when the selected size is already a fixed page file of that size.
      AdvancedWindow.SetButtonEnabled(this.PageFileApplyButton, !this.IsFixedPageFile(sizeGb));
      this.PageFileStatusText.Text = this.pageFile.RestartPending ? "Restart the PC to apply" : "";
    }

    private bool IsFixedPageFile(int sizeGb)
    {
      // The 1024L literal makes the product a long. For example, 16 GB gives 16384, which must
      // equal both the configured initial and maximum sizes.
      long sizeMb = sizeGb * 1024L;
      return !this.pageFile.SystemManaged && this.pageFile.ConfiguredInitialMb == sizeMb && this.pageFile.ConfiguredMaxMb == sizeMb;
    }

    private void PageFileApply_Click(object sender, RoutedEventArgs e)
    {
      this.ApplyPageFile((int) this.PageFileSlider.Value);
    }

    private void PageFileReset_Click(object sender, RoutedEventArgs e)
    {
      // Reset sets the page file to the size of the RAM. It refuses when the RAM size is unknown.
      // It does nothing when the file is already fixed at that size and no restart is pending.
      if (this.pageFile == null || this.pageFile.RamGb <= 0)
        MessageWindow.ShowMessage(this, "Not applied", "Couldn't find out how much memory this PC has.");
      else if (this.IsFixedPageFile(this.pageFile.RamGb) && !this.pageFile.RestartPending)
        MessageWindow.ShowMessage(this, "Nothing to reset", "The page file is already " + this.pageFile.RamGb + " GB, the size of your RAM.");
      else
        this.ApplyPageFile(this.pageFile.RamGb);
    }

    private void ApplyPageFile(int sizeGb)
    {
      // The drive is captured before the reload, because LoadPageFile replaces pageFile and sets
      // it to null if the read fails.
      string drive = this.pageFile != null ? this.pageFile.Drive : "";
      string err = WindowsTweaks.WritePageFile(sizeGb);
      this.LoadPageFile();
      if (err != null)
        MessageWindow.ShowMessage(this, "Not applied", err);
      else
        MessageWindow.ShowMessage(this, "Restart required", "The page file on " + drive + " is set to " + sizeGb + " GB. Restart your PC to apply it.");
    }

    private void LoadDiagnostics()
    {
      int crashCount = 0;
      // The crash count is read only when the client version is known. A read exception shows
      // "n/a".
      bool countRead = this.clientVersion != null;
      if (countRead)
      {
        try
        {
          // The return value is ignored, so crashCount takes whatever TryReadDword puts in its out
          // argument.
          GameRegistry.TryReadDword(AdvancedSettings.CrashCount, this.clientVersion, out crashCount);
        }
        catch (Exception)
        {
          countRead = false;
        }
      }
      this.CrashCountText.Text = countRead ? crashCount.ToString() : "n/a";
      string lastCrash = null;
      try
      {
        lastCrash = GameRegistry.ReadConfigText(AdvancedSettings.LastCrashValue);
      }
      catch (Exception ex)
      {
        Log.Write("Advanced: last crash: " + ex.Message);
        lastCrash = null;
      }
      Log.Write("Advanced: crash count " + (countRead ? crashCount.ToString() : "n/a") + ", last crash: " + (lastCrash ?? "(none)"));
      if (string.IsNullOrWhiteSpace(lastCrash))
      {
        // With no crash text, a count above zero means crashes happened without details. A count
        // of zero, including when the count could not be read, shows "No crash recorded."
        this.LastCrashText.Text = crashCount > 0 ? "No details recorded." : "No crash recorded.";
        this.LastCrashText.Foreground = AdvancedWindow.MutedBrush;
      }
      else
      {
        this.LastCrashText.Text = lastCrash.Trim() + this.CrashCountVersionNote(lastCrash);
        this.LastCrashText.Foreground = AdvancedWindow.TextBrush;
      }
      // Null means the lookup failed and shows "Unknown". An empty list shows "None". Any flags
      // are listed in the warning.
      List<string> compatibilityFlags = null;
      try
      {
        compatibilityFlags = WindowsTweaks.FindCompatibilityFlags();
      }
      catch (Exception)
      {
        compatibilityFlags = null;
      }
      if (compatibilityFlags == null)
      {
        this.CompatStatusText.Text = "Unknown";
        this.CompatStatusText.Foreground = AdvancedWindow.MutedBrush;
        this.CompatWarning.IsVisible = false;
      }
      else if (compatibilityFlags.Count == 0)
      {
        this.CompatStatusText.Text = "None";
        this.CompatStatusText.Foreground = AdvancedWindow.GoodBrush;
        this.CompatWarning.IsVisible = false;
      }
      else
      {
        this.CompatStatusText.Text = "Found";
        this.CompatStatusText.Foreground = AdvancedWindow.BadBrush;
        this.CompatWarningText.Text = string.Join("\n", compatibilityFlags) + "\nThese settings can make the game crash. Clear them in Properties > Compatibility.";
        this.CompatWarning.IsVisible = true;
      }
    }

    private string CrashCountVersionNote(string lastCrash)
    {
      Match match = Regex.Match(lastCrash, "version (\\d+\\.\\d+\\.\\d+\\.\\d+)");
      return this.clientVersion == null || !match.Success || match.Groups[1].Value == this.clientVersion ? "" : "\nCrash count above is for " + this.clientExe + ", version " + this.clientVersion + ".";
    }

    private void CrashCountReset_Click(object sender, RoutedEventArgs e)
    {
      if (this.clientVersion == null)
      {
        MessageWindow.ShowMessage(this, "Not applied", "The game client (Main.exe) was not found.");
      }
      else
      {
        try
        {
          // On a write failure the error is shown, but the diagnostics are still reloaded
          // afterwards.
          GameRegistry.WriteDword(AdvancedSettings.CrashCount, this.clientVersion, 0);
        }
        catch (Exception ex)
        {
          MessageWindow.ShowMessage(this, "Not applied", ex.Message);
        }
        this.LoadDiagnostics();
      }
    }

    /// <summary>
    /// Set by the presets once their writes succeed. Public so it can be read from outside this
    /// window.
    /// </summary>
    public bool GraphicsChanged { get; private set; }

    /// <summary>
    /// Presets write to the registry at once and refresh any matching row. An exception stops the
    /// preset at that step with earlier writes kept, and GraphicsChanged is not set. Per-version
    /// settings are skipped without a client version and listed under "Not changed".
    /// </summary>
    private void OptimizeLowRam_Click(object sender, RoutedEventArgs e)
    {
      List<string> changed = new List<string>();
      List<string> notApplied = new List<string>();
      try
      {
        this.SetGameSetting("TextureMipmaps", 0);
        this.SetGameSetting("AnisotropicFiltering", 0);
        changed.Add("mipmap generation and anisotropic filtering off");
        this.SetGameSetting("TextureCompression", 1);
        changed.Add("texture compression on");
        if (this.clientVersion != null)
        {
          this.SetGameSetting("MemoryProfile", 2);
          changed.Add("memory profile Low");
        }
        else
          notApplied.Add("memory profile (" + this.ClientMissingReason() + ")");
        // Only OpenGL is switched to the legacy renderer. Any other graphics value is left as it
        // is.
        if (GameRegistry.ReadConfigText(AdvancedSettings.GraphicsValue) == AdvancedSettings.GraphicsOpenGL)
        {
          GameRegistry.WriteConfigText(AdvancedSettings.GraphicsValue, AdvancedSettings.GraphicsOpenGLLegacy);
          changed.Add("graphics OpenGL Legacy");
        }
        GameRegistry.WriteConfigText(AdvancedSettings.GraphicLevelValue, AdvancedSettings.GraphicLevelLow);
        changed.Add("graphics level Low");
        this.GraphicsChanged = true;
      }
      catch (Exception ex)
      {
        MessageWindow.ShowMessage(this, "Not applied", ex.Message);
        return;
      }
      string message = "Changed: " + string.Join(", ", changed) + ".";
      if (notApplied.Count > 0)
        message = message + "\nNot changed: " + string.Join(", ", notApplied) + ".";
      MessageWindow.ShowMessage(this, "Low RAM preset applied", message + "\nIt applies the next time the game starts.");
    }

    private void FpsBoostPreset_Click(object sender, RoutedEventArgs e)
    {
      List<string> changed = new List<string>();
      List<string> notApplied = new List<string>();
      try
      {
        this.SetGameSetting("TextureMipmaps", 0);
        this.SetGameSetting("AnisotropicFiltering", 0);
        changed.Add("mipmap generation and anisotropic filtering off");
        this.SetGameSetting("TextureCompression", 0);
        changed.Add("texture compression off");
        this.SetGameSetting("MultiCopyFPSLimit", 1);
        changed.Add("multi-window FPS limit Always");
        this.SetGameSetting("MultipleThreads", 1);
        changed.Add("multithreading on");
        if (this.clientVersion != null)
        {
          this.SetGameSetting("MemoryProfile", 1);
          changed.Add("memory profile Normal");
          this.SetGameSetting("MSAAEnabled", 0);
          changed.Add("MSAA off");
          // These two settings are written only on Windows. The "not applied" text below names
          // them only on Windows as well.
          if (OS.IsWindows)
          {
            this.SetGameSetting("ApplicationMonitorMode", 0);
            this.SetGameSetting("RenderAudit", 0);
            changed.Add("application monitor and render data audit off");
          }
        }
        else
          notApplied.Add((OS.IsWindows ? "memory profile, MSAA, application monitor and render data audit" : "memory profile and MSAA") + " (" + this.ClientMissingReason() + ")");
        // The opposite of the low RAM preset: only the legacy renderer is switched back to OpenGL.
        if (GameRegistry.ReadConfigText(AdvancedSettings.GraphicsValue) == AdvancedSettings.GraphicsOpenGLLegacy)
        {
          GameRegistry.WriteConfigText(AdvancedSettings.GraphicsValue, AdvancedSettings.GraphicsOpenGL);
          changed.Add("graphics OpenGL");
        }
        GameRegistry.WriteConfigText(AdvancedSettings.GraphicLevelValue, AdvancedSettings.GraphicLevelLow);
        changed.Add("graphics level Low");
        this.GraphicsChanged = true;
      }
      catch (Exception ex)
      {
        MessageWindow.ShowMessage(this, "Not applied", ex.Message);
        return;
      }
      string message = "Changed: " + string.Join(", ", changed) + ".";
      if (notApplied.Count > 0)
        message = message + "\nNot changed: " + string.Join(", ", notApplied) + ".";
      MessageWindow.ShowMessage(this, "FPS boost preset applied", message + "\nIt applies the next time the game starts.");
    }

    /// <summary>
    /// Resets by deleting the registry values through ResetGameSetting rather than writing default
    /// numbers. Windows-tab, Launcher-tab and ManualOnly settings are left alone.
    /// </summary>
    private void DefaultPreset_Click(object sender, RoutedEventArgs e)
    {
      List<string> changed = new List<string>();
      List<string> notApplied = new List<string>();
      try
      {
        foreach (GameSetting setting in AdvancedSettings.All)
        {
          if (setting.Tab != AdvancedTab.Windows && setting.Tab != AdvancedTab.Launcher && !setting.ManualOnly)
          {
            if (setting.Scope == GameValueScope.PerVersion && this.clientVersion == null)
            {
              string title = setting.Title.TrimEnd(':');
              // Lowercases only the first letter and drops trailing colons, so "Memory profile:"
              // is listed as "memory profile".
              notApplied.Add(char.ToLowerInvariant(title[0]).ToString() + title.Substring(1));
            }
            else
              this.ResetGameSetting(setting);
          }
        }
        changed.Add(OS.IsWindows ? "settings on the GAME and DIAGNOSTICS tabs back to defaults, except shaders" : "game settings back to defaults, except shaders");
        if (GameRegistry.ReadConfigText(AdvancedSettings.GraphicsValue) == AdvancedSettings.GraphicsOpenGLLegacy)
        {
          GameRegistry.WriteConfigText(AdvancedSettings.GraphicsValue, AdvancedSettings.GraphicsOpenGL);
          changed.Add("graphics OpenGL");
        }
        // The graphics level default comes from the launcher's own settings, not from a constant.
        string defaultLevel = Properties.Settings.Default.GraphicsLevelDefault;
        GameRegistry.WriteConfigText(AdvancedSettings.GraphicLevelValue, defaultLevel);
        changed.Add("graphics level " + defaultLevel);
        this.GraphicsChanged = true;
      }
      catch (Exception ex)
      {
        MessageWindow.ShowMessage(this, "Not applied", ex.Message);
        return;
      }
      string message = "Changed: " + string.Join(", ", changed) + ".";
      if (notApplied.Count > 0)
        message = message + "\nNot changed: " + string.Join(", ", notApplied) + " (" + this.ClientMissingReason() + ").";
      MessageWindow.ShowMessage(this, "Default preset applied", message + "\nIt applies the next time the game starts.");
    }

    /// <summary>
    /// Expects AdvancedSettings.Find to resolve the name. If no row exists for the setting, for
    /// example because it is hidden on this OS, only the registry is written.
    /// </summary>
    private void SetGameSetting(string name, int value)
    {
      GameSetting setting = AdvancedSettings.Find(name);
      GameRegistry.WriteDword(setting, this.clientVersion, value);
      SettingRow row = this.settingRows.Find(item => item.Setting == setting);
      if (row == null)
        return;
      AdvancedWindow.ShowRowValue(row, value);
    }

    /// <summary>
    /// Deletes the stored value and shows the setting's default in its row, if it has one.
    /// </summary>
    private void ResetGameSetting(GameSetting setting)
    {
      GameRegistry.DeleteValue(setting, this.clientVersion);
      SettingRow row = this.settingRows.Find(item => item.Setting == setting);
      if (row == null)
        return;
      AdvancedWindow.ShowRowValue(row, setting.Default);
    }

    /// <summary>
    /// The summary is built on the UI thread before the await, because it reads control text. Only
    /// the event log saving runs on a worker thread. The button stays disabled until the work ends.
    /// </summary>
    private async void SendLogs_Click(object sender, RoutedEventArgs e)
    {
      string exePath = GameInstall.GetExeFullPath();
      if (!File.Exists(exePath))
      {
        MessageWindow.ShowMessage(this, "Not sent", "The game client (Main.exe) was not found.");
      }
      else
      {
        AdvancedWindow.SetButtonEnabled(this.SendLogsButton, false);
        AdvancedWindow.ShowLogsStatus(this.SendLogsStatusText, "Collecting Windows logs...");
        string summary = this.ReportSummary(exePath);
        string logDir = Path.Combine(GameInstall.Folder, "Log");
        // Starting the client to send logs happens only after the event logs were saved without
        // error.
        string err = await Task.Run(() => WindowsEventLogs.SaveTo(logDir, summary));
        if (err == null)
          err = AdvancedWindow.StartSendLogs(exePath);
        // The window may have closed during the await. Returning here keeps the code away from its
        // controls.
        if (this.m_Closed)
          return;
        AdvancedWindow.SetButtonEnabled(this.SendLogsButton, true);
        if (err != null)
        {
          AdvancedWindow.ShowLogsStatus(this.SendLogsStatusText, null);
          MessageWindow.ShowMessage(this, "Not sent", err);
        }
        else
          AdvancedWindow.ShowLogsStatus(this.SendLogsStatusText, "The game is sending the logs and will close by itself.");
      }
    }

    /// <summary>
    /// Starts the client's log upload without collecting Windows event logs first.
    /// </summary>
    private void SendGameLogs_Click(object sender, RoutedEventArgs e)
    {
      string exeFullPath = GameInstall.GetExeFullPath();
      if (!File.Exists(exeFullPath))
      {
        MessageWindow.ShowMessage(this, "Not sent", "The game client (Main.exe) was not found.");
      }
      else
      {
        string err = AdvancedWindow.StartSendLogs(exeFullPath);
        if (err != null)
        {
          AdvancedWindow.ShowLogsStatus(this.SendGameLogsStatusText, null);
          MessageWindow.ShowMessage(this, "Not sent", err);
        }
        else
          AdvancedWindow.ShowLogsStatus(this.SendGameLogsStatusText, "The game is sending its logs and will close by itself.");
      }
    }

    /// <summary>
    /// Returns null on success or an error message. The process handle is disposed at once, without
    /// waiting for the client. The null-conditional is there because Process.Start can return null.
    /// </summary>
    private static string StartSendLogs(string exePath)
    {
      try
      {
        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(exePath, "Updater -sendlogs");
        psi.WorkingDirectory = GameInstall.Folder;
        System.Diagnostics.Process.Start(psi)?.Dispose();
        return null;
      }
      catch (Exception ex)
      {
        return "Couldn't start the game client: " + ex.Message;
      }
    }

    /// <summary>
    /// Null or empty text clears the status line and hides it.
    /// </summary>
    private static void ShowLogsStatus(TextBlock status, string text)
    {
      status.Text = text ?? "";
      status.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// Set only after the repair dialog returns true, just before the window closes.
    /// </summary>
    public bool ReinstallRequested { get; private set; }

    private void Reinstall_Click(object sender, RoutedEventArgs e)
    {
      // Without a main window instance, the click does nothing.
      MainWindow formInstance = MainWindow._FormInstance;
      if (formInstance == null)
        return;
      if (formInstance.IsUpdating)
      {
        MessageWindow.ShowMessage(this, "Reinstall", "The launcher is updating the game right now. Try again when the update is over.");
      }
      else
      {
        // A null or false dialog result counts as declined.
        if (!new RepairWindow().ShowDialogBlocking(this).GetValueOrDefault())
          return;
        this.ReinstallRequested = true;
        this.closeAdvancedWindow();
      }
    }

    /// <summary>
    /// Strips the install folder, matched case-insensitively, with exactly one separator after it.
    /// For example, a folder C:\Game\ and the path C:\Game\Bin\Main.exe give Bin\Main.exe. Paths
    /// outside the folder come back unchanged.
    /// </summary>
    private static string GameRelativePath(string path)
    {
      string prefix = GameInstall.Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar.ToString();
      return !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : path.Substring(prefix.Length);
    }

    /// <summary>
    /// The report records what the window currently shows, such as row values, crash count and
    /// compatibility text, without reading the registry again. If the Windows version lookup fails,
    /// that line is left out.
    /// </summary>
    private string ReportSummary(string exePath)
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append("Windows event logs saved by the launcher (Advanced > Windows) at ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
      stringBuilder.Append("Client: ").Append(AdvancedWindow.GameRelativePath(exePath)).Append(' ').Append(this.clientVersion ?? "(version unknown)").Append('\n');
      try
      {
        stringBuilder.Append("Windows: ").Append(WindowsEventLogs.WindowsVersion()).Append('\n');
      }
      catch (Exception)
      {
      }
      foreach (SettingRow settingRow in this.settingRows)
      {
        // A checkbox reports on or off. A combo box reports its selected item as displayed.
        string value = settingRow.Toggle != null ? (settingRow.Toggle.IsChecked.GetValueOrDefault() ? "on" : "off") : settingRow.List.SelectedItem;
        stringBuilder.Append(settingRow.Setting.Title).Append(' ').Append(value).Append('\n');
      }
      stringBuilder.Append("Crash count: ").Append(this.CrashCountText.Text).Append('\n');
      stringBuilder.Append("TDR timeout: ").Append(this.tdrStored.HasValue ? this.tdrStored.Value + " s" : "2 s (default)").Append(WindowsTweaks.TdrRestartPending ? ", restart pending" : "").Append('\n');
      if (this.pageFile != null)
        stringBuilder.Append("Page file: ").Append(AdvancedWindow.FormatGb(this.pageFile.CurrentMb)).Append(this.pageFile.SystemManaged ? " (auto)" : "").Append(this.pageFile.ConfiguredMaxMb > 0L ? ", set to " + AdvancedWindow.FormatGb(this.pageFile.ConfiguredMaxMb) + " on " + this.pageFile.Drive : "").Append(", RAM ").Append(this.pageFile.RamGb).Append(" GB\n");
      stringBuilder.Append("Compatibility flags: ").Append(this.CompatStatusText.Text).Append('\n');
      if (this.CompatWarning.IsVisible)
        stringBuilder.Append(this.CompatWarningText.Text).Append('\n');
      stringBuilder.Append("Last crash: ").Append(this.LastCrashText.Text).Append('\n');
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Uses the same 0.45 dimming as disabled setting rows.
    /// </summary>
    private static void SetButtonEnabled(ImageStateButton button, bool enabled)
    {
      button.IsEnabled = enabled;
      button.Opacity = enabled ? 1.0 : 0.45;
    }

    private static int Clamp(int value, int min, int max)
    {
      return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Below 10 GB one optional decimal is kept; from 10 GB up the value is whole. For example,
    /// 1536 MB gives "1.5 GB", 2048 MB gives "2 GB" and 15360 MB gives "15 GB".
    /// </summary>
    private static string FormatGb(long megabytes)
    {
      double gigabytes = megabytes / 1024.0;
      return gigabytes.ToString(gigabytes < 10.0 ? "0.#" : "0", CultureInfo.InvariantCulture) + " GB";
    }

    private void closeAdvancedWindow()
    {
      this.CloseWithFade();
    }

    private void Close_PreviewMouseLeftButtonUp(object sender, RoutedEventArgs e)
    {
      this.closeAdvancedWindow();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      this.closeAdvancedWindow();
    }

    /// <summary>
    /// Writes only rows the user changed, skipping per-version rows when there is no client
    /// version. A failure keeps the window open, and rows written before it stay written.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        foreach (SettingRow settingRow in this.settingRows)
        {
          if (settingRow.Changed && (settingRow.Setting.Scope != GameValueScope.PerVersion || this.clientVersion != null))
            GameRegistry.WriteDword(settingRow.Setting, this.clientVersion, settingRow.Value);
        }
      }
      catch (Exception ex)
      {
        MessageWindow.ShowMessage(this, "Not saved", ex.Message);
        return;
      }
      this.closeAdvancedWindow();
    }

    /// <summary>
    /// Each row has exactly one of Toggle or List set, depending on whether its setting has
    /// Choices.
    /// </summary>
    private sealed class SettingRow
    {
      public GameSetting Setting;
      public CheckBox Toggle;
      public RoundedComboBox List;
      public bool Changed;

      /// <summary>
      /// A checkbox gives 1 or 0. A combo box gives the value of its selected choice, and no
      /// selection (index -1) maps to the first choice.
      /// </summary>
      public int Value
      {
        get
        {
          return this.Toggle != null ? (this.Toggle.IsChecked.GetValueOrDefault() ? 1 : 0) : this.Setting.Choices[Math.Max(0, this.List.SelectedItemIndex)].Value;
        }
      }
    }
  }
}
