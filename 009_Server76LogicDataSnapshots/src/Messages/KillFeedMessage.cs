/*
 * Reports a kill feed entry as the victim id and then the killer id, both 32-bit values. Changing
 * the order on only one side would swap the two roles.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.KillFeedMessage)]
public class KillFeedMessage : BaseGameNetworkMessage
{
    public uint VictimEID { get; set; }
    public uint KillerEID { get; set; }

    public KillFeedMessage(BitStream reader) : base(reader)
    {
        VictimEID = reader.ReadUInt32();
        KillerEID = reader.ReadUInt32();
    }

    public KillFeedMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(VictimEID);
        writer.WriteUInt32(KillerEID);

        return writer.GetBytes();
    }
}
