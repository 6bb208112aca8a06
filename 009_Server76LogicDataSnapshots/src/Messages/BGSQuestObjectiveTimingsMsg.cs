/*
 * Serializes objective timing data in this order: two 32-bit server times, two 64-bit client
 * times, a 6-bit batch count with three columns of per-event values, and then one objective's
 * instance ID, index, state, announce state, progress, timer flag and sharing player. GetBytes
 * mirrors the constructor field for field, so a change to one order must be made in the other.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BGSQuestObjectiveTimingsMsg)]
	public class BGSQuestObjectiveTimingsMsg : BaseGameNetworkMessage
	{
		public uint serverTimeMS0 { get; set; }
		public uint serverTimeMS1 { get; set; }
		public long ClientReceivedTime { get; set; }
		public long ClientUIUpdatedTime { get; set; }

		public uint BatchCount { get; set; }
		public List<uint> InstanceEventTypes { get; set; } = new List<uint>();
		public List<ushort> ObjectiveIndices { get; set; } = new List<ushort>();
		public List<uint> QuestObjectiveStats { get; set; } = new List<uint>();
		public uint QuestInstanceID { get; set; }
		public ushort Index { get; set; }
		public uint QuestObjectiveState { get; set; }
		public byte AnnounceState { get; set; }
		public byte ProgressMeter { get; set; }
		public bool hasTimer { get; set; }
		public uint SharedFromPlayerID { get; set; }

		public BGSQuestObjectiveTimingsMsg(BitStream reader) : base(reader)
		{
			serverTimeMS0 = reader.ReadUInt32();
			serverTimeMS1 = reader.ReadUInt32();
			ClientReceivedTime = reader.ReadInt64();
			ClientUIUpdatedTime = reader.ReadInt64();
			// A single count is read and used for all three lists. GetBytes never consults
			// BatchCount.
			BatchCount = reader.ReadUInt(6);

			for (int i = 0; i < this.BatchCount; i++)
			{
				InstanceEventTypes.Add(reader.ReadUInt(3));
			}

			for (int i = 0; i < this.BatchCount; i++)
			{
				ObjectiveIndices.Add(reader.ReadUInt16());
			}

			for (int i = 0; i < this.BatchCount; i++)
			{
				QuestObjectiveStats.Add(reader.ReadUInt(3));
			}

			QuestInstanceID = reader.ReadUInt32();
			Index = reader.ReadUInt16();
			// The width comes from Exponents.GetBitSizeForMaxValue(7, 23). GetBytes calls it with
			// the same arguments, so both sides use the same width.
			QuestObjectiveState = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(7, 23));
			AnnounceState = reader.ReadByte();
			ProgressMeter = reader.ReadByte();
			hasTimer = reader.ReadBit();
			SharedFromPlayerID = reader.ReadUInt32();
		}

		public BGSQuestObjectiveTimingsMsg() {}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteUInt32(serverTimeMS0);
			writer.WriteUInt32(serverTimeMS1);
			writer.WriteInt64(ClientReceivedTime);
			writer.WriteInt64(ClientUIUpdatedTime);
			// Only InstanceEventTypes sets the written count, while the other two lists are
			// written in full, so all three must have the same length. With 2 types and 3 indices,
			// the reader takes 2 indices and then reads the third index's bits as state values.
			writer.WriteUInt((uint)InstanceEventTypes.Count, 6);

			foreach (var item in InstanceEventTypes)
			{
				writer.WriteUInt(item, 3);
			}

			foreach (var item in ObjectiveIndices)
			{
				writer.WriteUInt16(item);
			}

			foreach (var item in QuestObjectiveStats)
			{
				writer.WriteUInt(item, 3);
			}

			writer.WriteUInt32(QuestInstanceID);
			writer.WriteUInt16(Index);
			writer.WriteUInt(QuestObjectiveState, Exponents.GetBitSizeForMaxValue(7, 23));
			writer.WriteByte(AnnounceState);
			writer.WriteByte(ProgressMeter);
			writer.WriteBit(hasTimer);
			writer.WriteUInt32(SharedFromPlayerID);
			return writer.GetBytes();
		}
	}
}
