/*
 * Sends a bonus guess in the hacking game as a single 32-bit bonus index, read after the base
 * header and written back as the only payload field.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.HackingGameNet_BonusGuessMessage)]
public class HackingGameNetBonusGuessMessage : BaseGameNetworkMessage
{
    // m_bonusIndex
    public uint BonusIndex { get; set; }

    public HackingGameNetBonusGuessMessage(BitStream reader)
        : base(reader)
    {
        BonusIndex = reader.ReadUInt32();
    }

    public HackingGameNetBonusGuessMessage() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(BonusIndex);
        return writer.GetBytes();
    }
}
