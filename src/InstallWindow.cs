/*
 * Lets the user choose an install folder and download options, prefilled from the values passed
 * in, and returns the choice through Options and DialogResult. Install_Click runs the typed path
 * through CheckFolder. On rejection it shows the reason in ErrorText and stays open; otherwise it
 * builds Options and fades out. Cancel and the close button leave Options null. Browse starts the
 * platform folder picker at the deepest existing part of the typed path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Launcher.Controls;
using System;
using System.IO;

namespace Launcher
{
	public partial class InstallWindow : LauncherWindow
	{
		public InstallWindow() : this(GameInstall.DefaultInstallFolder(), new GameDownloadOptions())
		{
		}

		public InstallWindow(string folder, GameDownloadOptions options)
		{
			this.InitializeComponent();
			InitLauncherWindow(MainCanvas);
			FolderBox.Text = folder;
			ParallelDownloadsCheck.IsChecked = options.ParallelDownloads;
			// When hidden, the box keeps its prefilled value, which Install_Click still reads
			// back.
			ParallelDownloadsCheck.IsVisible = MiniUpdate.ParallelDownloadSlots > 1;
			VcRedistCheck.Content = $"Install Visual C++ Redistributable ({(Environment.Is64BitOperatingSystem ? "x86, x64" : "x86")})";
			VcRedistCheck.IsChecked = options.InstallVcRedist;
			LauncherShortcutCheck.IsChecked = options.LauncherShortcut;
			GameShortcutCheck.Content = $"Create a desktop shortcut for fenreVik{(Environment.Is64BitOperatingSystem ? " x64" : " x86")}";
			GameShortcutCheck.IsChecked = options.GameShortcut;
		}

		/// <summary>Install destination and options chosen by the user.</summary>
		public GameDownloadOptions Options { get; private set; }

		public void Close_PreviewMouseLeftButtonUp(object? sender, RoutedEventArgs e)
		{
			CloseWithFade();
		}

		private void Cancel_Click(object? sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			CloseWithFade();
		}

		private void Install_Click(object? sender, RoutedEventArgs e)
		{
			string problem;
			string folder = CheckFolder(FolderBox.Text, out problem);
			if (folder == null)
			{
				ErrorText.Text = problem;
				return;
			}

			Options = new GameDownloadOptions
			{
				Folder = folder,
				ParallelDownloads = ParallelDownloadsCheck.IsChecked ?? false,
				InstallVcRedist = VcRedistCheck.IsChecked ?? false,
				LauncherShortcut = LauncherShortcutCheck.IsChecked ?? false,
				GameShortcut = GameShortcutCheck.IsChecked ?? false,
			};
			this.DialogResult = true;
			CloseWithFade();
		}

		private async void Browse_Click(object? sender, RoutedEventArgs e)
		{
			try
			{
				var picker = new FolderPickerOpenOptions
				{
					Title = "Choose the install folder",
					AllowMultiple = false,
				};
				// A null here leaves the picker at its default start location.
				string current = ExistingFolder(FolderBox.Text);
				if (current != null)
				{
					picker.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(current);
				}
				var result = await StorageProvider.OpenFolderPickerAsync(picker);
				if (result == null || result.Count == 0)
				{
					return;
				}
				string folder = result[0].TryGetLocalPath();
				if (string.IsNullOrEmpty(folder))
				{
					return;
				}

				// The game goes into its own subfolder of the chosen folder.
				string defaultName = GameInstall.DefaultInstallFolderName();
				// Trailing separators are trimmed before comparing; picking C:\Games gives
				// C:\Games plus the default folder name, while picking a folder already bearing
				// that name keeps it as is.
				if (!string.Equals(Path.GetFileName(folder.TrimEnd('\\', '/')), defaultName,
						StringComparison.OrdinalIgnoreCase))
				{
					folder = Path.Combine(folder, defaultName);
				}
				FolderBox.Text = folder;
				ErrorText.Text = "";
			}
			catch (Exception ex)
			{
				Log.Write("InstallWindow.Browse: " + ex.Message);
			}
		}

		/// <summary>Deepest part of an absolute path that already exists as a folder.</summary>
		private static string ExistingFolder(string path)
		{
			string problem;
			string full = CheckFolder(path, out problem);
			// Walks up one level at a time, e.g. D:\Games\New becomes D:\Games; it stops at the
			// drive root at the latest, which CheckFolder has found to exist.
			while (full != null && !Directory.Exists(full))
			{
				full = Path.GetDirectoryName(full.TrimEnd('\\', '/'));
			}
			return full;
		}

		/// <summary>
		/// Validates the typed install destination. Returns the full path, or null and the
		/// reason it cannot be used. The path must be absolute and its drive must already
		/// exist.
		/// </summary>
		internal static string CheckFolder(string text, out string problem)
		{
			problem = null;
			// Null counts as empty, and surrounding spaces and quotes are removed, so a pasted
			// quoted path is accepted.
			string path = (text ?? "").Trim().Trim('"').Trim();
			if (path.Length == 0)
			{
				problem = "Choose the install folder";
				return null;
			}

			// Only drive-letter paths such as D:\Games pass; relative paths, D:Games and UNC paths
			// are rejected.
			bool absolute = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' &&
					(path[2] == '\\' || path[2] == '/');
			// The character search starts at index 2 so the drive colon passes while any later
			// colon is refused.
			if (!absolute || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
					path.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }, 2) >= 0)
			{
				problem = "Enter the full path of the folder, for example " + GameInstall.DefaultInstallFolder();
				return null;
			}

			string full;
			try
			{
				full = Path.GetFullPath(path);
			}
			catch (Exception)
			{
				problem = "The folder path is not valid";
				return null;
			}

			string root = Path.GetPathRoot(full);
			// Trimming separators on both sides rejects D:\ as well as paths such as D:\Games\..
			// that normalise to the root.
			if (string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
			{
				problem = "Choose a folder, not the whole drive " + root;
				return null;
			}
			// An unmounted drive letter fails here.
			if (!Directory.Exists(root))
			{
				problem = "Drive " + root.TrimEnd('\\') + " is not available";
				return null;
			}

			return full;
		}
	}
}
