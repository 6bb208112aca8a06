using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.LogicDataSnapshots.Tests;

public class MessageTests
{
    public MessageTests() => Assert.True(MessageTransformer.InitMessages());

    private static RequestActivateRefResultMsg Sample() =>
        MessageTransformer.New<RequestActivateRefResultMsg>(m =>
        {
            m.TargetObjectEID = 0x00ABCDEF;
            m.ActivationResult = ActivationResult.HackingGameLockout;
            m.Channel = 3;
            m.MessageFlag = 0x62;
        });

    private static BaseGameNetworkMessage Parse(MessageType type, byte[] bytes) =>
        MessageTransformer.ParseMessage(new UnprocessedMessage { Type = type, Bytes = bytes, Channel = 3, Flags = 0x62 }, false);

    [Fact]
    public void MessageRoundTripsThroughGetBytesAndParse()
    {
        var sent = Sample();
        var got = Assert.IsType<RequestActivateRefResultMsg>(Parse(sent.MessageType, sent.GetBytes()));

        Assert.Equal(MessageType.RequestActivateRefResultMsg, got.MessageType);
        Assert.Equal(sent.TargetObjectEID, got.TargetObjectEID);
        Assert.Equal(sent.ActivationResult, got.ActivationResult);
        Assert.Equal((byte)3, got.Channel);
        Assert.Equal((byte)0x62, got.MessageFlag);
        Assert.False(got.MarkedAsIncomplete);
        Assert.False(got.MarkedAsOverflow);
        // The copies named with an underscore stay out of the build, so the callers' class is the one registered.
        Assert.Equal(typeof(SecureTradingCampVendingShowItemSoldHudMessage), MessageTransformer.FindMessage(MessageType.SecureTradingCampVending_ShowItemSoldHudMessage));
    }

    [Fact]
    public void UnknownTypeIsDroppedAndBadLengthsAreMarked()
    {
        var bytes = Sample().GetBytes();
        Assert.Null(Parse(MessageType.UNKNOWNMESSAGETYPE, bytes));
        var sequence = new Sequence { UnprocessedMessages = [new UnprocessedMessage { Type = MessageType.UNKNOWNMESSAGETYPE, Bytes = bytes }] };
        Assert.Empty(MessageTransformer.ParseMessage(sequence, false));

        Assert.True(Parse(MessageType.RequestActivateRefResultMsg, bytes[..2]).MarkedAsOverflow);
        Assert.True(Parse(MessageType.RequestActivateRefResultMsg, [.. bytes, 0, 0]).MarkedAsIncomplete);
    }
}

public class ComponentTests
{
    public ComponentTests() => Assert.True(ComponentTransformer.InitComponents());
    private const uint EffectId = (uint)ComponentType.ActiveEffectSnapshotComponent;

    [Fact]
    public void ComponentRoundTripsThroughHeaderCompressionAndParse()
    {
        var sent = Assert.IsType<ActiveEffectSnapshotComponent>(ComponentTransformer.GetComponent(EffectId, 0x012345u, 7u));
        sent.Duration = 2.5f;
        sent.Elapsed = 40;
        sent.Magnitude = -1.25f;
        sent.SourceSpellID = 0x0004D2A1;
        sent.EffectItemIndex = 2;
        sent.MagicSystemCastingSource = CastingSource.Instant;
        sent.TargetID = 0x012345;
        sent.CasterID = 0x00FF0001;
        sent.DisplacementSpellID = 0;
        sent.HasConditions = true;
        sent.ConditionsTrue = false;

        var wire = Component.Compress(sent.GetBytes(), sent.Header);
        var (header, body) = Assert.Single(ComponentTransformer.ParseComponent(wire, 1));
        var got = Assert.IsType<ActiveEffectSnapshotComponent>(ComponentTransformer.ParseComponentBuffer(header, body));

        Assert.Equal(ComponentActions.UpdateFromDefault, got.Header.Action);
        Assert.Equal(0x012345u, got.Header.EntityId);
        Assert.Equal(EffectId, got.Header.ComponentId);
        Assert.Equal(7u, got.Header.ResourceId);
        Assert.Equal(sent.Duration, got.Duration);
        Assert.Equal(sent.Elapsed, got.Elapsed);
        Assert.Equal(sent.Magnitude, got.Magnitude);
        Assert.Equal(sent.SourceSpellID, got.SourceSpellID);
        Assert.Equal(sent.EffectItemIndex, got.EffectItemIndex);
        Assert.Equal(sent.MagicSystemCastingSource, got.MagicSystemCastingSource);
        Assert.Equal(sent.TargetID, got.TargetID);
        Assert.Equal(sent.CasterID, got.CasterID);
        Assert.Equal(sent.DisplacementSpellID, got.DisplacementSpellID);
        Assert.Equal(sent.HasConditions, got.HasConditions);
        Assert.Equal(sent.ConditionsTrue, got.ConditionsTrue);
        Assert.False(got.MarkedAsIncomplete);
    }

    [Fact]
    public void PathFieldsAfterTurnResultRoundTrip()
    {
        var sent = Assert.IsType<ActorPathComponent>(ComponentTransformer.GetComponent((uint)ComponentType.ActorPathComponent, 0x012345u, 0u));
        sent.IMovementQueryPathFollowing_PathFollowerTurnInPlaceResult = 2;
        sent.PathSequenceId = 9;
        sent.Failure = true;
        sent.RNodes.Add(new ActorPathComponent.RNode { Position = new Vector3(1, 2, 3) });

        var got = new ActorPathComponent(sent.Header, new BitStream(sent.GetBytes()));
        Assert.Equal((2, 9, true), (got.IMovementQueryPathFollowing_PathFollowerTurnInPlaceResult, got.PathSequenceId, got.Failure));
        Assert.Equal(new Vector3(1, 2, 3), Assert.Single(got.RNodes).Position);
    }

    [Theory]
    [InlineData(ActorValueComponentValueType.Short, -5f)]
    [InlineData(ActorValueComponentValueType.Byte, -0.5f)]
    public void NegativeActorValueWithoutModifiersRoundTrips(ActorValueComponentValueType type, float value)
    {
        var form = new ActorValueInfoForm { MinValue = -50, MaxValue = 20, Flags = ActorValueFlags.NoModifiers };
        var writer = new BitStream();
        new FloatActorValue(form, type) { Value = value }.WriteBytes(writer);

        var got = new FloatActorValue(new BitStream(writer.GetBytes()), form, false, false, type, 50);
        Assert.Equal(value, got.Value, 0.01f);
    }

    [Fact]
    public void UnknownIdAndOversizedBodyAreNotParsedAsComponents()
    {
        var header = new ComponentHeader { Action = ComponentActions.UpdateFromDefault, EntityId = 5, ComponentId = 0xFFF0, IsUncompressed = true };
        Assert.IsType<UnknownComponent>(ComponentTransformer.ParseComponentBuffer(header, [1, 2, 3]));

        header.SetComponentSize(3);
        var wire = Component.SerializeWithHeader([1, 2, 3], header);
        Assert.Single(ComponentTransformer.ParseComponent(wire, 1));
        Assert.Empty(ComponentTransformer.ParseComponent(wire[..^1], 1));
    }
}
