using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Tests;

public class AgentCommandValidatorTests
{
    static readonly LaunchHostCommand Host = new(Guid.NewGuid(), GameEdition.RogueSpear, "Team_Survival", "Friday [EU]",
        ["Oil_Refinery"], 8, "Ghost-1");

    static readonly JoinNetworkCommand Join = new(Guid.NewGuid(), "10.77.3.2", "10.77.3.0/24", "relay.local:47100",
        Convert.ToBase64String(new byte[82]), Convert.ToBase64String(new byte[32]),
        [new VirtualPeer(Guid.NewGuid(), "Ghost-2", "10.77.3.3")]);

    [Fact]
    public void Host_launches_are_checked_field_by_field()
    {
        Assert.Null(AgentCommandValidator.Validate(Host));
        Assert.Null(AgentCommandValidator.Validate(Host with { MaxPlayers = 2 }));
        Assert.Null(AgentCommandValidator.Validate(Host with { MaxPlayers = 16 }));

        Assert.Equal("Unsupported game edition.", AgentCommandValidator.Validate(Host with { Edition = GameEdition.UrbanOperations }));
        Assert.Equal("Invalid game mode.", AgentCommandValidator.Validate(Host with { ModeId = "../rules" }));
        Assert.Equal("Invalid session name.", AgentCommandValidator.Validate(Host with { SessionName = "a\"; quit" }));
        Assert.Equal("Invalid map list.", AgentCommandValidator.Validate(Host with { MapIds = [] }));
        Assert.Equal("Invalid map list.", AgentCommandValidator.Validate(Host with { MapIds = ["ok", "no way"] }));
        Assert.Equal("Invalid max players.", AgentCommandValidator.Validate(Host with { MaxPlayers = 1 }));
        Assert.Equal("Invalid max players.", AgentCommandValidator.Validate(Host with { MaxPlayers = 17 }));
        Assert.Equal("Invalid player name.", AgentCommandValidator.Validate(Host with { PlayerName = "ab" }));
    }

    [Fact]
    public void Joins_need_a_host_inside_the_room_network()
    {
        var join = new LaunchJoinCommand(Guid.NewGuid(), GameEdition.RogueSpear, "10.77.3.3", "Ghost-2");
        Assert.Null(AgentCommandValidator.Validate(join, "10.77.3.0/24"));

        Assert.Equal("Unsupported game edition.", AgentCommandValidator.Validate(join with { Edition = GameEdition.CovertOps }, "10.77.3.0/24"));
        Assert.Equal("Host address is outside the room network.", AgentCommandValidator.Validate(join with { HostVirtualIp = "10.77.4.3" }, "10.77.3.0/24"));
        Assert.Equal("Host address is outside the room network.", AgentCommandValidator.Validate(join, "192.168.0.0/16"));
        Assert.Equal("Invalid player name.", AgentCommandValidator.Validate(join with { PlayerName = "with space" }, "10.77.3.0/24"));
    }

    [Fact]
    public void Network_joins_are_checked_field_by_field()
    {
        Assert.Null(AgentCommandValidator.Validate(Join));

        Assert.Equal("Local address is outside the room network.", AgentCommandValidator.Validate(Join with { LocalVirtualIp = "10.78.3.2" }));
        Assert.Equal("Too many peers.", AgentCommandValidator.Validate(Join with { Peers = Enumerable.Repeat(Join.Peers[0], 17).ToList() }));
        Assert.Equal("Peer address is outside the room network.", AgentCommandValidator.Validate(Join with { Peers = [Join.Peers[0] with { VirtualIp = "8.8.8.8" }] }));
        Assert.Equal("Invalid room network.", AgentCommandValidator.Validate(Join with { NetworkCidr = "10.77.3.0/31", LocalVirtualIp = "10.77.3.1", Peers = [] }));
        Assert.Equal("Invalid relay address.", AgentCommandValidator.Validate(Join with { RelayEndpoint = "relay.local" }));
        Assert.Equal("Invalid room key.", AgentCommandValidator.Validate(Join with { RoomKey = Convert.ToBase64String(new byte[16]) }));
        Assert.Equal("Invalid relay ticket.", AgentCommandValidator.Validate(Join with { RelayTicket = "not base64!" }));
    }
}
