/*
 * Wraps one TESQuestInstanceEvent for the wire. When reading, the base constructor takes the
 * stream first and the nested event parses what follows. GetBytes appends that event's own
 * serialization after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TESQuestInstanceEvent_EventMsg)]
public class TESQuestInstanceEventEventMsg : BaseGameNetworkMessage
{
    public TESQuestInstanceEvent QuestInstanceEvent { get; set; }

    public TESQuestInstanceEventEventMsg(BitStream reader) : base(reader)
    {
        QuestInstanceEvent = new(reader);
    }

    public TESQuestInstanceEventEventMsg()
    {
        // A default event is created so that a message built here has an event for GetBytes to
        // write.
        QuestInstanceEvent = new();
    }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        QuestInstanceEvent.WriteBytes(b);

        return b.GetBytes();
    }
}
