using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.LogicDataSnapshots.Tests;

public class MessageFindsTests
{
    [Fact]
    public void RepairReceiptKeepsItsComponentsThroughGetBytesAndRead()
    {
        var sent = new WorkshopNetworkReceiptMessage
        {
            ItemFormID = 0x1234,
            RequestType = 101,
            Operation = 110,
            Status = true,
            BuildCount = 2,
            Components = [new WorkshopNetworkReceiptMessage.WorkshopComponent { ComponentID = 5563642, RequiredCount = 99, AvailableCount = 3, AvailableCountAtWorkshop = 4 }],
        };
        var reader = new BitStream(sent.GetBytes());
        var got = new WorkshopNetworkReceiptMessage(reader);

        Assert.Equal(2u, got.BuildCount);
        var c = Assert.Single(got.Components);
        Assert.Equal((5563642u, (ushort)99, (ushort)3, (ushort)4), (c.ComponentID, c.RequiredCount, c.AvailableCount, c.AvailableCountAtWorkshop));
        Assert.False(reader.HasOverFlowed);
    }

    [Fact]
    public void SharedQuestsKeepEveryEntryThroughGetBytesAndRead()
    {
        var writer = new BitStream();
        writer.WriteUInt16(2);
        writer.WriteUInt32(0x1111);
        writer.WriteUInt32(0x2222);
        var reader = new BitStream(writer.GetBytes());

        var got = new BroadcastDisplayedSharedQuestsMsg(new BitStream(new BroadcastDisplayedSharedQuestsMsg(reader).GetBytes()));
        Assert.Equal([0x1111u, 0x2222u], got.Entries);
        Assert.Equal(reader.BitLength, reader.Position);
    }
}
