/*
 * Encodes a quest event as a bit-packed event type, then a QuestKey that reads and writes itself,
 * then a 32-bit value, in that order.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TESQuestEvent_EventMsg)]
public class TESQuestEventEventMsg : BaseGameNetworkMessage
{
    public TESQuestEventType TESQuestEventType { get; set; }

    /// <summary>
    /// Initialized so that GetBytes can call WriteBytes on a message built with the parameterless
    /// constructor without hitting a null key.
    /// </summary>
    public QuestKey Questkey { get; set; } = new();

    public uint arValue { get; set; }

    public TESQuestEventEventMsg(BitStream reader)
        : base(reader)
    {
        // The width comes from Exponents.GetBitSizeForMaxValue(1, 23), and the writer uses the
        // same call.
        TESQuestEventType = (TESQuestEventType)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(1, 23));
        Questkey = new QuestKey(reader);
        arValue = reader.ReadUInt32();
    }

    public TESQuestEventEventMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt((uint)TESQuestEventType, Exponents.GetBitSizeForMaxValue(1, 23));
        Questkey.WriteBytes(message);
        message.WriteUInt32(arValue);
        return message.GetBytes();
    }
}
