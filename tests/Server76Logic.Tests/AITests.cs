using System.Numerics;
using System.Reflection;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.WorldSpaceSim.Entities;
using Server76.Logic.WorldSpaceSim.Geometry;
using Server76.Logic.WorldSpaceSim.Nav;

namespace Server76.Logic.Tests;

/// <summary>
/// The stub cell's navmesh is loaded from the stand-in data's plugin (one NAVM over cell
/// 0,0), and the AI walks and fights on it.
/// </summary>
[Collection("World")]
public class AITests(WorldFixture fixture)
{
    private const uint Appalachia = WorldStateService.Appalachia;
    private WorldStateService World => fixture.World;

    [Fact]
    public void PathsAreFoundOnTheCellNavmeshAndNotOffIt()
    {
        var path = World.WorldSim.Pathfind(new Vector3(500, 500, 0), new Vector3(3500, 3000, 0), Appalachia, AgentProfile.Biped, 50);
        Assert.True(path.Success);
        Assert.Equal(new Vector3(3500, 3000, 0), path.Waypoints[^1], new Vector3EqualityWithin(64));
        // Cell 5,5 has no floor at all.
        Assert.False(World.WorldSim.IsOnNavmesh(new Vector3(5 * 4096 + 100, 5 * 4096 + 100, 0), Appalachia));
        Assert.False(World.WorldSim.Pathfind(new Vector3(500, 500, 0), new Vector3(5 * 4096 + 100, 5 * 4096 + 100, 0), Appalachia, AgentProfile.Biped, 50).Success);
    }

    [Theory]
    [InlineData("spamone")]
    [InlineData("spawn.ghoul")]
    public void ConsoleSpawnedEnemyTargetsThePlayerAndDropsHimWhenDead(string command)
    {
        // Spawned around the player, facing as he does: yaw π (a joined player's heading) looks
        // along -Y, away from the placed settler.
        var player = fixture.Player.ActiveActor;
        var yaw = new Vector3(0, 0, MathF.PI);
        player.SetPosition(new Vector3(3000, 3000, 0), yaw, Appalachia);
        var before = World.ActorManager.GetAIActors().Select(a => a.EntityId).ToHashSet();
        fixture.Server.Server.SendCommand($"{command} {WorldFixture.PlayerName}");
        Actor enemy = World.ActorManager.GetAIActors().Single(a => !before.Contains(a.EntityId));
        Assert.True(World.WorldSim.IsOnNavmesh(enemy.Position, Appalachia));
        // The player steps into its view; detection sees him across the open cell, combat takes
        // him as its target and the enemy closes in.
        player.SetPosition(enemy.Position - new Vector3(0, 400, 0), yaw, Appalachia);
        WorldFixture.WaitFor(() => enemy.AI.Combat.Target == player, "the enemy to target the player");
        WorldFixture.WaitFor(() => Vector3.Distance(enemy.Position, player.Position) < 300, "the enemy to move toward the player");

        // A dead actor's AI drops its target on the next tick and takes no other.
        enemy.SetDead("test", false, true, true);
        WorldFixture.WaitFor(() => enemy.AI.Combat.Target == null, "the dead enemy to drop its target");
    }

    [Fact]
    public void PlacedSettlerIsTickedByItsAIAndSeesThePlayer()
    {
        var settler = World.ActorManager.GetActor(GameDataStub.Forms.NpcRef);
        var player = fixture.Player.ActiveActor;
        // The player stands in the settler's view: its yaw's forward is (sin Z, cos Z).
        float yaw = settler.Rotation.Z;
        player.SetPosition(settler.Position + new Vector3(MathF.Sin(yaw), MathF.Cos(yaw), 0) * 300, Vector3.Zero, Appalachia);
        WorldFixture.WaitFor(() => settler.AI.Detector.VisibleActors.Contains(player), "the settler to see the player");
    }

    [Fact]
    public void NoEnemyIsSpawnedForAnUnknownPlayer()
    {
        int count = World.ActorManager.ActorCount;
        fixture.Server.Server.SendCommand("spamone nobody");
        Assert.Equal(count, World.ActorManager.ActorCount);
    }

    [Fact]
    public void CoverIsFoundBehindAWallThePeekSeesPast()
    {
        // Edge 0 (along y = 0) is a half-cover wall with the threat beyond it; the wall blocks
        // every sightline from its inner side.
        var floor = new Triangle(new Vector3(0, 0, 0), new Vector3(400, 0, 0), new Vector3(0, 400, 0), coverFlags: CoverFlags.Edge0HalfCover);
        var spot = CoverQuery.FindCover(new NavGraph([floor]), new Vector3(100, 100, 0), new Vector3(200, -1000, 0), 1000f,
            (eye, threat) => eye.Y < 0);
        Assert.Equal(new Vector3(200, 64, 0), spot?.Position);
    }

    [Fact]
    public void ACantDropRifleWithoutAScopeIsClassedAsARifle()
    {
        var babylon = new AIBabylon(World.ActorManager.GetActor(GameDataStub.Forms.NpcRef).AI, null);
        var rifle = new WeaponAmmoMapModel { WeaponType = WeaponTypes.Rifle, Flags = WeaponDataFlags.CantDrop };
        var style = typeof(AIBabylon).GetMethod("ClassifyWeapon", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(babylon, [rifle, null, false]);
        Assert.Equal("Rifle", style.ToString());
    }

    private sealed class Vector3EqualityWithin(float tolerance) : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 x, Vector3 y) => Vector3.Distance(x, y) <= tolerance;
        public int GetHashCode(Vector3 obj) => 0;
    }
}
