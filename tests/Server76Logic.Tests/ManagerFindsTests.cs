using System.Net;
using GameDataStub;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Tests;

/// <summary>Fast travel, workshop pack-ins and blueprints, and camp object helpers.</summary>
[Collection("World")]
public class ManagerFindsTests(WorldFixture fixture)
{
    WorldStateService World => fixture.World;

    /// <summary>Another player linked to the world, as <see cref="WorldFixture.Join"/> links one.</summary>
    AccountSession Join(string name, ushort clientId)
    {
        var accounts = ServiceHost.GetService<AccountService>(false);
        accounts.CreateAccount(name, "secret", name);
        var player = accounts.Login(name, "secret");
        player.SetPlayerSession(new PlayerSession { Name = name, IsComplete = true, Level = 1 });
        player.SetGameLink(World, new IPEndPoint(IPAddress.Loopback, 9), clientId);
        return player;
    }

    [Fact]
    public void OnePlayersFastTravelCancelLeavesAnotherPlayersTripRunning()
    {
        var first = Join("traveller1", 201);
        var second = Join("traveller2", 202);
        try
        {
            var marker = World.ObjectManager[Forms.DoorRef];
            var request = new FastTravelRequestFastTravelToMapMarkerMsg { MapMarkerID = Forms.DoorRef, EventInstanceID = 0xABCDEF };
            World.FastTravelManager.FastTravel(first, request);
            World.FastTravelManager.FastTravel(second, request);
            World.FastTravelManager.CancelFastTravel(first);
            World.TimerService.Tick(4);

            Assert.NotEqual(marker.Position, first.ActiveActor.InitialPosition);
            Assert.Equal(marker.Position, second.ActiveActor.InitialPosition);
        }
        finally
        {
            first.Disconnect(immediate: true);
            second.Disconnect(immediate: true);
        }
    }
}
