/*
 * Holds one active magic effect's state as a snapshot component that is read from and written to a
 * bit stream. The reading constructor and GetBytes handle the fields in the same order and at the
 * same widths, so any change to one must be mirrored in the other. The second constructor only
 * stamps the header with type value 22 and leaves every field at its default for the caller to
 * fill before GetBytes.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActiveEffectSnapshotComponent)]
	public class ActiveEffectSnapshotComponent : Component
	{
		public float Duration { get; set; }
		public uint Elapsed { get; set; }
		public float Magnitude { get; set; }
		public uint SourceSpellID { get; set; }
		public uint EffectItemIndex { get; set; }
		public CastingSource MagicSystemCastingSource { get; set; }
		public uint TargetID { get; set; }
		public bool HasCaster { get; set; }
		public uint CasterID { get; set; }
		public uint DisplacementSpellID { get; set; }
		public bool HasConditions { get; set; }
		public bool ConditionsTrue { get; set; }

		public ActiveEffectSnapshotComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			Duration = reader.ReadFloat();
			Elapsed = reader.ReadUInt32();
			Magnitude = reader.ReadFloat();
			SourceSpellID = reader.ReadUInt32();
			EffectItemIndex = reader.ReadUInt32();
			// The casting source takes 3 bits on the wire, so only values 0 to 7 round-trip;
			// WriteEnum in GetBytes uses the same width.
			MagicSystemCastingSource = reader.ReadEnum<CastingSource>(3);
			TargetID = reader.ReadUInt32();
			CasterID = reader.ReadUInt32();
			DisplacementSpellID = reader.ReadUInt32();
			HasConditions = reader.ReadBit();
			ConditionsTrue = reader.ReadBit();
		}

		public ActiveEffectSnapshotComponent(ComponentActions action, uint entity, uint resource)
		{
			// 22 is the header type value used for this component when it is built locally rather
			// than parsed.
			Header.SetValues(action, entity, 22, resource, this);
		}

		public override byte[] GetBytes()
		{
			BitStream writer = new BitStream(false);
			writer.WriteFloat(Duration);
			writer.WriteUInt32(Elapsed);
			writer.WriteFloat(Magnitude);
			writer.WriteUInt32(SourceSpellID);
			writer.WriteUInt32(EffectItemIndex);
			writer.WriteEnum<CastingSource>(MagicSystemCastingSource, 3);
			writer.WriteUInt32(TargetID);
			writer.WriteUInt32(CasterID);
			writer.WriteUInt32(DisplacementSpellID);
			// The two condition flags come last as single bits, so the payload ends on a bit
			// boundary; GetBytes on the stream packs it into whole bytes.
			writer.WriteBit(HasConditions);
			writer.WriteBit(ConditionsTrue);
			return writer.GetBytes();
		}
	}
}
