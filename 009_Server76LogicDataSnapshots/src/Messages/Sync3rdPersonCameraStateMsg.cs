/*
 * Syncs whether the player is in the third-person camera as a single bit, read and written the
 * same way.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Sync3rdPersonCameraStateMsg)]
public class Sync3rdPersonCameraStateMsg : BaseGameNetworkMessage
{
    public bool bIn3rdPersonCamera { get; set; }

    public Sync3rdPersonCameraStateMsg(BitStream reader)
        : base(reader)
    {
        bIn3rdPersonCamera = reader.ReadBit();
    }

    public Sync3rdPersonCameraStateMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteBit(bIn3rdPersonCamera);
        return message.GetBytes();
    }
}
