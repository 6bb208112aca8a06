using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.LogicDataSnapshots.Tests;

public class ComponentFindsTests
{
    public ComponentFindsTests() => Assert.True(ComponentTransformer.InitComponents());

    [Fact]
    public void NegativeAimPointRoundTrips()
    {
        var writer = new BitStream();
        new ActorProjectileSnapshotComponent.FirePoint { FireCount = 3, AimPoint = new Vector3(-1000, 250, -3) }.WriteBytes(writer);

        var got = new ActorProjectileSnapshotComponent.FirePoint(new BitStream(writer.GetBytes()));
        Assert.Equal(3, got.FireCount);
        Assert.Equal(-1000f, got.AimPoint.X, 0.01f);
        Assert.Equal(250f, got.AimPoint.Y, 0.01f);
        Assert.Equal(-3f, got.AimPoint.Z, 0.01f);
    }

    [Fact]
    public void PowerArmorExtraWithoutDataWritesEmptyPayload()
    {
        var sent = new ExtraPowerArmor_SnapshotComponent(ComponentActions.UpdateFromDefault, 0x012345u, 0u) { ExtraExists = true };

        var got = new ExtraPowerArmor_SnapshotComponent(sent.Header, new BitStream(sent.GetBytes()));
        Assert.True(got.ExtraExists);
        Assert.Equal((0u, ArmorState.None, false, (byte)0), (got.Data.id, got.Data.ArmorState, got.Data.AllowExit, got.Data.EquipmentCount));
    }
}
