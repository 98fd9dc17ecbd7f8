using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenbeZo.Stubs.PacketDevice;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.NetworkService;

/// <summary>
/// The local network service: a Windows service there, a console program elsewhere. It serves the
/// control pipe that the agent of every Windows user on the PC talks to, and holds the room network
/// and the game's settings for them.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = NetworkControl.PipeName);
        builder.Logging.AddConsole();
        builder.Services.AddSingleton<IPacketDeviceFactory>(_ =>
            new UdpPacketDeviceFactory(builder.Configuration.GetValue("Device:Port", UdpPacketDeviceFactory.DefaultPort)));
        builder.Services.AddHostedService<ControlService>();
        builder.Build().Run();
    }
}

/// <summary>Runs the control pipe for the service's lifetime; stopping puts the game's settings back.</summary>
public sealed class ControlService(IPacketDeviceFactory devices, ILoggerFactory loggers) : BackgroundService
{
    /// <summary>Where the game settings' backup lives: shared by every user of the PC.</summary>
    private static readonly string DataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ReadyRoom");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var logger = loggers.CreateLogger<ControlService>();
        var version = typeof(ControlService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        IGameSettingsStore gameSettings;
        if (OperatingSystem.IsWindows())
        {
            // Older installs let every user write the game's key; the service writes it now.
            if (GameSettingsWriter.RevokeLegacyUsersGrant())
                logger.LogInformation("Removed the legacy write grant for Users on the game's settings");
            gameSettings = new GameSettingsWriter(DataDirectory);
        }
        else
        {
            gameSettings = new FileGameSettingsStore(DataDirectory);
        }

        // Disposing the host stops the room and restores the game's settings.
        await using var host = new TunnelHost(devices, version, loggers, gameSettings);
        logger.LogInformation("Network service {Version} listening on the pipe {Pipe}", version, NetworkControl.PipeName);
        await new NetworkControlServer(host, CreatePipe, logger).RunAsync(stoppingToken);
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(NetworkControl.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // The service runs as a system account; every signed-in user's agent must reach it.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The service itself keeps full control, which includes creating the next instance.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(NetworkControl.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security);
    }
}
