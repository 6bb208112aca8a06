/*
 * Syncs a list of 32-bit component values tagged for search, preceded by a 16-bit count.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SyncTaggedForSearchComponentsMsg)]
public class SyncTaggedForSearchComponentsMsg : BaseGameNetworkMessage
{
    /// <summary>
    /// Copy of the wire count, set only when decoding; GetBytes takes the count from
    /// SyncedComponents.
    /// </summary>
    public ushort SyncedComponentCount { get; set; }

    public List<uint> SyncedComponents { get; set; } = [];

    public SyncTaggedForSearchComponentsMsg(BitStream reader)
        : base(reader)
    {
        SyncedComponentCount = reader.ReadUInt16();

        for (var i = 0; i < SyncedComponentCount; i++)
        {
            SyncedComponents.Add(reader.ReadUInt32());
        }
    }

    public SyncTaggedForSearchComponentsMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        // The ushort cast wraps for lists longer than 65535, which would leave the count out of
        // step with the values that follow it.
        message.WriteUInt16((ushort)SyncedComponents.Count);
        foreach (var syncedComponent in SyncedComponents)
        {
            message.WriteUInt32(syncedComponent);
        }

        return message.GetBytes();
    }
}
