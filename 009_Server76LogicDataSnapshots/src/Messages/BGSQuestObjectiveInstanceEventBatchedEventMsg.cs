/*
 * Serializes a batch of quest objective events stored column by column. The layout is a 6-bit
 * count, then every event type, then every objective index, then every state. After these come the
 * quest, instance ID, announce state, progress, a time block and the sharing player ID. The
 * constructor fills three parallel lists from one count. GetBytes rebuilds that count from the
 * lists and writes the same layout, and NetworkedTimeManager reads and writes its own part of the
 * shared stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.BGSQuestObjectiveInstanceEvent_BatchedEventMsg)]
	public class BGSQuestObjectiveInstanceEventBatchedEventMsg : BaseGameNetworkMessage
	{
		public uint BatchCount { get; set; }

		public List<short> BGSQuestObjectiveInstanceEventType { get; set; } = new List<short>();

		public List<short> ObjectiveIndices { get; set; } = new List<short>();

		public List<QuestObjectiveState> QuestObjectiveStates { get; set; } = new List<QuestObjectiveState>();

		public Quests QuestIndex { get; set; }

		public uint QuestInstanceID { get; set; }

		public byte AnnounceState { get; set; }

		public byte ProgressMeter { get; set; }

		public NetworkedTimeManager timeManager { get; set; } = new NetworkedTimeManager();

		public uint SharedFromPlayerID { get; set; }

		public BGSQuestObjectiveInstanceEventBatchedEventMsg(BitStream reader) : base(reader)
		{
			// The 6-bit field limits a batch to 0–63 entries. BatchCount is only set here;
			// GetBytes ignores it.
			BatchCount = reader.ReadUInt(6);

			for (var i = 0; i < BatchCount; i++)
			{
				BGSQuestObjectiveInstanceEventType.Add(reader.ReadInt16(3));
			}

			for (var i = 0; i < BatchCount; i++)
			{
				ObjectiveIndices.Add(reader.ReadInt16());
			}

			for (var i = 0; i < BatchCount; i++)
			{
				QuestObjectiveStates.Add((QuestObjectiveState)reader.ReadUInt(3));
			}

			QuestIndex = reader.ReadQuest();
			QuestInstanceID = reader.ReadUInt32();
			AnnounceState = reader.ReadByte();
			ProgressMeter = reader.ReadByte();
			timeManager = new NetworkedTimeManager(reader);
			SharedFromPlayerID = reader.ReadUInt32();
		}

		public BGSQuestObjectiveInstanceEventBatchedEventMsg() {}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();

			// The largest list decides the count. For example, lists of sizes 3, 2 and 3 give a
			// count of 3.
			int count = Math.Max(BGSQuestObjectiveInstanceEventType.Count, 
								Math.Max(ObjectiveIndices.Count, QuestObjectiveStates.Count));

			if (count > 0)
			{
				// If any list is empty while another is not, the count drops to 0 and no entries
				// are written, since an empty list has no last element to repeat.
				if (BGSQuestObjectiveInstanceEventType.Count == 0 || 
					ObjectiveIndices.Count == 0 || 
					QuestObjectiveStates.Count == 0)
				{
					count = 0;
				}
			}

			writer.WriteUInt((uint)count, 6);

			for (int i = 0; i < count; i++)
			{
				// A shorter list repeats its last entry to fill the count. With two
				// ObjectiveIndices and a count of 3, entries [0], [1] and [1] are written, so the
				// reader gets the same number of items in each column.
				writer.WriteInt(BGSQuestObjectiveInstanceEventType[Math.Min(i, BGSQuestObjectiveInstanceEventType.Count - 1)], 3);
			}

			for (int i = 0; i < count; i++)
			{
				writer.WriteInt16(ObjectiveIndices[Math.Min(i, ObjectiveIndices.Count - 1)]);
			}

			for (int i = 0; i < count; i++)
			{
				writer.WriteUInt((uint)QuestObjectiveStates[Math.Min(i, QuestObjectiveStates.Count - 1)], 3);
			}

			writer.WriteQuest(QuestIndex);
			writer.WriteUInt32(QuestInstanceID);
			writer.WriteByte(AnnounceState);
			writer.WriteByte(ProgressMeter);
			timeManager.WriteBytes(writer);
			writer.WriteUInt32(SharedFromPlayerID);
			return writer.GetBytes();
		}
	}
}
