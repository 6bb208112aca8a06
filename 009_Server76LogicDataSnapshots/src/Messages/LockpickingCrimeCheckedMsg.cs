/*
 * Reports the outcome of a lockpicking crime check as two single bits, trespass alarm and then
 * hide menu, read and written in that order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.LockpickingCrimeCheckedMsg)]
public class LockpickingCrimeCheckedMsg : BaseGameNetworkMessage
{
    public bool bTrespassAlarm { get; set; }
    public bool bHideMenu { get; set; }

    public LockpickingCrimeCheckedMsg(BitStream reader) : base(reader)
    {
        bTrespassAlarm = reader.ReadBit();
        bHideMenu = reader.ReadBit();
    }

    public LockpickingCrimeCheckedMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        // These are two bits only, and their order is the only thing that tells the two flags
        // apart.
        writer.WriteBit(bTrespassAlarm);
        writer.WriteBit(bHideMenu);

        return writer.GetBytes();
    }
}
