/*
 * Reads and writes a network message that carries a count-prefixed list of infraction entries over
 * a bit stream. The reading constructor takes a 16-bit count and then decodes that many entries,
 * each reading its own fields in a fixed order. GetBytes writes the entries back in the same
 * order, after the stream set up by CreateStream.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

// byte[] includes 2 bytes denoting count at the beginning of the message...


[MessageTypeId(MessageType.GameValidationInfractionNotify)]
public class GameValidationInfractionNotify : BaseGameNetworkMessage
{
    // m_infractionCount
    public ushort InfractionCount { get; set; }

    // m_infractions
    public List<InfractionEntry> Infractions { get; set; } = new();

    public GameValidationInfractionNotify(BitStream reader)
        : base(reader)
    {
        InfractionCount = reader.ReadUInt16();
        // The loop runs exactly as many times as the decoded count says, so a count of zero leaves
        // Infractions empty.
        for (var i = 0; i < InfractionCount; i++)
        {
            Infractions.Add(new InfractionEntry(reader));
        }
    }

    public GameValidationInfractionNotify() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        // The prefix comes from the list's length, not from InfractionCount, so changing only the
        // property has no effect on the output.
        writer.WriteUInt16((ushort)Infractions.Count);
        foreach (var elem in Infractions)
        {
            elem.Write(writer);
        }

        return writer.GetBytes();
    }

    /// <summary>
    /// Inner struct for m_infractions.
    /// </summary>
    public struct InfractionEntry
    {
        // m_infraction - UInt9 (offset is 1)
        // Enum type: gv_infraction (server-implementation-internal.rkt)
        public int Infraction { get; set; }

        // m_iFlex0 - UInt32
        public int iFlex0 { get; set; }

        // m_iFlex1 - UInt32
        public int iFlex1 { get; set; }

        // m_Flex2 - BitMsgString
        public string Flex2 { get; set; }

        public InfractionEntry(BitStream reader)
        {
            // The wire holds the value plus one in 9 bits: a stored 5 becomes Infraction 4, and a
            // stored 0 becomes -1.
            Infraction = reader.ReadInt(9) - 1;
            iFlex0 = reader.ReadInt32();
            iFlex1 = reader.ReadInt32();
            Flex2 = reader.ReadNullTerminatedString();
        }

        public void Write(BitStream writer)
        {
            // Adds back the one that is subtracted when reading, so an Infraction of 4 is written
            // as 5.
            writer.WriteInt(Infraction + 1, 9);
            writer.WriteInt32(iFlex0);
            writer.WriteInt32(iFlex1);
            writer.WriteBitMsgStringAligned(Flex2);
        }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }
    }
}
