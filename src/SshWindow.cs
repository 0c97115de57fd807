namespace Launcher
{
	/// <summary>
	/// Host, port, user and password of the custom SSH tunnel: the same form as the HTTPS proxy's,
	/// read by the settings window in the same way.
	/// </summary>
	public class SshWindow : HttpsWindow
	{
		public SshWindow()
		{
			TitleLabel.Text = "CUSTOM SSH TUNNEL";
		}
	}
}
