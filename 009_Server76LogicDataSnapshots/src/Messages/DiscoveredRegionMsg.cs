/*
 * Reports a discovered region by its 32-bit location form ID, which is decoded after the base
 * header and written back as the only payload field.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DiscoveredRegionMsg)]
public class DiscoveredRegionMsg : BaseGameNetworkMessage
{
    // m_locationFormID

    public uint LocationFormID { get; set; }

    public DiscoveredRegionMsg(BitStream reader)
        : base(reader)
    {
        LocationFormID = reader.ReadUInt32();
    }

    public DiscoveredRegionMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(LocationFormID);
        return writer.GetBytes();
    }
}
