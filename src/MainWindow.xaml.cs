/*
 * Drives a borderless window that shows the game's status, edits the saved game path, and calls
 * GamePaths to install or restore the menu files. RefreshStatus is the single place that re-reads
 * the process state, path and install state and sets every label and button enablement. It runs on
 * load, every 2.5 seconds from the timer, and after each path change, install or uninstall.
 * Actions log their outcome to the text box through Log.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SilverRL;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// While set, CommitPath returns early so that AutoPath's clearing of the box is not taken for
    /// a user edit.
    /// </summary>
    private bool _savingPath;

    public MainWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => RefreshStatus();
        Loaded += (_, _) => { RefreshStatus(); _timer.Start(); };
    }

    /// <summary>
    /// Lets the custom title area move the window, since the window has no system frame.
    /// </summary>
    private void Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void Browse(object sender, RoutedEventArgs e)
    {
        var pick = new OpenFolderDialog { Title = "Rocket League folder" };
        if (pick.ShowDialog(this) != true) return;
        PathBox.Text = pick.FolderName;
        CommitPath();
    }

    private void AutoPath(object sender, RoutedEventArgs e)
    {
        _savingPath = true;
        GamePaths.WriteCustomPath("");
        PathBox.Text = "";
        _savingPath = false;
        RefreshStatus();
        Log("Using automatic path.");
    }

    private void PathBoxChanged(object sender, TextChangedEventArgs e) =>
        PathHint.Visibility = PathBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void CommitPath(object sender, RoutedEventArgs e) => CommitPath();

    /// <summary>
    /// Saving is skipped when the text equals the stored path, which avoids rewrites and repeated
    /// log lines on every commit event. A cleared box still refreshes the status but logs nothing.
    /// </summary>
    private void CommitPath()
    {
        if (_savingPath) return;
        var input = PathBox.Text.Trim();
        if (input == GamePaths.ReadCustomPath()) return;
        GamePaths.WriteCustomPath(input);
        var valid = RefreshStatus();
        if (input.Length == 0) return;
        Log(valid ? "Path set." : "Custom path is not Rocket League.");
    }

    /// <summary>
    /// The button is disabled for the duration of the install and re-enabled by RefreshStatus
    /// according to the new state, whether the install succeeded or threw.
    /// </summary>
    private void Install(object sender, RoutedEventArgs e)
    {
        if (GamePaths.GameRunning()) { Log("Close the game first."); return; }
        var found = GamePaths.Locate();
        if (found.Invalid || found.Game is null)
        {
            Log(found.Invalid ? "Custom path is not Rocket League." : "Game not found.");
            return;
        }
        try
        {
            InstallButton.IsEnabled = false;
            GamePaths.Install(found.Game);
            Log("Done.");
        }
        catch (Exception error)
        {
            Log(error.Message);
        }
        RefreshStatus();
    }

    private void Uninstall(object sender, RoutedEventArgs e)
    {
        if (GamePaths.GameRunning()) { Log("Close the game first."); return; }
        // An invalid custom path gives a null Game from Locate, so the null check also covers that
        // case.
        var found = GamePaths.Locate();
        if (found.Game is null) { Log("Game not found."); return; }
        try
        {
            GamePaths.Restore(found.Game);
            Log("Uninstalled.");
        }
        catch (Exception error)
        {
            Log(error.Message);
        }
        RefreshStatus();
    }

    private void OpenDiscord(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://discord.gg/example") { UseShellExecute = true });

    /// <summary>
    /// Returns whether a usable game folder was found, which CommitPath uses to choose its log
    /// message. The path box is not overwritten while it has keyboard focus, so the timer does not
    /// clobber text being typed.
    /// </summary>
    private bool RefreshStatus()
    {
        var running = GamePaths.GameRunning();
        var found = GamePaths.Locate();
        if (!PathBox.IsKeyboardFocusWithin) PathBox.Text = found.Custom;

        ProcessText.Text = running ? "Running" : "Closed";
        ProcValue.Text = running ? "Running" : "Closed";
        ProcessDot.Fill = running
            ? new SolidColorBrush(Color.FromRgb(232, 176, 96))
            : new SolidColorBrush(Color.FromRgb(125, 214, 154));

        if (found.Invalid || found.Game is null)
        {
            EyebrowText.Text = "GAME NOT FOUND";
            HeadlineText.Text = "Point it at Rocket League";
            DetailText.Text = "Choose the game folder, or leave the path empty for automatic detection.";
            GameValue.Text = "Missing";
            MenuValue.Text = "Idle";
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(232, 120, 112));
            InstallButton.IsEnabled = false;
            RestoreButton.IsEnabled = false;
            return false;
        }

        bool loaded;
        // A failure while reading files, for example one held open, is shown as not loaded rather
        // than surfacing an error.
        try { loaded = GamePaths.IsLoaded(found.Game.Cooked); } catch { loaded = false; }

        EyebrowText.Text = running ? "CLOSE THE GAME" : loaded ? "SILVER RL IS ON" : "READY TO INSTALL";
        HeadlineText.Text = running ? "Rocket League is open" : "Ready when you are";
        DetailText.Text = loaded
            ? "The Silver RL menu is already in the game."
            : "Install replaces the menu files. The game has to be closed.";
        GameValue.Text = "Found";
        MenuValue.Text = loaded ? "Loaded" : "Not loaded";
        StatusDot.Fill = running
            ? new SolidColorBrush(Color.FromRgb(232, 176, 96))
            : new SolidColorBrush(Color.FromRgb(125, 214, 154));
        InstallButton.IsEnabled = !running;
        // Restore needs both a closed game and the backup marker.
        RestoreButton.IsEnabled = !running && GamePaths.HasBackup();
        return true;
    }

    /// <summary>
    /// A newline is added only between entries, so the log never starts with a blank line. The
    /// caret is then moved to the end and the box scrolled so the latest message stays visible.
    /// </summary>
    private void Log(string message)
    {
        if (LogBox.Text.Length > 0) LogBox.AppendText(Environment.NewLine);
        LogBox.AppendText(message);
        LogBox.CaretIndex = LogBox.Text.Length;
        LogBox.ScrollToEnd();
    }
}
