/*
 * Small dialog built on the launcher's fading window: the close button only fades it out and
 * leaves DialogResult unset, while Cancel and Save first record false or true so the caller can
 * tell which was pressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Launcher.Controls;

namespace Launcher
{
	public partial class HttpsWindow : LauncherWindow
	{
		public HttpsWindow()
		{
			this.InitializeComponent();
			InitLauncherWindow(MainCanvas);
		}

		public void closeOptionWindow()
		{
			CloseWithFade();
		}

		public void Close_PreviewMouseLeftButtonUp(object? sender, RoutedEventArgs e)
		{
			closeOptionWindow();
		}

		public void Cancel_Click(object? sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			closeOptionWindow();
		}

		private void Save_Click(object? sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			closeOptionWindow();
		}
	}
}
