/*
 * Reports that a player activated an explosion timer. The entity is named by one 32-bit id, read
 * and written as a full uint.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerActivatedExplosionTimerMsg)]
public class PlayerActivatedExplosionTimerMsg : BaseGameNetworkMessage
{
    public uint EntityId { get; set; }

    public PlayerActivatedExplosionTimerMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        EntityId = reader.ReadUInt32();
    }

    public PlayerActivatedExplosionTimerMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(EntityId);
        return writer.GetBytes();
    }
}
