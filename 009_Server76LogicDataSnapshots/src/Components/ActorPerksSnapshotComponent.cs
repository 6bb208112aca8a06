/*
 * Holds an actor's perk list and serializes it as a 16-bit count followed by one perk index per
 * entry, read through ReadPerkIndex and written through WritePerkIndex.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActorPerksSnapshotComponent)]
	public class ActorPerksSnapshotComponent : Component
	{
		public ushort Count { get; set; }
		public List<uint> Perks { get; set; } = new();

		public ActorPerksSnapshotComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			Count = reader.ReadUInt16();
			Perks = new List<uint>(Count);
			for (int i = 0; i < Count; i++)
			{
				Perks.Add(reader.ReadPerkIndex());
			}
		}

		public ActorPerksSnapshotComponent(ComponentActions action, uint entity, uint resource)
		{
			Header.SetValues(action, entity, 11, resource, this);
			Perks = new List<uint>();
		}

		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);
			// Count is filled only when reading; the count written is taken from Perks itself, so
			// callers edit the list alone.
			bitStream.WriteUInt16((ushort)Perks.Count);
			for (int i = 0; i < Perks.Count; i++)
			{
				bitStream.WritePerkIndex(Perks[i]);
			}
			return bitStream.GetBytes();
		}
	}
}
