/*
 * Holds two length-prefixed lists, small storage type codes followed by 32-bit storage ids, each
 * preceded by a 16-bit count. Type codes use a bit width from Exponents.GetBitSizeForMaxValue(2f,
 * 23).
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataPlayerStorage : ExtraDataBase
{
	public ushort OrderedStorageTypeCount { get; set; }
	public List<byte> OrderedStorageTypes { get; set; }

	public ushort OrderedStorageIdCount { get; set; }
	public List<uint> OrderedStorageIds { get; set; }


	public ExtraDataPlayerStorage()
	{
		OrderedStorageTypes = [];
		OrderedStorageIds = [];
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Player_Storage;
	}

	public ExtraDataPlayerStorage(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		OrderedStorageTypeCount = reader.ReadUInt16();
		OrderedStorageTypes = [];
		for (int i = 0; i < OrderedStorageTypeCount; i++)
		{
			// Reading and writing call GetBitSizeForMaxValue with the same arguments, so the
			// widths match; changing one side alone misaligns the stream.
			OrderedStorageTypes.Add(reader.ReadByte(Exponents.GetBitSizeForMaxValue(2f, 23)));
		}
		OrderedStorageIdCount = reader.ReadUInt16();
		OrderedStorageIds = [];
		for (int j = 0; j < OrderedStorageIdCount; j++)
		{
			OrderedStorageIds.Add(reader.ReadUInt32());
		}
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}

	public override void WriteBytes(BitStream bs)
	{
		// The counts written come from the lists, not from the two count properties, which only
		// reflect what was last read.
		bs.WriteUInt16((ushort)OrderedStorageTypes.Count);
		foreach (byte orderedStorageType in OrderedStorageTypes)
		{
			bs.WriteByte(orderedStorageType, Exponents.GetBitSizeForMaxValue(2f, 23));
		}
		bs.WriteUInt16((ushort)OrderedStorageIds.Count);
		foreach (uint orderedStorageId in OrderedStorageIds)
		{
			bs.WriteUInt32(orderedStorageId);
		}
	}
}
