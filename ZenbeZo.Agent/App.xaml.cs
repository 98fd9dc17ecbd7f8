using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZenbeZo.Agent.Core;
using ZenbeZo.Agent.Core.Game;
using ZenbeZo.Contracts.Agent;
using Forms = System.Windows.Forms;

namespace ZenbeZo.Agent;

/// <summary>
/// The desktop agent. It lives in the system tray: closing the window hides it, and the agent keeps
/// running so party alerts and game launches work in the background.
/// </summary>
public partial class App : System.Windows.Application
{
    // One agent per machine.
    private const string InstanceName = "ReadyRoom.SingleInstance";
    private const string ShowSignalName = "ReadyRoom.Show";

    private Mutex? _instanceMutex;
    private EventWaitHandle? _showSignal;
    private Forms.NotifyIcon? _tray;
    private MainWindow? _window;
    private SettingsWindow? _settings;

    /// <summary>The notification the tray balloon refers to, so a click opens the right page.</summary>
    private string? _notificationPath;
    /// <summary>
    /// Starts at DateTimeOffset's default minimum, so the first notification always passes the
    /// throttle.
    /// </summary>
    private DateTimeOffset _lastNotificationAt;

    /// <summary>The app version as major.minor.build.</summary>
    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The agent engine; the windows drive it and watch its state.</summary>
    public AgentService Agent { get; private set; } = null!;

    /// <summary>The troubleshooting journal.</summary>
    public AgentLog Log { get; private set; } = null!;

