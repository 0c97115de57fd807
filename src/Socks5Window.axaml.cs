using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Launcher
{
	// Settings of the SOCKS5 proxy.
	public partial class Socks5Window : LauncherWindow
	{
		public Socks5Window() : base()
		{
			InitializeComponent();
			InitLauncherWindow(MainCanvas);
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
			// DialogResult = false so the user does not save changes (the settings window doesn't update)
			DialogResult = false;
			closeOptionWindow();
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			// True tells the settings window to take the host and port from this window.
			DialogResult = true;
			closeOptionWindow();
		}
	}
}
