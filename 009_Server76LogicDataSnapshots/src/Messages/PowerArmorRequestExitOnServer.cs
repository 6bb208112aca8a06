/*
 * Requests leaving power armor on the server, naming the requested furniture by a 32-bit id. It is
 * the only field, read after the base part and written after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PowerArmorRequestExitOnServer)]
public class PowerArmorRequestExitOnServer : BaseGameNetworkMessage
{
    public uint uiRequestedFurnitureId { get; set; }

    public PowerArmorRequestExitOnServer(BitStream reader) : base(reader)
    {
        uiRequestedFurnitureId = reader.ReadUInt32();
    }

    public PowerArmorRequestExitOnServer()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(uiRequestedFurnitureId);
        return stream.GetBytes();
    }
}
