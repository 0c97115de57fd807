using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Animation;
using System;

namespace Launcher
{
	/// <summary>
	/// Base of the launcher windows: the shared fade-in/fade-out behaviour and
	/// point-to-drag through the platform move drag (<see cref="Avalonia.Controls.Window.BeginMoveDrag"/>).
	/// </summary>
	public class LauncherWindow : Window
	{
		const int FadeDuration_ms = 800;
		private Control fadeRoot;
		private bool fadingOut;

		/// <summary>Set before closing to tell the caller what the window was used for.</summary>
		public bool? DialogResult { get; set; }

		/// <summary>Call from the derived constructor after InitializeComponent.</summary>
		protected void InitLauncherWindow(Control fadeRoot)
		{
			string name = GetType().Name;

			Log.Write("Window " + name + " created");
			this.Opened += (sender, e) => Log.Write("Window " + name + " opened: " + DescribeSize());
			this.Closed += (sender, e) => Log.Write("Window " + name + " closed");
			this.fadeRoot = fadeRoot;
			RenderOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);
			TransparentWindow.Attach(this);
			this.PointerPressed += Window_PointerPressed;
			UiAnimation.Fade(fadeRoot, 0, 1, FadeDuration_ms, null);
		}

		private string DescribeSize()
		{
			string value = ((int)ClientSize.Width) + "x" + ((int)ClientSize.Height) +
					" at " + ((int)Math.Round(RenderScaling * 100)) + "%";
			var screen = Screens?.ScreenFromVisual(this);
			if (screen != null)
			{
				value += ", screen work area " + screen.WorkingArea.Width + "x" + screen.WorkingArea.Height +
						" px at " + ((int)Math.Round(screen.Scaling * 100)) + "%";
			}
			return value;
		}

		private void Window_PointerPressed(object sender, PointerPressedEventArgs e)
		{
			// Only the left button starts a move; right-click and middle-click reach the controls
			// normally.
			if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			{
				return;
			}
			// OnDragFinished always runs after OnDragStarted, even when BeginMoveDrag throws.
			OnDragStarted();
			try
			{
				// Best effort: a move drag must never take the launcher down.
				BeginMoveDrag(e);
			}
			catch (Exception)
			{
				return;
			}
			finally
			{
				OnDragFinished();
			}
		}

		/// <summary>Called before the point-to-drag move starts; override to pause work.</summary>
		protected virtual void OnDragStarted()
		{
		}

		/// <summary>Called after the point-to-drag move ends; override to resume work.</summary>
		protected virtual void OnDragFinished()
		{
		}

		/// <summary>Fades the window out and closes it.</summary>
		protected void CloseWithFade()
		{
			FadeOut(new Action(Close));
		}

		/// <summary>Fades the window out, then runs the action.</summary>
		protected void FadeOut(Action completed)
		{
			// Repeated close requests during a fade are ignored, so Close runs once and the fade
			// is not restarted.
			if (fadingOut)
			{
				return;
			}
			fadingOut = true;
			UiAnimation.Fade(fadeRoot, 1, 0, FadeDuration_ms, completed);
		}

		/// <summary>
		/// Shows the window, as a dialog of the owner when the owner is visible,
		/// and waits until it is closed. Returns DialogResult.
		/// </summary>
		public bool? ShowDialogBlocking(Window owner)
		{
			var frame = new DispatcherFrame();
			// Subscribed before showing, so a window that closes immediately still ends the frame.
			this.Closed += (sender, e) => frame.Continue = false;
			if (owner != null && owner.IsVisible)
			{
				this.ShowDialog(owner);
			}
			else
			{
				Show();
			}
			// Runs a nested message loop until Closed fires; the call returns only after the
			// window is gone.
			Dispatcher.UIThread.PushFrame(frame);
			return DialogResult;
		}

		protected override void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
		{
			base.OnClosing(e);
			// Hands activation back to the owner only when this window had focus, so closing a
			// background window does not steal focus.
			if (!e.Cancel && IsActive && Owner is Window owner)
			{
				owner.Activate();
			}
		}
	}
}
