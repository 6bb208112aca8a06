/*
 * Carries two endpoint IDs and their connection types as four 32-bit values. Both the reader and
 * the writer handle the two endpoints first, then the two connection types, in the same order.
 */
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages.Models
{
	public class WireData : Common.ObjectToStringBase
	{
		public uint Endpoint0 { get; set; }
		public uint Endpoint1 { get; set; }
		public uint ConnectType0 { get; set; }
		public uint ConnectType1 { get; set; }

		public WireData(BitStream reader)
		{
			Endpoint0 = reader.ReadUInt32();
			Endpoint1 = reader.ReadUInt32();
			ConnectType0 = reader.ReadUInt32();
			ConnectType1 = reader.ReadUInt32();
		}

		public WireData() { }

		public void WriteBytes(BitStream bs)
		{
			bs.WriteUInt32(Endpoint0);
			bs.WriteUInt32(Endpoint1);
			bs.WriteUInt32(ConnectType0);
			bs.WriteUInt32(ConnectType1);
		}
	}
}
