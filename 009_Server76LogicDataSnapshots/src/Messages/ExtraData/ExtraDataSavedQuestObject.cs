/*
 * Quest object entry made of two 32-bit ids. The parameterless constructor sets both to zero and
 * tags the type; WriteBytes keeps the read order.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataSavedQuestObject : ExtraDataBase
{
	public uint QuestID { get; set; }
	public uint AliasID { get; set; }


	public ExtraDataSavedQuestObject(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
	{
		QuestID = reader.ReadUInt32();
		AliasID = reader.ReadUInt32();
	}

	public ExtraDataSavedQuestObject()
	{
		QuestID = 0u;
		AliasID = 0u;
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Saved_Quest_Object;
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt32(QuestID);
		writer.WriteUInt32(AliasID);
	}
}
