/*
 * Reports a picked lock by the 32-bit id of the lock's target entity, which is the only field read
 * and written.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerPickedLockMsg)]
public class PlayerPickedLockMsg : BaseGameNetworkMessage
{
    public uint LockTargetEntityID { get; set; }

    public PlayerPickedLockMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        LockTargetEntityID = reader.ReadUInt32();
    }

    public PlayerPickedLockMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(LockTargetEntityID);
        return writer.GetBytes();
    }
}
