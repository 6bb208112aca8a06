/*
 * Reports an ArmorState value, packed as an enum to a bit width from
 * Exponents.GetBitSizeForMaxValue. The reader constructor and GetBytes pass identical arguments,
 * so both sides agree on how many bits the state takes.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PowerArmorEntryExitComplete)]
public class PowerArmorEntryExitComplete : BaseGameNetworkMessage
{
    public ArmorState PowerArmorState { get; set; }

    public PowerArmorEntryExitComplete(BitStream reader) : base(reader)
    {
        PowerArmorState = reader.ReadEnum<ArmorState>(Exponents.GetBitSizeForMaxValue(10f, 23));
    }

    public PowerArmorEntryExitComplete()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteEnum(PowerArmorState, Exponents.GetBitSizeForMaxValue(10f, 23));
        return stream.GetBytes();
    }
}
