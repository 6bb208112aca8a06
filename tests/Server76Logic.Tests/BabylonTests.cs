using System.Net;
using System.Net.Sockets;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;

namespace Server76.Logic.Tests;

/// <summary>
/// A server in the battle-royale mode runs its match; a player joins the lobby as a client
/// does (the archive check answered, then its transport state reported) and the lobby moves on.
/// </summary>
public sealed class BabylonTests : IDisposable
{
    private readonly TestServer server = new(configure: s => { s.ServerMode = WorldTypes.NuclearWinter; s.NWMinPlayers = 2; });
    private readonly UdpClient client = new(new IPEndPoint(IPAddress.Loopback, 0));
    private WorldStateService World => ServiceHost.GetService<WorldStateService>(false);
    private BabylonState State => World.BabylonManager.Match.State;

    public void Dispose()
    {
        server.Dispose();
        client.Dispose();
        Settings.Instance.ServerMode = WorldTypes.Adventure;
        Settings.Instance.NWMinPlayers = 1;
    }

    [Fact]
    public void LobbyWaitsForEnoughVisiblePlayersThenVotesOnTheTwoBaseMaps()
    {
        Assert.Equal([BabylonConstants.Babylon_Morgantown, BabylonConstants.Babylon_Flatwoods], new[] { State.map0, State.map1 }.Order());

        var player = WorldFixture.Join(World, client.Client.LocalEndPoint);
        World.EventService.OnReceive<BaseGameNetworkMessage>(player, new ArchiveValidationChallengeResponseMsg());
        WorldFixture.WaitFor(() => player.ActiveActor.NWDefaultsSent, "the player to join the lobby");
        Thread.Sleep(300);
        // Not yet visible to the others: the lobby does not open.
        Assert.Equal(0u, State.stagestate);

        World.EventService.OnReceive<BaseGameNetworkMessage>(player,
            new TransportingClientStateMsg { ClientState = ClientStates.EstablishingVisibilityPlayerActor });
        WorldFixture.WaitFor(() => State.stagestate == 1u, "the lobby to open");
        Thread.Sleep(300);
        // One player of the two the settings ask for: still waiting.
        Assert.Equal(1u, State.stagestate);

        Settings.Instance.NWMinPlayers = 1;
        WorldFixture.WaitFor(() => State.stagestate == 2u, "the map vote");
        WorldFixture.WaitFor(() => State.timer.TotalSeconds is >= 100 and <= 120, "the two-minute countdown", 5);
    }
}
