using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Net;
using System.Runtime.InteropServices;
using Launcher.Controls;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using System;
using Microsoft.Win32;

namespace Launcher
{
	public partial class SettingsWindow : LauncherWindow
	{
		// Number of tunnels that have both a name and an address (index => tunnel)
		private int tunnelCount = 0;
		// Tunnel ping - cancel the old scan.
		private CancellationTokenSource tunnelPingCts;
		// Ping probes for each server; the average response time is shown
		private const int TunnelPingAttempts = 5;
		// Delay between two probes to the same server
		private const int TunnelPingInterval_ms = 250;
		// The delays at starting the pings for different servers so that they aren't all released at the same moment
		private const int TunnelPingStagger_ms = 50;

		// Display names of the game interfaces and the values stored in the registry.
		private static readonly Dictionary<string, int> interfaceTypes = new Dictionary<string, int>() {
			{ "Season 6", 1 },
			{ "xMU (BETA)", 2 }
		};

		private static readonly Dictionary<string, string> architectureTypes = new Dictionary<string, string>() {
			{ "32-bit (x86)", "X86" },
			{ "64-bit (x64)", "X64" }
		};

		// One architecture means a universal game client (e.g. a macOS universal app).
		private const string UniversalArchitecture = "Universal";
		// Mesa graphics modes are offered only on Windows.
		private const string MesaGraphicsPrefix = "Mesa 3D";

		public SettingsWindow() : base()
		{
			InitializeComponent();
			InitLauncherWindow(MainCanvas);

			// A tunnel counts only when both lists hold an entry at its index; extra names or
			// addresses beyond the shorter list are never pinged.
			tunnelCount = Math.Min(Properties.Settings.Default.Tunnels.Count, Properties.Settings.Default.TunnelAddresses.Count);

			// The architecture list shows one client on macOS - make the help text say it
			if (!OS.IsWindows)
				ArchitectureHelp.Text = "Which game client the launcher starts.\n"
					+ "On this system there is one game client. On a Mac it is a universal app: it runs natively on both Apple Silicon and Intel processors.";
		}

		// Pings all tunnel servers in the background. At first the list shows the plain server names,
		// afterwards the response time appears next to each one that responds.
		private void StartTunnelsPing()
		{
			// Cancelling the previous source makes every running probe loop of the old scan stop
			// at its next token check.
			if (tunnelPingCts != null)
				tunnelPingCts.Cancel();
			tunnelPingCts = new CancellationTokenSource();
			for (int i = 0; i < tunnelCount; i++)
			{
				string host = Properties.Settings.Default.TunnelAddresses[i];
				// Not awaited: each server is pinged on its own and the loop returns at once; any
				// exception ends inside the method's catch.
				PingTunnelAsync(i, host, tunnelPingCts.Token);
			}
		}

		// One servers repeated ping. Finally the average response time will be shown in the list next to the servers name.
		private async Task PingTunnelAsync(int tunnelIndex, string host, CancellationToken ct)
		{
			try
			{
				int port = Properties.Settings.Default.PingPort;
				int timeout = Properties.Settings.Default.TunnelPingTimeout_ms;

				// Stagger the starts of the different pings slightly so they are not all fired at the same time.
				if (tunnelIndex > 0)
					await Task.Delay(tunnelIndex * TunnelPingStagger_ms).ConfigureAwait(false);
				if (ct.IsCancellationRequested)
					return;

				// DNS resolution done once, then the repeated probes go direct to the IP address.
				IPAddress address = null;
				try { address = await TcpPing.ResolveAsync(host).ConfigureAwait(false); }
				catch (Exception) { }
				if (ct.IsCancellationRequested)
					return;

				// A failed or thrown lookup leaves the address null, which is shown like an
				// unreachable server.
				if (address == null)
				{
					ShowTunnelPing(tunnelIndex, "timeout", ct);
					return;
				}

				int replies = 0;
				long totalTime = 0;
				for (int attempt = 0; attempt < TunnelPingAttempts; attempt++)
				{
					if (attempt > 0)
						await Task.Delay(TunnelPingInterval_ms).ConfigureAwait(false);
					if (ct.IsCancellationRequested)
						return;

					TcpPingReply reply = await TcpPing.SendAsync(address, port, timeout, ct).ConfigureAwait(false);
					if (ct.IsCancellationRequested)
						return;

					if (reply.Success)
					{
						replies++;
						totalTime += reply.RoundtripTime;
					}

					// The running average is shown after every probe, so the text improves while
					// probes arrive. Example: replies of 40, 45 and 52 ms give 137 / 3 = 45.67,
					// shown as "46 ms". Failed probes don't count toward the average; "timeout"
					// stays only while none has succeeded.
					string text = replies > 0 ? Math.Round((double)totalTime / replies, MidpointRounding.AwayFromZero).ToString() + " ms" : "timeout";
					ShowTunnelPing(tunnelIndex, text, ct);
				}
			}
			catch (Exception) { }
		}

