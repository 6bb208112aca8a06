/*
 * Holds five quest-category flags. The reader constructor and GetBytes move them one at a time
 * with ReadBit and WriteBit, in the same fixed order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerQuestAutoTrackMsg)]
public class PlayerQuestAutoTrackMsg : BaseGameNetworkMessage
{
    public bool MainQuests { get; set; }
    public bool SideQuests { get; set; }
    public bool MiscQuests { get; set; }
    public bool EventQuests { get; set; }
    public bool OtherQuests { get; set; }

    public PlayerQuestAutoTrackMsg(BitStream reader) : base(reader)
    {
        MainQuests = reader.ReadBit();
        SideQuests = reader.ReadBit();
        MiscQuests = reader.ReadBit();
        EventQuests = reader.ReadBit();
        OtherQuests = reader.ReadBit();
    }

    public PlayerQuestAutoTrackMsg()
    {
    }

    /// <summary>
    /// The write order Main, Side, Misc, Event, Other must match the constructor. Swapping two
    /// lines here would silently swap those flags on the receiving side.
    /// </summary>
    public override byte[] GetBytes()
    {
        var stream = CreateStream();

        stream.WriteBit(MainQuests);
        stream.WriteBit(SideQuests);
        stream.WriteBit(MiscQuests);
        stream.WriteBit(EventQuests);
        stream.WriteBit(OtherQuests);

        return stream.GetBytes();
    }
}
