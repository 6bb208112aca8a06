/*
 * Carries a list of keyword-to-reference links with a 16-bit count header. When the count is zero,
 * neither the transient bit nor any entries follow. For example, two links take 16 count bits, one
 * transient bit, then two entries.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataLinkedRef : ExtraDataBase
{
	/// <summary>
	/// One link entry: a keyword index read through ReadKeywordIndex, followed by a 32-bit
	/// reference id, with WriteBytes in the same order.
	/// </summary>
	public class ExtraLinkedRefKeywordList
	{
		public uint KeywordIndex { get; set; }
		public uint RefID { get; set; }

		public ExtraLinkedRefKeywordList(BitStream reader)
		{
			KeywordIndex = reader.ReadKeywordIndex();
			RefID = reader.ReadUInt32();
		}

		public void WriteBytes(BitStream writer)
		{
			writer.WriteKeywordIndex(KeywordIndex);
			writer.WriteUInt32(RefID);
		}

		public ExtraLinkedRefKeywordList()
		{
		}

		public override string ToString()
		{
			return ObjectToString.ToString(this);
		}
	}
	public ushort linkCount { get; set; }
	public bool bTransientRef { get; set; }

	public List<ExtraLinkedRefKeywordList> refDatas { get; set; } = [];


	/// <summary>
	/// A zero count returns before the transient bit, so bTransientRef keeps its default of false.
	/// </summary>
	public ExtraDataLinkedRef(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		linkCount = reader.ReadUInt16();
		if (linkCount == 0)
		{
			return;
		}
		bTransientRef = reader.ReadBit();
		for (int i = 0; i < linkCount; i++)
		{
			refDatas.Add(new ExtraLinkedRefKeywordList(reader));
		}
	}


	public ExtraDataLinkedRef()
	{
		refDatas = new List<ExtraLinkedRefKeywordList>();
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Linked_Ref;
	}

	public override void WriteBytes(BitStream writer)
	{
		// The header is taken from refDatas.Count, not linkCount, so adding or removing entries is
		// enough and linkCount is never updated by writing.
		writer.WriteUInt16((ushort)refDatas.Count);
		if (refDatas.Count == 0)
		{
			return;
		}
		writer.WriteBit(bTransientRef);
		foreach (var refData in refDatas)
		{
			refData.WriteBytes(writer);
		}
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}
}