		// The result appear to the list item corresponding to the tunnel.
		private void ShowTunnelPing(int tunnelIndex, string text, CancellationToken ct)
		{
			Avalonia.Threading.Dispatcher.UIThread.Post(() => {
				// The post runs later on the UI thread, so the token is checked again here: a
				// result from a cancelled scan must not overwrite the text of a newer scan.
				if (ct.IsCancellationRequested || tunnelIndex >= tunnelCount || tunnelIndex >= TunnelsBox.Items.Count)
					return;
				string serverName = Properties.Settings.Default.Tunnels[tunnelIndex];
				TunnelsBox.SetItemText(tunnelIndex, serverName + " (" + text + ")");
			});
		}

		// When closing the window, the pings are stopped - we don't want to update the window if it is already closed.
		protected override void OnClosed(EventArgs e)
		{
			// Stops the running scan so no result is posted to a closed window.
			if (tunnelPingCts != null)
				tunnelPingCts.Cancel();
			base.OnClosed(e);
		}

		public void closeOptionWindow()
		{
			CloseWithFade();
		}

		public void Close_PreviewMouseLeftButtonUp(object sender, RoutedEventArgs e)
		{
			closeOptionWindow();
		}

		public void Cancel_Click(object sender, RoutedEventArgs e)
		{
			closeOptionWindow();
		}

