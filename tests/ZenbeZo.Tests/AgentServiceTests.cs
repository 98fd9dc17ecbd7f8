/*
 * Drives AgentService end to end against a real lobby web app (TestLobby) and a network service on
 * a private named pipe (TestNetworkService), each started per test and disposed by await using.
 * NewAgent writes AgentSettings into a fresh temp data folder before building the service from
 * that folder. PairAsync completes sign-in by fetching the pairing URL with extra query text the
 * lobby reads. Lobby effects are read back through Reports and polled with Wait.UntilAsync,
 * because reports, tunnel changes and game launches happen on other threads after the triggering
 * call returns. Log uploads, update offers, service-state messages and notification cleaning get
 * their own tests.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using ZenbeZo.Agent.Core;
using ZenbeZo.Agent.Core.Game;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Tests;

/// <summary>The agent's jobs through <see cref="AgentService"/>, joined as the app joins it, against the stand-in lobby.</summary>
public class AgentServiceTests
{
    /// <summary>
    /// Upper bound for the polls in these tests; Wait.UntilAsync returns as soon as its condition
    /// holds, so this length only costs time when a test is failing.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Makes a new empty folder under the system temp path, named by a GUID in "N" form (32 hex
    /// digits, no dashes), so parallel tests don't share data or game folders; nothing here deletes
    /// them afterwards.
    /// </summary>
    internal static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "ReadyRoomTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A fresh copy of the stand-in game from stubs/game.</summary>
    internal static string GameCopy()
    {
        // Climbs from the test binary's folder to the first ancestor holding ZenbeZo.sln; if no
        // ancestor has it, root.Parent ends as null and the loop throws a NullReferenceException.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "ZenbeZo.sln"))) root = root.Parent!;
        var copy = TempDirectory();
        // Only top-level files of stubs/game are copied, not subfolders, so a test can add, change
        // or delete files in its copy without touching the repository or other tests.
        foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "stubs", "game")))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        return copy;
    }

    /// <summary>
    /// Settings are saved before the AgentService is built because the service is only given the
    /// data folder. The tunnel talks to the test service over its pipe name, the launcher defaults
    /// to a real GameLauncher, and idle, when set, supplies the idle time the agent sees.
    /// </summary>
    static AgentService NewAgent(string data, TestLobby lobby, TestNetworkService service, string? gameDirectory = null,
        IGameLauncher? launcher = null, string version = "1.0.0", Func<TimeSpan>? idle = null)
    {
        new AgentSettings { ServerUrl = lobby.Url.ToString(), GameDirectory = gameDirectory }.Save(data);
        return new AgentService(data, launcher ?? new GameLauncher(), version,
            tunnel: new VirtualStoreGameSettings(new NetworkServiceClient(service.PipeName), data), idleTime: idle);
    }

    /// <summary>Signs in, answering the pairing page with <paramref name="answer"/> as the player would on the website.</summary>
    static Task<bool> PairAsync(AgentService agent, TestLobby lobby, string answer) =>
        agent.PairAsync((code, url) => _ = lobby.Http.GetAsync(url + answer));

    /// <summary>
    /// One session in order: start signed out, pair, report a game scan, receive a notification, go
    /// idle, turn notifications off, upload logs and sign out; every later step needs the pairing
    /// done first.
    /// </summary>
    [Fact]
    public async Task Signing_in_connects_and_reports_until_signing_out()
    {
        await using var lobby = await TestLobby.StartAsync();
        await using var service = new TestNetworkService();
        var data = TempDirectory();
        // The lambda passed to NewAgent reads this variable, so reassigning it later changes what
        // the next CheckIdleAsync sees without rebuilding the agent.
        var idle = TimeSpan.Zero;
        var agent = NewAgent(data, lobby, service, idle: () => idle);
        AppNotification? shown = null;
        agent.Notification += n => shown = n;
        await agent.StartAsync();
        Assert.Equal(AgentPhase.NotPaired, agent.Phase);

        // The query text appended to the pairing URL answers as the website would; the assertions
        // then show the agent holds a token, has saved Ghost-1 as its callsign and has already
        // pinged.
        Assert.True(await PairAsync(agent, lobby, "&callsign=Ghost-1"));
        Assert.Equal(AgentPhase.Connected, agent.Phase);
        Assert.NotNull(agent.LoadDeviceToken());
        Assert.Equal("Ghost-1", AgentSettings.Load(data).PairedCallsign);
        Assert.NotEmpty(lobby.Reports("Ghost-1", r => r.Pings));

        // The game folder chosen in the settings is scanned and reported with its modes and maps.
        agent.SetGameDirectory(GameCopy());
        // The scan runs after SetGameDirectory returns, hence the poll; one mode and two maps are
        // what the copied game folder contains.
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.Statuses.Any(s =>
            s is { GameFound: true, CanWriteGameSettings: true, Modes.Count: 1, Maps.Count: 2 })), Patience));

        await lobby.SendAsync("Ghost-1", nameof(IAgentClient.Notify),
            new AppNotification(AppNotificationKind.Challenge, "Match\u0007 on", "Come along", "https://elsewhere.example/"));
        Assert.True(await Wait.UntilAsync(() => shown is not null, Patience));
        // The title arrived with a bell control character (U+0007) and the path pointed at another
        // site; the shown notification has the control character removed and the path replaced by
        // /lobby.
        Assert.Equal(new AppNotification(AppNotificationKind.Challenge, "Match on", "Come along", "/lobby"), shown);

        // An idle time exactly equal to AgentPresence.AwayAfter already counts as away: the last
        // status reported after the check has Idle set.
        idle = AgentPresence.AwayAfter;
        await agent.CheckIdleAsync();
        Assert.True(lobby.Reports("Ghost-1", r => r.Statuses[^1].Idle));

        agent.SetNotificationsEnabled(false);
        Assert.False(AgentSettings.Load(data).ShowNotifications);

        agent.Logger.Info("Test", "A line for the server.");
        await agent.UploadLogsAsync();
        // After a successful upload the line is on the lobby and no longer in the outbox; the
        // second assert also passes when the outbox file is gone.
        Assert.Contains(lobby.Reports("Ghost-1", r => r.Logs.ToList()), l => l.Message == "A line for the server.");
        Assert.False(File.Exists(agent.Logger.OutboxPath) && File.ReadAllText(agent.Logger.OutboxPath).Contains("A line for the server."));

        // Kept before signing out so the old token can be tried against the lobby once the agent
        // has forgotten it.
        var token = agent.LoadDeviceToken()!;
        await agent.UnpairAsync();
        Assert.Equal(AgentPhase.NotPaired, agent.Phase);
        Assert.Null(agent.LoadDeviceToken());

        // The server no longer takes the old token; what it refused stays queued.
        agent.Logger.Info("Test", "Written after signing out.");
        // Uploading directly with the forgotten token gets Unauthorized, and the new line stays in
        // the outbox for a later upload.
        Assert.Equal(AgentLog.UploadResult.Unauthorized, await agent.Logger.UploadAsync(lobby.Http, token, "1.0.0"));
        Assert.Contains("Written after signing out.", File.ReadAllText(agent.Logger.OutboxPath));
        // The agent isn't in an await using, so it is disposed here, before the lobby and service
        // are.
        await agent.DisposeAsync();
    }

    /// <summary>
    /// PairAsync returns false, the phase stays NotPaired, Problem carries the website's refusal
    /// and no token is stored.
    /// </summary>
    [Fact]
    public async Task A_denied_sign_in_leaves_the_agent_signed_out_with_the_reason()
    {
        await using var lobby = await TestLobby.StartAsync();
        await using var service = new TestNetworkService();
        var agent = NewAgent(TempDirectory(), lobby, service);
        await agent.StartAsync();

        Assert.False(await PairAsync(agent, lobby, "&deny=1"));
        Assert.Equal(AgentPhase.NotPaired, agent.Phase);
        Assert.Equal("Pairing was denied on the website.", agent.Problem);
        Assert.Null(agent.LoadDeviceToken());
        await agent.DisposeAsync();
    }

    /// <summary>
    /// A background task writes 2000 lines while the loop keeps uploading, so uploads remove sent
    /// lines while new ones are appended. The drain loop then empties the outbox, and the server
    /// must have counted exactly 2000: none lost and none sent twice.
    /// </summary>
    [Fact]
    public async Task Log_lines_written_while_an_upload_removes_sent_lines_are_all_sent()
    {
        var log = new AgentLog(TempDirectory());
        var server = new CountingLogServer();
        using var http = new HttpClient(server) { BaseAddress = new Uri("http://lobby.test/") };
        var writing = Task.Run(() =>
        {
            for (var i = 0; i < 2000; i++) log.Info("Test", $"Line {i}");
        });
        while (!writing.IsCompleted) await log.UploadAsync(http, "token", "1.0.0");
        // Ends at the first upload that returns anything but Sent, which an empty outbox must do
        // for this loop to finish.
        while (await log.UploadAsync(http, "token", "1.0.0") == AgentLog.UploadResult.Sent) { }
        Assert.Equal(2000, server.Lines);
    }

    /// <summary>A lobby that takes every log batch and counts its lines.</summary>
    sealed class CountingLogServer : HttpMessageHandler
    {
        /// <summary>
        /// A field, not a property, so Interlocked.Add can take it by ref when batches arrive on
        /// different threads.
        /// </summary>
        public int Lines;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Each request body is read as an AgentLogBatch and its record count added; the 204
            // answer is what lets UploadAsync report Sent and drop those lines.
            Interlocked.Add(ref Lines, (await request.Content!.ReadFromJsonAsync<AgentLogBatch>(ct))!.Records.Count);
            return new HttpResponseMessage(System.Net.HttpStatusCode.NoContent);
        }
    }

    /// <summary>
    /// CreateRoomAsync puts the paired agent in a room, and the agent starts the room's tunnel
    /// through the test service. LeaveNetwork from the lobby tears it down, and the reported state
    /// goes back to Idle.
    /// </summary>
    [Fact]
    public async Task The_room_network_comes_up_on_join_and_goes_on_leave()
    {
        await using var lobby = await TestLobby.StartAsync();
        await using var service = new TestNetworkService();
        var agent = NewAgent(TempDirectory(), lobby, service);
        await agent.StartAsync();
        Assert.True(await PairAsync(agent, lobby, "&callsign=Ghost-1"));

        var room = await lobby.CreateRoomAsync("Ghost-1", "Ghost-2");
        // The pattern binds the status to s so the room id is checked on the same snapshot that
        // shows the relay connected.
        Assert.True(await Wait.UntilAsync(() => service.Host.Status() is { RelayConnected: true } s && s.RoomId == room.RoomId, Patience));
        // Members[0] is Ghost-1, the first callsign given, so its virtual IP is the one this
        // agent's tunnel takes.
        Assert.Equal(room.Members[0].VirtualIp, service.Host.Status().LocalVirtualIp);
        Assert.Equal(room.RoomId, agent.CurrentNetwork?.RoomId);
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.Statuses[^1].State == AgentState.NetworkReady), Patience));

        await lobby.SendAsync("Ghost-1", nameof(IAgentClient.LeaveNetwork), room.RoomId);
        Assert.True(await Wait.UntilAsync(() => service.Host.Status().RoomId is null && agent.CurrentNetwork is null, Patience));
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.Statuses[^1].State == AgentState.Idle), Patience));
        await agent.DisposeAsync();
    }

    [Fact]
    public async Task Hosting_and_joining_launch_the_game_and_report_it_to_the_room()
    {
        // Process-wide and never reset, so other tests in this process see it too; launched game
        // processes inherit it.
        Environment.SetEnvironmentVariable("READYROOM_GAME_SECONDS", "4");
        await using var lobby = await TestLobby.StartAsync();
        await using var service = new TestNetworkService();
        var launcher = new GameLauncher();
        var agent = NewAgent(TempDirectory(), lobby, service, GameCopy(), launcher);
        LaunchJoinCommand? joining = null;
        agent.JoinRequested += c => joining = c;
        await agent.StartAsync();
        Assert.True(await PairAsync(agent, lobby, "&callsign=Ghost-1"));

        // The game isn't on a Windows drive, so the service refuses the tunnel; the room still takes launches.
        var room = await lobby.CreateRoomAsync("Ghost-1");
        Assert.True(await Wait.UntilAsync(() => agent.CurrentNetwork?.RoomId == room.RoomId, Patience));
        // Read before launching so the later comparison shows a restore happened because of this
        // game, not an earlier one.
        var restoresBefore = service.GameSettings.Restores;

        var host = new LaunchHostCommand(room.RoomId, GameEdition.RogueSpear, "Team_Survival", "Friday Night", ["Oil_Refinery"], 8, "Ghost-1");
        // The first command names a mode the game doesn't have; Applied ends with exactly one
        // entry, so that launch is refused before any game settings are written.
        await lobby.SendAsync("Ghost-1", nameof(IAgentClient.LaunchHost), host with { ModeId = "Not_Installed" });
        await lobby.SendAsync("Ghost-1", nameof(IAgentClient.LaunchHost), host);
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.GamesStarted.Contains(room.RoomId)), Patience));
        // Host settings: player name, server name, the mode id with ".mgt" appended, the player
        // limit of 8, and two empty fields; the join below fills the fifth with the host's virtual
        // IP instead.
        Assert.Equal([new("Ghost-1", "Friday Night", "Team_Survival.mgt", 8, null, null)], service.GameSettings.Applied);

        // Leaving while the game runs waits for the game to close.
        await lobby.SendAsync("Ghost-1", nameof(IAgentClient.LeaveNetwork), room.RoomId);
        // The exit is reported only after LeaveNetwork, since leaving waits for the game; an exit
        // code of 0 and a round result quoting the game's start line follow.
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.GamesExited.Any(e => e.RoomId == room.RoomId)), Patience));
        Assert.Equal(0, lobby.Reports("Ghost-1", r => r.GamesExited[0].ExitCode));
        var results = lobby.Reports("Ghost-1", r => r.RoundResults.ToList());
        Assert.Contains(results, r => r.RoomId == room.RoomId && r.Report.Text.Contains("Started as: -server 2346"));
        // The game settings store was restored after this game ran.
        Assert.True(service.GameSettings.Restores > restoresBefore);
        // The room network is only dropped once the game has closed.
        Assert.Null(agent.CurrentNetwork);

        var pair = await lobby.CreateRoomAsync("Ghost-1", "Ghost-2");
        Assert.True(await Wait.UntilAsync(() => agent.CurrentNetwork?.RoomId == pair.RoomId, Patience));
        // Members[1] is Ghost-2, so this agent joins the other member's virtual IP.
        var join = new LaunchJoinCommand(pair.RoomId, GameEdition.RogueSpear, pair.Members[1].VirtualIp, "Ghost-1");
        await lobby.SendAsync("Ghost-1", nameof(IAgentClient.LaunchJoin), join);
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.GamesStarted.Contains(pair.RoomId)), Patience));
        // JoinRequested is raised with the same command the lobby sent.
        Assert.Equal(join, joining);
        // A join writes only the player name and the host address; server name, mode and player
        // limit stay null.
        Assert.Equal(new("Ghost-1", null, null, null, pair.Members[1].VirtualIp, null), service.GameSettings.Applied[^1]);
        Assert.True(await Wait.UntilAsync(() => lobby.Reports("Ghost-1", r => r.GamesExited.Any(e => e.RoomId == pair.RoomId)), Patience));
        await agent.DisposeAsync();
    }

    /// <summary>
    /// The lobby is told latest 2.0.0 and minimum 1.5.0. Version 1.0.0 is below the minimum and
    /// gets a required offer, 1.6.0 is at least the minimum but behind and gets an optional one,
    /// and 2.0.0 gets none.
    /// </summary>
    [Fact]
    public async Task Updates_are_offered_by_version_and_downloads_are_checked()
    {
        var installer = Path.Combine(TempDirectory(), "ReadyRoom-2.0.0.msi");
        File.WriteAllText(installer, "installer bytes");
        await using var lobby = await TestLobby.StartAsync("--Updates:Latest", "2.0.0", "--Updates:Minimum", "1.5.0", "--Updates:File", installer);
        await using var service = new TestNetworkService();

        var old = NewAgent(TempDirectory(), lobby, service, version: "1.0.0");
        await old.CheckForUpdateAsync();
        // DownloadUrl is taken from the offer itself; the expected hash is the upper-case hex
        // SHA-256 of the installer's bytes, as Convert.ToHexString writes it.
        Assert.Equal(new UpdateOffer("2.0.0", true, old.Update!.DownloadUrl, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer)))), old.Update);
        using (var verified = await old.DownloadUpdateAsync())
            Assert.Equal("installer bytes", File.ReadAllText(verified.Path));

        var recent = NewAgent(TempDirectory(), lobby, service, version: "1.6.0");
        await recent.CheckForUpdateAsync();
        Assert.False(recent.Update!.Required);

        var current = NewAgent(TempDirectory(), lobby, service, version: "2.0.0");
        await current.CheckForUpdateAsync();
        Assert.Null(current.Update);

        var folder = TempDirectory();
        // A hash of "00" can't match the downloaded bytes, so DownloadAsync throws
        // InvalidDataException and leaves nothing in the target folder.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new UpdateChecker(lobby.Http, new Version(1, 0, 0)).DownloadAsync(old.Update with { Sha256 = "00" }, folder));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task The_network_service_state_is_told_apart()
    {
        // Builds an agent with no saved settings, starts a game rescan and waits until
        // ServiceReady is set, meaning the service probe has finished. It then returns the problem
        // found, or null when there is none.
        async Task<string?> ProblemWith(string pipeName)
        {
            var data = TempDirectory();
            var agent = new AgentService(data, new GameLauncher(), "1.0.0",
                tunnel: new VirtualStoreGameSettings(new NetworkServiceClient(pipeName), data));
            agent.RescanGame();
            Assert.True(await Wait.UntilAsync(() => agent.ServiceReady is not null, Patience));
            return agent.ServiceProblem;
        }

        // Four cases: no server on that pipe name, a current service, an old one without game
        // settings, and a current one without game settings.
        Assert.Equal("The network service isn't running.", await ProblemWith("ReadyRoom.Test.Nobody"));
        await using (var ready = new TestNetworkService())
            Assert.Null(await ProblemWith(ready.PipeName));
        await using (var old = new TestNetworkService(withGameSettings: false, version: "0.1.1"))
            Assert.StartsWith("The Ready Room network service is out of date (0.1.1).", await ProblemWith(old.PipeName));
        await using (var settingsMissing = new TestNetworkService(withGameSettings: false))
            Assert.Equal("The network service can't find Rogue Spear's settings.", await ProblemWith(settingsMissing.PipeName));
    }

    [Fact]
    public void Notifications_are_cut_to_size_and_kept_to_local_paths()
    {
        // A 70-character title becomes 63 characters plus an ellipsis, 64 in all; the body loses
        // its spaces and line breaks at both ends, and a local path with a query is kept.
        var clean = AgentConnection.Clean(new AppNotification(AppNotificationKind.DirectMessage,
            new string('t', 70), " body\r\n ", "/rooms/7?tab=chat"));
        Assert.Equal(new string('t', 63) + "…", clean.Title);
        Assert.Equal("body", clean.Body);
        Assert.Equal("/rooms/7?tab=chat", clean.Path);

        // A protocol-relative path, a backslash, a path without a leading slash, an empty path and
        // a 201-character path all fall back to /lobby.
        foreach (var path in new[] { "//evil.example/x", "/a\\b", "lobby", "", "/" + new string('a', 200) })
            Assert.Equal("/lobby", AgentConnection.Clean(new AppNotification(default, "t", "b", path)).Path);
    }
}
