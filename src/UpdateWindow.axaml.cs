namespace Launcher;

/// <summary>Tells that the launcher took a new version of itself and restarts on it.</summary>
public partial class UpdateWindow : LauncherWindow
{
    public UpdateWindow(int files)
    {
        InitializeComponent();
        InitLauncherWindow(MainCanvas);
        MessageText.Text = "The launcher downloaded " + files + " updated file(s) and restarts on the new version now.";
    }
}
