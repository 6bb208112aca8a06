/*
 * Sends one 32-bit door entity id. It is read after the base constructor's part of the stream and
 * written after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_ActivateClientTeleportDoorMsg)]
public class TransportingActivateClientTeleportDoorMsg : BaseGameNetworkMessage
{
    public uint DoorEntityId { get; set; }

    public TransportingActivateClientTeleportDoorMsg(BitStream reader) : base(reader)
    {
        DoorEntityId = reader.ReadUInt32();
    }

    /// <summary>
    /// DoorEntityId stays at zero until the caller sets it.
    /// </summary>
    public TransportingActivateClientTeleportDoorMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(DoorEntityId);

        return b.GetBytes();
    }
}
