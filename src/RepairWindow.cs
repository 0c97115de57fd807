/*
 * Confirmation dialog for a reinstall. The two buttons set DialogResult to true or false before
 * fading the window out, while the close handler fades it out without touching DialogResult. Once
 * the grid has loaded, the dialog counts running game copies in the background and shows that
 * count in a group box, which stays hidden when none are running.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using FlatGroupBox = Launcher.Controls.FlatGroupBox;

namespace Launcher;

/// <summary>
/// Dialog that confirms or cancels a reinstall and shows how many copies of
/// the game are running.
/// </summary>
public partial class RepairWindow : LauncherWindow
{
    /// <summary>
    /// Counts the running copies of the game.
    /// </summary>
    public static Task<int> CountRunningCopiesAsync() => MiniUpdate.CountRunningCopiesAsync();

    public RepairWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so that MainCanvas already exists when it is handed to
        // the base window setup.
        InitLauncherWindow(MainCanvas);
    }

    public void closeOptionWindow()
    {
        CloseWithFade();
    }

    public void Close_PreviewMouseLeftButtonUp(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        closeOptionWindow();
    }

    private void Reinstall_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // DialogResult is set before the fade starts, so the choice is already in place when the
        // window closes.
        DialogResult = true;
        closeOptionWindow();
    }

    private void Cansel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        DialogResult = false;
        closeOptionWindow();
    }

    private void Grid_Loaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            var task = CountRunningCopiesAsync();
            // The continuation does not run on the UI thread, so the header and visibility changes
            // are posted to the Avalonia dispatcher; a count of 3 gives the header "Running
            // Instances: 3" and a visible box.
            task.ContinueWith(t =>
            {
                int count = t.Result;
                Dispatcher.UIThread.Post(() =>
                {
                    RunningInstancesGroupBox.Header = "Running Instances: " + count;
                    RunningInstancesGroupBox.IsVisible = count != 0;
                });
            });
        }
        catch (Exception)
        {
            //just dont show number
        }
    }
}
