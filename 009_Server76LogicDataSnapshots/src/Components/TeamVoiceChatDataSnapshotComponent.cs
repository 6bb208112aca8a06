/*
 * Decodes and encodes a 16-bit count followed by that many VoiceData records, each a 32-bit ID
 * plus two bit-packed enums for chat status and channel type. The outer component passes its
 * reader to each VoiceData in turn and writes the records back through VoiceData.WriteBytes in
 * list order.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TeamVoiceChatDataSnapshotComponent)]
public class TeamVoiceChatDataSnapshotComponent : Component
{
    public ushort VoiceDataCount { get; set; }
    public List<VoiceData> Data { get; set; }

    public TeamVoiceChatDataSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        VoiceDataCount = reader.ReadUInt16();
        Data = [];
        // With a count of 0 no records are read and Data stays empty.
        for (int i = 0; i < VoiceDataCount; i++)
        {
            Data.Add(new VoiceData(reader));
        }
    }

    public TeamVoiceChatDataSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        Data = [];
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        // The count written is the list's size cast to 16 bits, not VoiceDataCount.
        writer.WriteUInt16((ushort)Data.Count);
        foreach (VoiceData data in Data)
        {
            data.WriteBytes(writer);
        }
        return writer.GetBytes();
    }

    public override string ToString()
    {
        return Common.ObjectToString.ToString(this);
    }

    public class VoiceData : Common.ObjectToStringBase
    {
        public uint Id { get; set; }
        public VivoxChatStatus VOICE_CHAT_STATUS { get; set; }
        public VivoxChannelType VIVOX_CHANNEL_TYPE { get; set; }

        public VoiceData(BitStream reader) : base()
        {
            Id = reader.ReadUInt32();
            // Both enum widths come from the same GetBitSizeForMaxValue call, and WriteBytes
            // repeats it so read and write widths agree.
            VOICE_CHAT_STATUS = reader.ReadEnum<VivoxChatStatus>(Exponents.GetBitSizeForMaxValue(4.0f, 23));
            VIVOX_CHANNEL_TYPE = reader.ReadEnum<VivoxChannelType>(Exponents.GetBitSizeForMaxValue(4.0f, 23));
        }

        public VoiceData()
        {
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(Id);
            writer.WriteEnum<VivoxChatStatus>(VOICE_CHAT_STATUS, Exponents.GetBitSizeForMaxValue(4.0f, 23));
            writer.WriteEnum<VivoxChannelType>(VIVOX_CHANNEL_TYPE, Exponents.GetBitSizeForMaxValue(4.0f, 23));
        }
    }
}
