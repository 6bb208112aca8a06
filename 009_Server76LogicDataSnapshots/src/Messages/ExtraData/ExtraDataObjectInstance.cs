/*
 * Describes an item instance: a 16-bit index, a signed 16-bit level, a durability float, and a
 * byte-counted list of mods. Each mod is a 16-bit index, a byte, and a disabled bit. Clone copies
 * the mod entries so the copy can be edited on its own.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataObjectInstance : ExtraDataBase
{
	public ushort ItemIndex { get; set; }
	public short ItemInstanceLevel { get; set; }
	public float DurabilityRoll { get; set; }
	public byte ModCount { get; set; }

	public List<ItemMods> ModList { get; set; }

	public class ItemMods
	{
		public ushort index { get; set; }
		public byte ModData_Index { get; set; }
		public bool ModData_Disabled { get; set; }

		public ItemMods(BitStream reader)
		{
			index = reader.ReadUInt16();
			ModData_Index = reader.ReadByte();
			ModData_Disabled = reader.ReadBit();
		}

		public ItemMods()
		{
		}

		public void WriteBytes(BitStream writer)
		{
			writer.WriteUInt16(index);
			writer.WriteByte(ModData_Index);
			writer.WriteBit(ModData_Disabled);
		}

		public override string ToString()
		{
			return ObjectToString.ToString(this);
		}
	}

	public ExtraDataObjectInstance(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData type) : base(type)
	{
		ItemIndex = reader.ReadUInt16();
		// The argument asks for 16 bits, the same width WriteInt16 is paired with on write.
		ItemInstanceLevel = reader.ReadInt16(16);
		DurabilityRoll = reader.ReadFloat();
		ModCount = reader.ReadByte();
		// The byte count caps the list at 255 entries; it is also used as the initial capacity.
		ModList = new List<ItemMods>(ModCount);
		for (int i = 0; i < ModCount; i++)
		{
			ModList.Add(new ItemMods(reader));
		}
	}

	public ExtraDataObjectInstance()
	{
		ModList = [];
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Objectinstance;
	}

	/// <summary>
	/// After the base clone, ModList is replaced with new ItemMods objects so the two instances
	/// share no entries; a null list becomes an empty one.
	/// </summary>
	public override ExtraDataBase Clone()
	{
		ExtraDataObjectInstance obj = (ExtraDataObjectInstance)base.Clone();
		var modList = ModList;
		obj.ModList = modList?.Select(m => new ItemMods
		{
			index = m.index,
			ModData_Index = m.ModData_Index,
			ModData_Disabled = m.ModData_Disabled
		}).ToList() ?? [];
		return obj;
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteUInt16(ItemIndex);
		writer.WriteInt16(ItemInstanceLevel);
		writer.WriteFloat(DurabilityRoll);
		// The count is cast to a byte, so the reader sees Count modulo 256; for example, 256 mods
		// would be read back as zero.
		writer.WriteByte((byte)ModList.Count);
		foreach (var mod in ModList)
		{
			mod.WriteBytes(writer);
		}
	}

	public override string ToString()
	{
		return ObjectToString.ToString(this);
	}
}