    /// <summary>Writes unhandled exceptions to the journal.</summary>
    private void LogUnhandledExceptions()
    {
        // Handled is left false, so the default crash handling still runs after logging.
        DispatcherUnhandledException += (_, e) =>
            Log.Write(AgentLogLevel.Error, "App", "Unhandled error in the app window: " + e.Exception.Message, e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-Exception objects thrown from other code are not logged.
            if (e.ExceptionObject is Exception ex)
                Log.Write(AgentLogLevel.Error, "App",
                    "Unhandled error" + (e.IsTerminating ? "; Ready Room is closing" : "") + ": " + ex.Message, ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Log.Error("App", "A background task failed: " + e.Exception.GetBaseException().Message, e.Exception);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A second copy only asks the running one to show its window.
        _instanceMutex = new Mutex(true, InstanceName, out var firstInstance);
        // Auto-reset, so each Set from another copy wakes the listener thread exactly once and the
        // window is shown once per launch.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        // The mutex is requested with initial ownership; firstInstance is false when another
        // process already holds the name, and this copy then only signals and quits.
        if (!firstInstance)
        {
            _showSignal.Set();
            Shutdown();
            return;
        }
        ListenForShowSignal();

        // Both moves run before the journal and the agent open files in DefaultDirectory.
        AgentSettings.MoveLegacyData();
        SettingsWindow.MoveLegacyStartWithWindows();

        Log = new AgentLog(AgentSettings.DefaultDirectory);
        // Registered only after Log is assigned, because every handler writes through it.
        LogUnhandledExceptions();
        Agent = new AgentService(AgentSettings.DefaultDirectory, new GameLauncher(), Version, log: Log);
        // Raised from the agent, so Dispatcher.Invoke moves it onto the UI thread. Clearing the
        // path keeps a click on this balloon from opening an earlier notification's page.
        Agent.JoinRequested += cmd => Dispatcher.Invoke(() =>
        {
            _notificationPath = null;
            _tray?.ShowBalloonTip(10000, "Joining the game",
                "Rogue Spear is connecting to the host. If it stops at the menu, choose Multiplayer → Join; " +
                $"{cmd.HostVirtualIp} is filled in."
                , Forms.ToolTipIcon.Info);
        });
        Agent.Notification += n => Dispatcher.Invoke(() => OnNotification(n));

        _window = new MainWindow(Agent);
        _settings = new SettingsWindow(Agent);
        CreateTrayIcon();

        // Lower-cased, so the switches match in any letter case.
        var args = e.Args.Select(a => a.ToLowerInvariant()).ToHashSet();
        if (!args.Contains("--minimized")) ShowWindow();
        await Agent.StartAsync();
        // Checked only after StartAsync, so Phase reflects the stored sign-in state rather than
        // the initial one.
        if (args.Contains("--pair") && Agent.Phase == AgentPhase.NotPaired)
            _window.BeginSignIn();
    }

    // --- Tray ---

    private void CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Ready Room", null, (_, _) => ShowWindow());
        menu.Items.Add("Settings", null, (_, _) => ShowSettings());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());

        _tray = new Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = $"Ready Room {Version}",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) =>
        {
            ShowWindow();
            if (_notificationPath is { } path) _window?.OpenAppPage(path);
        };
    }

    /// <summary>Shows a party kicking off or a host inviting, while Ready Room is in the background.</summary>
    private void OnNotification(AppNotification notification)
    {
        if (!Agent.Settings.ShowNotifications || _window is null) return;
        if (_window.IsVisible && _window.IsActive) return;
        // The taskbar button flashes so the window is easy to find, also when Windows suppresses the toast.
        _window.FlashTaskbar();
        var now = DateTimeOffset.UtcNow;
        // At most one balloon every 3 seconds. With notifications at 0 s, 1 s and 4 s, balloons
        // show at 0 s and 4 s, and the click path stays the one from 0 s. The flash above still
        // happens each time.
        if (now - _lastNotificationAt < TimeSpan.FromSeconds(3)) return;
        _lastNotificationAt = now;
        _notificationPath = notification.Path;
        _tray?.ShowBalloonTip(8000, notification.Title, notification.Body, Forms.ToolTipIcon.None);
    }

    /// <summary>The tray keeps its own copy of the icon (a Drawing icon needs its own handle).</summary>
    private static Icon LoadTrayIcon()
    {
        var resource = GetResourceStream(new Uri("pack://application:,,,/Assets/ReadyRoom.ico"));
        if (resource is null) return SystemIcons.Application;
        // The Icon reads its data in the constructor, so the stream can be disposed afterwards.
        using var stream = resource.Stream;
        return new Icon(stream, Forms.SystemInformation.SmallIconSize);
    }

    /// <summary>Brings the window to the front (also used when the user opens a second instance).</summary>
    public void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        // Show alone does not restore a minimized window.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void ShowSettings()
    {
        if (_settings is null) return;
        ShowWindow();
        // The owner is set once and kept on later opens.
        _settings.Owner ??= _window;
        _settings.Show();
        _settings.Activate();
    }

    // --- Sign out, update, exit ---

    /// <summary>Signs out of this account, then returns to the sign-in window.</summary>
    public async Task SignOutAsync(Window owner, bool confirm = true)
    {
        if (confirm && System.Windows.MessageBox.Show(
                owner, "Sign out of Ready Room on this PC?", "Sign out",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        await Agent.UnpairAsync();
        _window?.OnSignedOut();
        _settings?.Hide();
        ShowWindow();
    }

    /// <summary>Downloads and installs a new version, then closes the app for the installer.</summary>
    public async Task InstallUpdateAsync(Window owner)
    {
        using var installer = await Agent.DownloadUpdateAsync();

        // Always the system copy of msiexec.exe, never one found through the PATH.
        // Start it before the shutdown below, while UAC can still raise its consent prompt.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        { UseShellExecute = false };
        // ArgumentList quotes each entry, so an installer path with spaces stays one argument.
        startInfo.ArgumentList.Add("/i");
        startInfo.ArgumentList.Add(installer.Path);
        using var msiexec = Process.Start(startInfo)!;

        // The installer replaces the files we're running from and refuses to run while we do, so the
        // app must let go of them entirely. Stop the in-process agent first, then exit. msiexec asks
        // the app to close anyway if anything of ours is still locked.
        var closeRequested = new TaskCompletionSource();
        // Windows ending the session, e.g. for a restart, also ends the wait below.
        void onSessionEnding(object? _, SessionEndingCancelEventArgs __) => closeRequested.TrySetResult();
        SessionEnding += onSessionEnding;
        _settings?.Hide();
        _window?.Hide();
        if (_tray is not null) _tray.Visible = false;
        await Agent.DisposeAsync();
        // Resumes on whichever comes first: msiexec exiting, Windows ending the session, or a
        // 15-minute cap. Without the cap, a hung installer would keep the app alive indefinitely.
        await Task.WhenAny(msiexec.WaitForExitAsync(), closeRequested.Task, Task.Delay(TimeSpan.FromMinutes(15)));
        SessionEnding -= onSessionEnding;
        ExitApp();
    }

    /// <summary>Closes the windows and shuts down for good.</summary>
    public async void ExitApp()
    {
        _settings?.AllowClose();
        _settings?.Close();
        _window?.AllowClose();
        _window?.Close();
        if (_tray is not null) _tray.Visible = false;
        await Agent.DisposeAsync();
        Shutdown();
    }

    /// <summary>Opens the window when the installer, taskbar, or user starts another copy.</summary>
    private void ListenForShowSignal()
    {
        var signal = _showSignal!;
        // A background thread, so this blocking wait never keeps the process alive at exit.
        new Thread(() =>
        {
            while (signal.WaitOne()) Dispatcher.Invoke(ShowWindow);
        })
        { IsBackground = true, Name = "ShowSignalListener" }.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
