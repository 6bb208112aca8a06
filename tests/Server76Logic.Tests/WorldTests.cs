using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using GameDataStub;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Tests;

/// <summary>
/// One server on the stand-in data with one player in the stub cell, shared by the world and AI
/// tests. The player joins as the UDP node joins a client: signed in, a character chosen, the game
/// link made; its loading screen then finishes and it walks into cell 0,0 from another cell.
/// </summary>
public sealed class WorldFixture : IDisposable
{
    public const string PlayerName = "tester";
    public TestServer Server { get; } = new();
    public WorldStateService World { get; } = ServiceHost.GetService<WorldStateService>(false);
    public AccountSession Player { get; }
    private readonly UdpClient client = new(new IPEndPoint(IPAddress.Loopback, 0));

    public WorldFixture()
    {
        Player = Join(World, client.Client.LocalEndPoint);
        Player.ActiveActor.LoadingScreenWaitState = LoadingScreenWaitStates.Completed;
        Player.ActiveActor.SetPosition(new Vector3(9000, 9000, 0), Vector3.Zero, WorldStateService.Appalachia);
        Player.ActiveActor.SetPosition(new Vector3(1024, 1150, 0), Vector3.Zero, WorldStateService.Appalachia);
        WaitFor(() => World.ObjectManager[Forms.ActivatorRef] != null
            && World.WorldSim.IsCellReady(WorldStateService.Appalachia, Player.ActiveActor.Position), "the stub cell to load");
    }

    /// <summary>Signs in a new account, chooses its character and links it to the world.</summary>
    public static AccountSession Join(WorldStateService world, EndPoint client, string name = PlayerName, ushort clientId = 42)
    {
        var accounts = ServiceHost.GetService<AccountService>(false);
        accounts.CreateAccount(name, "secret", "Tester");
        var player = accounts.Login(name, "secret");
        player.SetPlayerSession(new PlayerSession { Name = "Tester", IsComplete = true, Level = 1 });
        player.SetGameLink(world, client, clientId);
        return player;
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        Server.Dispose();
        client.Dispose();
    }
}

