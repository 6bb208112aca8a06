/*
 * Text display entry: a fixed run of sequence, message, quest, instance, flag, entity, and handle
 * fields, then an optional name string and a 16-bit id. Reading takes the tail only when
 * overrideName is true and at least 32 bits remain. Writing adds the tail only when the name is
 * non-empty and CustomID is above zero.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataTextDisplayData : ExtraDataBase
{
	public uint StreamingDataSequenceNumber { get; set; }
	public uint MessageFormIndex1 { get; set; }
	public uint QuestFormIndex { get; set; }
	public uint MessageFormIndex2 { get; set; }
	public uint QuestInstanceId { get; set; }
	public bool ResetOverrideName { get; set; }
	public uint EntityID { get; set; }
	public uint ServerHandle { get; set; }
	public string ItemName { get; set; }
	public ushort CustomID { get; set; }


	public ExtraDataTextDisplayData(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type, bool overrideName = true) : base(type)
	{
		StreamingDataSequenceNumber = reader.ReadUInt32();
		MessageFormIndex1 = reader.ReadMessageIndex();
		QuestFormIndex = reader.ReadQuestIndex();
		MessageFormIndex2 = reader.ReadMessageIndex();
		QuestInstanceId = reader.ReadUInt32();
		ResetOverrideName = reader.ReadBit();
		EntityID = reader.ReadUInt32();
		ServerHandle = reader.ReadUInt32();
		// For example, with Position 200 and BitLength 220, 232 exceeds 220, so the tail is
		// skipped and ItemName becomes empty even when the caller asked for it.
		if (reader.Position + 32 > reader.BitLength)
		{
			overrideName = false;
		}
		if (overrideName)
		{
			ItemName = reader.ReadBitMsgStringWithLengthInfo();
			CustomID = reader.ReadUInt16();
		}
		else
		{
			ItemName = string.Empty;
			CustomID = 0;
		}
	}

	public ExtraDataTextDisplayData()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Textdisplay_Data;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(StreamingDataSequenceNumber);
		writer.WriteMessageIndex(MessageFormIndex1);
		writer.WriteQuestIndex(QuestFormIndex);
		writer.WriteMessageIndex(MessageFormIndex2);
		writer.WriteUInt32(QuestInstanceId);
		writer.WriteBit(ResetOverrideName);
		writer.WriteUInt32(EntityID);
		writer.WriteUInt32(ServerHandle);
		// Either condition failing omits both tail fields, so an empty name or a zero CustomID is
		// written the same way as no override.
		if (!string.IsNullOrEmpty(ItemName) && CustomID > 0)
		{
			writer.WriteString(ItemName);
			writer.WriteUInt16(CustomID);
		}
	}
}
