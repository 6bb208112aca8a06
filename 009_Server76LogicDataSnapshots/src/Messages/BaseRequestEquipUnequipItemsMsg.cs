/*
 * Serializes a 16-bit item count, that many 32-bit item IDs and a one-bit equip flag. Unlike the
 * other messages here, it has no MessageTypeId attribute.
 */
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
	public class BaseRequestEquipUnequipItemsMsg : BaseGameNetworkMessage
	{
		public ushort ItemListCount { get; set; }
		public List<uint> ItemList { get; set; } = new List<uint>();
		public bool Equip { get; set; }

		public BaseRequestEquipUnequipItemsMsg(BitStream reader) : base(reader)
		{
			ItemListCount = reader.ReadUInt16();

			for (int i = 0; i < ItemListCount; i++)
			{
				ItemList.Add(reader.ReadUInt32());
			}
			Equip = reader.ReadBit();
		}

		public BaseRequestEquipUnequipItemsMsg()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			// The count is taken from the list, so ItemListCount is ignored. The ushort cast keeps
			// only the low 16 bits, so 65536 items would be written as 0.
			writer.WriteUInt16((ushort)ItemList.Count);

			foreach (var item in ItemList)
			{
				writer.WriteUInt32(item);
			}
			writer.WriteBit(Equip);
			return writer.GetBytes();
		}
	}
}
