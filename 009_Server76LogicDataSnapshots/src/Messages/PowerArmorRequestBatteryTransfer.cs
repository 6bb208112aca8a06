/*
 * Requests a battery transfer for one entity, identified by a single 32-bit id. The reader
 * constructor reads it and GetBytes writes it back in the same form.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PowerArmorRequestBatteryTransfer)]
public class PowerArmorRequestBatteryTransfer : BaseGameNetworkMessage
{
    public uint EntityID { get; set; }

    public PowerArmorRequestBatteryTransfer(BitStream reader) : base(reader)
    {
        EntityID = reader.ReadUInt32();
    }

    public PowerArmorRequestBatteryTransfer()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(EntityID);
        return stream.GetBytes();
    }
}
