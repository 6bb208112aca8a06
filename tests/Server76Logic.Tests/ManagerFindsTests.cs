using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Numerics;
using System.Reflection;
using System.Text;
using GameDataStub;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Timers;

namespace Server76.Logic.Tests;

/// <summary>Fast travel, workshop pack-ins and reservations, enable parents and camp object helpers.</summary>
[Collection("World")]
public class ManagerFindsTests(WorldFixture fixture)
{
    WorldStateService World => fixture.World;

    /// <summary>A player whose messages stay queued: linked without the world's peer loops.</summary>
    internal static AccountSession Offline(WorldStateService world, ushort clientId)
    {
        var player = new AccountSession(new Account { Id = clientId, Username = "offline" + clientId });
        player.SetGameLink(null, new IPEndPoint(IPAddress.Loopback, 9), clientId);
        player.SetActiveActor(new Actor(world.PoolService.GetFreeID(PoolTypes.ENTITY), 7, player));
        return player;
    }

    internal static ConcurrentDictionary<uint, TimerEntry> Timers(WorldStateService world) =>
        (ConcurrentDictionary<uint, TimerEntry>)typeof(TimerManager).GetField("callbacks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(world.TimerService);

    [Fact]
    public void OnePlayersFastTravelCancelLeavesAnotherPlayersTripRunning()
    {
        var first = WorldFixture.Join(World, new IPEndPoint(IPAddress.Loopback, 9), "traveller1", 201);
        var second = WorldFixture.Join(World, new IPEndPoint(IPAddress.Loopback, 9), "traveller2", 202);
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

    [Fact]
    public void PlacingAPackInOfSeveralObjectsSendsOneReceipt()
    {
        // A pack-in of the stub cell, whose references make several objects.
        const uint packin = 0x00F76F00, workshop = 0x00F76F01;
        var cache = (ConcurrentDictionary<uint, TESForm>)typeof(ESMService).GetField("rawTypedCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(World.ESM);
        cache[packin] = new PKIN { Signature = "PKIN", FormID = packin, Cell = Forms.Cell };
        World.WorkshopNetManager.Workshops[workshop] = new Workshop { objects = [] };
        var player = Offline(World, 203);
        try
        {
            World.WorkshopNetManager.PlacePackin(player, new WorkshopNetworkPlacePackinMessage
            {
                WorkshopID = workshop, PlacedPackinFormID = packin, LocationData = new() { Position = new Vector3(60000, 60000, 0) }
            });

            Assert.True(World.WorkshopNetManager.Workshops[workshop].objects.Count > 1);
            var receipt = MessageTransformer.New<WorkshopNetworkReceiptMessage>().MessageType;
            Assert.Single(player.QueuedMessages, m => m.MessageType == receipt);
        }
        finally
        {
            foreach (var placed in World.WorkshopNetManager.Workshops[workshop].objects)
                World.ObjectManager.RemoveObject(placed.objectID, placed.objectData.ResourceId, placed.objectData.ReferenceFormID, true);
            World.WorkshopNetManager.Workshops.TryRemove(workshop, out _);
            cache.TryRemove(packin, out _);
        }
    }

    [Fact]
    public void CancellingReservationsInAnEmptyWorkshopSendsOneReceipt()
    {
        const uint workshop = 0x00F76F02;
        World.WorkshopNetManager.Workshops[workshop] = new Workshop { objects = [] };
        var player = Offline(World, 206);
        player.ActiveActor.inWorkShopID = workshop;
        try
        {
            World.WorkshopNetManager.ReserveItemMessageCancel(player, new WorkshopNetworkReserveItemMessageCancel());
            var receipt = MessageTransformer.New<WorkshopNetworkReceiptMessage>().MessageType;
            Assert.Single(player.QueuedMessages, m => m.MessageType == receipt);
        }
        finally
        {
            World.WorkshopNetManager.Workshops.TryRemove(workshop, out _);
        }
    }

    [Fact]
    public void ReferenceThatIsItsOwnEnableParentIsEnabled()
    {
        // A reference outside the data, registered as its own enable parent.
        const uint reference = 0x00F76FE0;
        var children = (ConcurrentDictionary<uint, List<(uint Child, bool ChildStartsEnabled)>>)typeof(CellManager).GetField("enableParentChildren", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(World.CellManager);
        var overrides = (ConcurrentDictionary<uint, bool>)typeof(CellManager).GetField("enableStateOverrides", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(World.CellManager);
        children[reference] = [(reference, false)];
        try
        {
            Assert.True(World.CellManager.SetWorldReferenceEnabled(reference, true));
            Assert.True(overrides[reference]);
        }
        finally
        {
            children.TryRemove(reference, out _);
            overrides.TryRemove(reference, out _);
        }
    }

    [Fact]
    public void CampHelperCheckStopsOnceItsObjectIsDisabled()
    {
        var player = Offline(World, 204);
        typeof(Actor).GetProperty(nameof(Actor.CampId)).SetValue(player.ActiveActor, Forms.DoorRef);
        // Far from the stub cell, so the helper stays out of the other world tests.
        var host = World.ObjectManager.TrackObject(0xFD01F0B0, hasLocation: true, position: new Vector3(60000, 60000, 0), locationId: WorldStateService.Appalachia);
        var vmad = new VMAD { Scripts = [new() { Scriptname = nameof(CampObjectScript), Properties =
            [new() { Propertyname = "ActorBaseToSpawn", Propertytype = VMADType.Object, Data = new() { ObjectData = new() { FormID = Forms.Npc } } }] }] };
        var timers = Timers(World);
        IEnumerable<TimerEntry> CampChecks() => timers.Values.Where(t => t.Callback.Method.DeclaringType?.DeclaringType == typeof(CampObjectScript));

        new CampObjectScript(vmad, World).Run(player, host);
        Assert.Single(CampChecks());
        host.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = true);
        World.TimerService.Tick(1.5f);

        Assert.Empty(CampChecks());
    }
}

/// <summary>A server whose data holds the power armor recall cooldown, added by a mod as a game setting.</summary>
public class PowerArmorRecallTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;

    [Fact]
    public void StandingSuitIsRecalledAfterTheCooldownSettingInMilliseconds()
    {
        string mods = Path.Combine(TestServer.NewDir("serverdata"), "Mods");
        ModFileTests.AddMod(mods, "Cooldown", new { ModName = "Cooldown", EsmDefinitions = new[] { "esm.json" } }, ("esm.json", Encoding.UTF8.GetBytes("""
            { "Records": [ { "Signature": "GMST", "FormId": "000800", "EditorId": "fPowerArmorBeaconCooldownMs", "Fields": [ { "Sig": "DATA", "Float": 60000 } ] } ] }
            """)));
        ModFileTests.Enable(mods, "Cooldown");
        using var server = new TestServer(Path.GetDirectoryName(mods));
        var world = ServiceHost.GetService<WorldStateService>(false);
        var frame = world.ObjectManager.TrackObject(0xFD01F0C0);

        typeof(PowerArmorManager).GetMethod("TrackDeployedFrame", Any).Invoke(world.PowerArmor, [ManagerFindsTests.Offline(world, 205).ActiveActor, frame.EntityId, null]);

        object deployed = ((IDictionary)typeof(PowerArmorManager).GetField("deployedFrames", Any).GetValue(world.PowerArmor))[frame.EntityId];
        Assert.Equal(60, ManagerFindsTests.Timers(world)[(uint)deployed.GetType().GetField("TimerId").GetValue(deployed)].CallTime);
    }
}