		private void SaveRegistryConfigs()
		{
			try
			{
				// The resolution is stored as its index in the list, not its text; the load turns
				// it back through the settings list, so the order of that list must stay the same.
				GameRegistry.WriteDword("Resolution", Resolution.Items.IndexOf(Resolution.SelectedItem));
				GameRegistry.WriteString("Graphics", GraphicsBox.SelectedItem);
				GameRegistry.WriteString("GraphicLevel", GraphicLevelsBox.SelectedItem);
				// Throws KeyNotFoundException when nothing is selected; the catch below shows its
				// message.
				GameRegistry.WriteDword("Interface", interfaceTypes[InterfaceBox.SelectedItem]);
				// Only the Windows launcher has an architecture selection - the macOS client is the universal one.
				if (OS.IsWindows)
					GameRegistry.WriteString("Architecture", architectureTypes[ArchitectureBox.SelectedItem]);
				// Uses the selected index in both lists, so the tunnel name and address written
				// are always from the same entry.
				GameRegistry.WriteString("Tunnel", Properties.Settings.Default.Tunnels[TunnelsBox.SelectedItemIndex]);
				GameRegistry.WriteString("TunnelAddress", Properties.Settings.Default.TunnelAddresses[TunnelsBox.SelectedItemIndex]);
				GameRegistry.WriteString("TunnelType", TunnelTypesBox.SelectedItem);
				GameRegistry.WriteString("CustomSshHost", customSshHost);
				GameRegistry.WriteDword("CustomSshPort", customSshPort);
				GameRegistry.WriteString("CustomSshUser", customSshUser);
				GameRegistry.WriteString("CustomSshPassword", customSshPassword);
				GameRegistry.WriteString("CustomSocks5Host", customSocks5Host);
				// This value name starts lowercase while the load reads "CustomSocks5Port"; the
				// two keys differ only in case.
				GameRegistry.WriteDword("customSocks5Port", customSocks5Port);
				GameRegistry.WriteString("CustomHttpsHost", customHttpsHost);
				GameRegistry.WriteDword("CustomHttpsPort", customHttpsPort);
				GameRegistry.WriteString("CustomHttpsUser", customHttpsUser);
				GameRegistry.WriteString("CustomHttpsPassword", customHttpsPassword);

			} catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		private void LoadRegistryConfigs()
		{
			try
			{

				// Cache the username and passwords
				string customSshHostRead = GameRegistry.ReadText("CustomSshHost");
				if (null != customSshHostRead)
					customSshHost = customSshHostRead;

				string customSshPortRead = GameRegistry.ReadText("CustomSshPort");
				if (null != customSshPortRead)
					customSshPort = int.Parse(customSshPortRead);

				string customSshUserRead = GameRegistry.ReadText("CustomSshUser");
				if (null != customSshUserRead)
					customSshUser = customSshUserRead;

				string customSshPasswordRead = GameRegistry.ReadText("CustomSshPassword");
				if (null != customSshPasswordRead)
					customSshPassword = customSshPasswordRead;

				string customHttpsHostRead = GameRegistry.ReadText("CustomHttpsHost");
				if (null != customHttpsHostRead)
					customHttpsHost = customHttpsHostRead;

				string customHttpsPortRead = GameRegistry.ReadText("CustomHttpsPort");
				if (null != customHttpsPortRead)
					customHttpsPort = int.Parse(customHttpsPortRead);

				string customHttpsUserRead = GameRegistry.ReadText("CustomHttpsUser");
				if (null != customHttpsUserRead)
					customHttpsUser = customHttpsUserRead;

				string customHttpsPasswordRead = GameRegistry.ReadText("CustomHttpsPassword");
				if (null != customHttpsPasswordRead)
					customHttpsPassword = customHttpsPasswordRead;

				string customSocks5HostRead = GameRegistry.ReadText("CustomSocks5Host");
				if (null != customSocks5HostRead)
					customSocks5Host = customSocks5HostRead;

				string customSocks5PortRead = GameRegistry.ReadText("CustomSocks5Port");
				if (null != customSocks5PortRead)
					customSocks5Port = int.Parse(customSocks5PortRead);

				string resolution = GameRegistry.ReadText("Resolution");
				if (null != resolution && int.Parse(resolution) >= 0)
					Resolution.SelectedItem = Properties.Settings.Default.Resolutions[int.Parse(resolution)];

				string graphics = GameRegistry.ReadText("Graphics");
				if (null != graphics)
					GraphicsBox.SelectedItem = graphics;

				string tunnelType = GameRegistry.ReadText("TunnelType");
				TunnelTypesBox.SelectedItem = tunnelType != null ? tunnelType : Properties.Settings.Default.TunnelTypeDefault;

				string graphicLevel = GameRegistry.ReadText("GraphicLevel");
				GraphicLevelsBox.SelectedItem = graphicLevel != null ? graphicLevel : Properties.Settings.Default.GraphicsLevelDefault;

				string gameInterface = GameRegistry.ReadText("Interface");
				if (null != gameInterface)
				{
					int game = int.Parse(gameInterface);
					// An interface number with no matching entry leaves the name empty, so the
					// current selection is kept.
					string interfaceName = "";
					foreach (var entry in interfaceTypes) {
						if (entry.Value == game)
						{
							interfaceName = entry.Key;
							break;
						}
					}
					if (interfaceName.Length > 0)
						InterfaceBox.SelectedItem = interfaceName;
				}

				if (OS.IsWindows)
				{
					string gameArchitecture = GameRegistry.ReadText("Architecture");
					if (null == gameArchitecture)
						gameArchitecture = RuntimeInformation.OSArchitecture.ToString();
					string architectureName = "";
					foreach (var entry in architectureTypes)
					{
						if (entry.Value == gameArchitecture)
						{
							architectureName = entry.Key;
							break;
						}
					}
					if (architectureName.Length > 0)
						ArchitectureBox.SelectedItem = architectureName;					
				}

				string tunnel = GameRegistry.ReadText("Tunnel");
				if (null != tunnel)
					TunnelsBox.SelectedItem = tunnel;
			}

			catch (Exception ex)
			{
			}
		}

		private StringCollection tunnelsList = new StringCollection();
		private string customSshHost = "";
		private int customSshPort = 22;
		private string customSshUser = "";
		private string customSshPassword = "";
		private string customSocks5Host = "";
		private int customSocks5Port = 1080;
		private string customHttpsHost = "";
		private int customHttpsPort = 443;
		private string customHttpsUser = "";
		private string customHttpsPassword = "";

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				foreach (string resolution in Properties.Settings.Default.Resolutions)
					Resolution.Items.Add(resolution);
				Resolution.RefreshItems();

				foreach (string graphics in Properties.Settings.Default.Graphics)
					// Mesa is offered only on Windows.
					if (OS.IsWindows || !graphics.StartsWith(MesaGraphicsPrefix, StringComparison.Ordinal))
						GraphicsBox.Items.Add(graphics);

				GraphicsBox.RefreshItems();

				foreach (string graphicLevel in Properties.Settings.Default.GraphicLevels)
					GraphicLevelsBox.Items.Add(graphicLevel);
				GraphicLevelsBox.RefreshItems();

				// Game interface
				foreach (string gameInterface in interfaceTypes.Keys)
					InterfaceBox.Items.Add(gameInterface);
				InterfaceBox.RefreshItems();

				// The architecture choice (32/64 bit) exists only on Windows, The macOS client is universal.
				if (OS.IsWindows)
				{
					// Add architectures
					foreach (string architecture in architectureTypes.Keys)
						ArchitectureBox.Items.Add(architecture);
				}
				else
					ArchitectureBox.Items.Add(UniversalArchitecture);
				ArchitectureBox.RefreshItems();

				TunnelsBox.Items.Clear();
				tunnelsList.Clear();
				foreach (string tunnel in Properties.Settings.Default.Tunnels)
				{
					TunnelsBox.Items.Add(tunnel);
					tunnelsList.Add(tunnel);
				}
				TunnelsBox.RefreshItems();

				foreach (string tunnelType in Properties.Settings.Default.TunnelTypes)
					TunnelTypesBox.Items.Add(tunnelType);
				TunnelTypesBox.RefreshItems();

				// Items must be filled before the stored values are selected, or those selections
				// can't find their items.
				LoadRegistryConfigs();

				// Start the pings to the tunnel servers
				StartTunnelsPing();

				// Subscribed after the load so selecting the stored tunnel type doesn't open the
				// custom proxy dialog.
				TunnelTypesBox.SelectionChanged += TunnelTypesBox_SelectionChanged;
			} catch (Exception ex)
			{
			}
		}

