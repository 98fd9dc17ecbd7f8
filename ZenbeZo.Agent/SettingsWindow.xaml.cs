using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ZenbeZo.Agent.Core;

namespace ZenbeZo.Agent;

/// <summary>
/// The player's settings: the game folder, notifications, starting with Windows, and signing out.
/// Closing only hides it, as with the main window.
/// </summary>
public partial class SettingsWindow : Window
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "ReadyRoom";
    /// <summary>The value an install under the app's former name left behind.</summary>
    private const string LegacyRunValueName = "ZenbeZo";

    private readonly AgentService _agent;
    private bool _allowClose;

    public SettingsWindow(AgentService agent)
    {
        _agent = agent;
        InitializeComponent();
        // Agent events can arrive off the UI thread.
        _agent.Changed += () => Dispatcher.Invoke(Render);
        Render();
    }

    /// <summary>What Windows runs at sign-in: this executable, started in the tray.</summary>
    private static string StartCommand => $"\"{Environment.ProcessPath}\" --minimized";

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing only hides the window. A real exit needs AllowClose first.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    public void AllowClose() => _allowClose = true;

    private void Render()
    {
        GameFolderText.Text = _agent.Install?.Directory ?? "Rogue Spear not found. Choose its folder (the one with RogueSpear.exe).";
        NotificationsBox.IsChecked = _agent.Settings.ShowNotifications;
        StartWithWindowsBox.IsChecked = StartsWithWindows();
        AccountText.Text = _agent.Settings.PairedCallsign is { } callsign ? $"Signed in as {callsign}" : "Not signed in";
        SignOutButton.IsEnabled = _agent.Phase != AgentPhase.NotPaired;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the Rogue Spear folder",
            InitialDirectory = _agent.Install?.Directory ?? "",
        };
        if (dialog.ShowDialog(this) == true) _agent.SetGameDirectory(dialog.FolderName);
    }

    private void UseDefault_Click(object sender, RoutedEventArgs e) => _agent.SetGameDirectory(null);

    private void Notifications_Click(object sender, RoutedEventArgs e) =>
        _agent.SetNotificationsEnabled(NotificationsBox.IsChecked == true);

    private void StartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (StartWithWindowsBox.IsChecked == true) key.SetValue(RunValueName, StartCommand);
        else key.DeleteValue(RunValueName, throwOnMissingValue: false);
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await ((App)Application.Current).SignOutAsync(this);

    private void OpenLog_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(Path.GetDirectoryName(_agent.LogPath)!) { UseShellExecute = true });

    private static bool StartsWithWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(RunValueName) is string;
    }

    /// <summary>Moves a Run value left under the former name to the current one, pointing at this executable.</summary>
    public static void MoveLegacyStartWithWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key?.GetValue(LegacyRunValueName) is null) return;
        key.DeleteValue(LegacyRunValueName, throwOnMissingValue: false);
        key.SetValue(RunValueName, StartCommand);
    }
}