[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<WorldFixture>;

/// <summary>World boot and tick, player activation and dialogue.</summary>
[Collection("World")]
public class WorldTests(WorldFixture fixture)
{
    private WorldStateService World => fixture.World;

    [Fact]
    public void WorldBootsOnTheStandInDataAndTicks()
    {
        Assert.True(fixture.Server.Server.ServerInTickLoop);
        Assert.True(World.IsRunning);
        Assert.Equal(Settings.Instance.ServerMode, World.WorldType);
        // The stub cell's placed references were spawned from the plugin when the player came.
        Assert.Equal(WorldSpaceSignature.REFR_DOOR, World.ObjectManager[Forms.DoorRef].FormType);
        // Each world tick advances the lighting hour and runs the player's actor.
        float hour = World.Hour;
        WorldFixture.WaitFor(() => World.Hour != hour, "a world tick");
        WorldFixture.WaitFor(() => fixture.Player.ActiveActor.LastDelta > 0, "the player's actor tick", 5);
    }

    [Fact]
    public void ActivatingTheSwitchDisablesItsLinkedDoor()
    {
        var door = World.ObjectManager[Forms.DoorRef];
        // As the session hands a received message to the world: queued, then run on a tick.
        World.EventService.OnReceive<BaseGameNetworkMessage>(fixture.Player,
            new RequestActivateRefMsg { targetObjectEID = Forms.ActivatorRef });
        WorldFixture.WaitFor(() => !door.CanActivate, "the door to be disabled");
        WorldFixture.WaitFor(() => door.GetComponent<TESObjectREFRCoreSnapshotComponent>().Disabled, "the door's snapshot to be disabled", 5);
    }

    [Fact]
    public void TalkingToThePlacedSettlerOpensItsDialogueQuest()
    {
        var settler = World.ActorManager.GetActor(Forms.NpcRef);
        var player = fixture.Player.ActiveActor;
        // The placed NPC speaks in the quest whose alias is its base record.
        Assert.Equal(Forms.Quest, settler.DialogueQuest?.QuestFormID);
        World.EventService.OnReceive<BaseGameNetworkMessage>(fixture.Player,
            new RequestActivateRefMsg { targetObjectEID = Forms.NpcRef });
        WorldFixture.WaitFor(() => player.InDialogueWithActor == Forms.NpcRef, "the settler's greeting");
        World.DialogueManager.ExitDialogue(fixture.Player, new DialogueNetworkRM_RequestExitPlayerDialogueScene());
        Assert.Equal(0u, player.InDialogueWithActor);
    }

    [Fact]
    public void ActivationOfWhatIsNotSpawnedChangesNothing()
    {
        var container = World.ObjectManager[Forms.ContainerRef];
        bool before = container.IsActivated;
        // Not a placed reference of the loaded cell, and far from anything activatable.
        World.StateActivators.ActivateRef(fixture.Player, new RequestActivateRefMsg { targetObjectEID = 0x00F760FF });
        Assert.Null(World.ObjectManager[0x00F760FF]);
        Assert.Equal(before, container.IsActivated);
        // Without a player actor nothing is activated at all.
        World.StateActivators.ActivateRef(null, new RequestActivateRefMsg { targetObjectEID = Forms.ContainerRef });
        Assert.Equal(before, container.IsActivated);
    }

    [Fact]
    public void CapsMovedBetweenContainersReportASuccessfulTransfer()
    {
        var inventories = World.Inventories;
        uint from = World.GetPoolId(PoolTypes.ENTITY), to = World.GetPoolId(PoolTypes.ENTITY);
        inventories.CreateContainer(from);
        inventories.CreateContainer(to);
        uint caps = inventories.AddItem(from, 15u, 5);
        Assert.True(inventories.TransferItem(from, to, caps, 5));
        Assert.Equal(5u, inventories.GetInventory(to).Currencies[15u]);
    }

    [Fact]
    public void XpBelowTheFirstCurvePointKeepsLevelOne()
    {
        // ApplyXP adds one to the curve's answer, so 0 is level 1.
        var curve = new List<CurvePoint> { new() { X = 1, Y = 100 }, new() { X = 2, Y = 300 } };
        Assert.Equal(0, World.Progression.CalculatePlayerLevel(50, curve));
        Assert.Equal(1, World.Progression.CalculatePlayerLevel(150, curve));
    }

    [Fact]
    public void ExpiryOfAReusedNukeSlotLeavesTheNewZoneLit()
    {
        var far = new Vector2(-200000, -200000);
        // Three zones fill the slots; a fourth takes the oldest one's slot before its timer fires.
        World.NukeZones.Activate(far, 10f, 1);
        World.NukeZones.Activate(far, 10f, 2);
        World.NukeZones.Activate(far, 10f, 2);
        uint slot = World.NukeZones.Activate(far, 10f, 600);
        WorldFixture.WaitFor(() => World.NukeZones.ActiveZones().All(z => z.RegionSlot == slot), "the short zones to expire", 10);
        Assert.Single(World.NukeZones.ActiveZones());
        World.NukeZones.Deactivate(slot);
    }

    [Fact]
    public void AnUnreadableSurvivalLeaderboardIndexIsNotOverwritten()
    {
        // As an index that is locked or half written at the first load reads.
        string index = Path.Combine(Settings.Instance.ServerDataPath, "World", "SurvivalLeaderboard.json");
        Directory.CreateDirectory(Path.GetDirectoryName(index));
        File.WriteAllText(index, "[{");
        try
        {
            var leaderboard = new SurvivalLeaderboardManager(World);
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(SurvivalLeaderboardManager).GetMethod("EnsureLoaded", Private).Invoke(leaderboard, null);
            typeof(SurvivalLeaderboardManager).GetMethod("SaveIndex", Private).Invoke(leaderboard, null);
            Assert.Equal("[{", File.ReadAllText(index));
        }
        finally
        {
            File.Delete(index);
        }
    }
}

/// <summary>The world boot's error path: a game folder without the data files stops the boot at the world.</summary>
public class WorldBootFailureTests
{
    [Fact]
    public void ServerWithoutGameDataFailsAtTheWorldBoot()
    {
        var failure = Assert.Throws<AggregateException>(() => new TestServer(gameDirectory: TestServer.NewDir("nogame")));
        var startup = Assert.IsType<InvalidOperationException>(failure.InnerException);
        Assert.Contains("Init services", startup.Message);
        Assert.IsType<DirectoryNotFoundException>(startup.InnerException);
    }
}
