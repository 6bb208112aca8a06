/*
 * Serializes a blueprint name followed by a 16-bit count of 32-bit reference IDs. The name is read
 * with ReadBitMsgStringWithLengthInfo and written with WriteString in ToSerializedString
 * length-info mode.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.Blueprints_CreateBlueprintMessage)]
	public class BlueprintsCreateBlueprintMessage : BaseGameNetworkMessage
	{
		public string Name { get; set; }
		public ushort ReferencesIDCount { get; set; }

		public List<uint> ReferencesID { get; set; } = new List<uint>();

		public BlueprintsCreateBlueprintMessage(BitStream reader) : base(reader)
		{
			Name = reader.ReadBitMsgStringWithLengthInfo();
			ReferencesIDCount = reader.ReadUInt16();
			for(int i = 0; i < ReferencesIDCount; i++)
			{
				ReferencesID.Add(reader.ReadUInt32());
			}
		}

		public BlueprintsCreateBlueprintMessage()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteString(Name, true, BitStream.LengthInfoType.ToSerializedString);
			// The count is taken from the list, so ReferencesIDCount is ignored on write. The
			// ushort cast keeps only the low 16 bits.
			writer.WriteUInt16((ushort)ReferencesID.Count);
			foreach(uint item in ReferencesID)
			{
				writer.WriteUInt32(item);
			}
			return writer.GetBytes();
		}
	}
}