		private void TunnelTypesBox_SelectionChanged(object sender, Launcher.Controls.SelectionChangedEventArgs e)
		{
			// Option "Custom SSH" selected - open the server address & password window
			if (e.NewItem == "Custom SSH")
			{
				SshWindow sshWindow = new SshWindow();

				sshWindow.HostBox.Text = customSshHost;
				sshWindow.PortBox.Text = customSshPort.ToString();

				sshWindow.UserBox.Text = customSshUser;
					
				sshWindow.PasswordBox.Text = customSshPassword;

				// Shows a modal dialog. Var saveClicked will be true, if we push the "Save" button.
				var saveClicked = sshWindow.ShowDialogBlocking(this);
				if (saveClicked == true)
				{
					// Update customSsh Variables
					customSshHost = sshWindow.HostBox.Text ?? "";
					try
					{
						// A port that isn't a number keeps the previous port; the other fields are
						// still saved.
						customSshPort = int.Parse(sshWindow.PortBox.Text);
					}
					catch { }

					customSshUser = sshWindow.UserBox.Text ?? "";
					customSshPassword = sshWindow.PasswordBox.Text ?? "";
				} else
				{
					// If we cancel the option window, set the selection back to the previous option
					TunnelTypesBox.SelectedItem = e.OldItem;
				}
			} else if (e.NewItem == "Custom HTTPS")
			{
				// Same as Custom SSH
				HttpsWindow httpsWindow = new HttpsWindow();

				httpsWindow.HostBox.Text = customHttpsHost;
				httpsWindow.PortBox.Text = customHttpsPort.ToString();
				httpsWindow.UserBox.Text = customHttpsUser;
				httpsWindow.PasswordBox.Text = customHttpsPassword;

				var saveClicked = httpsWindow.ShowDialogBlocking(this);
				if (saveClicked == true)
				{
					customHttpsHost = httpsWindow.HostBox.Text ?? "";
					try
					{
						customHttpsPort = int.Parse(httpsWindow.PortBox.Text);
					}
					catch { }

					customHttpsUser = httpsWindow.UserBox.Text ?? "";
					customHttpsPassword = httpsWindow.PasswordBox.Text ?? "";
				} else
				{
					TunnelTypesBox.SelectedItem = e.OldItem;
				}
			} else if (e.NewItem == "Custom SOCKS5" )
			{
				Socks5Window socks5Window = new Socks5Window();

				socks5Window.HostBox.Text = customSocks5Host;
				socks5Window.PortBox.Text = customSocks5Port.ToString();

				var saveClicked = socks5Window.ShowDialogBlocking(this);
				if (saveClicked == true)
				{
					customSocks5Host = socks5Window.HostBox.Text ?? "";
					try
					{
						customSocks5Port = int.Parse(socks5Window.PortBox.Text);
					}
					catch { }
				} else
				{
					TunnelTypesBox.SelectedItem = e.OldItem;
				}
			}
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			SaveRegistryConfigs();
			closeOptionWindow();
		}

		private void Advanced_Click(object sender, RoutedEventArgs e)
		{
			// "Advanced" dialog
			AdvancedWindow advancedWindow = new AdvancedWindow();
			advancedWindow.ShowDialogBlocking(this);

			// The reinstall option was used - close the settings and start re installing the game files
			if (advancedWindow.ReinstallRequested)
			{
				closeOptionWindow();
				// Closed first, then the reinstall starts on the main window; nothing happens if
				// that instance is null.
				MainWindow._FormInstance?.StartReinstall();
			}
			// The game mode or Mesa changed in the advanced window. Reload the values we just changed so saving here does not save the old values.
			else if (advancedWindow.GraphicsChanged)
				ReloadGraphicsConfigs();
		}

		// Load the game mode and Mesa values back to settings window after
		// the advanced window has changed them.
		private void ReloadGraphicsConfigs()
		{
			try
			{
				string graphics = GameRegistry.ReadText("Graphics");
				if (null != graphics)
					GraphicsBox.SelectedItem = graphics;

				string graphicLevel = GameRegistry.ReadText("GraphicLevel");
				if (null != graphicLevel)
					GraphicLevelsBox.SelectedItem = graphicLevel;
			}
			catch (Exception ex)
			{ }
		}
    }
}
