/*
 * Carries an actor's combat targets as a snapshot component, encoded as a 32-bit count followed by
 * one 32-bit id per target, with the same layout on read and write.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActorCombatSnapshot)]
	public class ActorCombatSnapshot : Component
	{
		public List<uint> CombatTargets { get; set; }

		public ActorCombatSnapshot(ComponentHeader header, BitStream reader)
			: base(header)
		{
			// The count is taken from the stream, so a zero count yields an empty list and the
			// loop reads nothing further.
			uint count = reader.ReadUInt32();
			CombatTargets = new List<uint>();
			for (int i = 0; i < count; i++)
			{
				CombatTargets.Add(reader.ReadUInt32());
			}
		}

		public ActorCombatSnapshot(ComponentActions action, uint entity, uint resource)
		{
			CombatTargets = new List<uint>();
			Header.SetValues(action, entity, 83, resource, this);
		}

		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);
			// The count is taken from the list itself, so it always matches the ids written after
			// it.
			bitStream.WriteUInt32((uint)CombatTargets.Count);
			foreach (var targetId in CombatTargets)
			{
				bitStream.WriteUInt32(targetId);
			}
			return bitStream.GetBytes();
		}
	}
}
