/*
 * Holds the core per-actor snapshot state and converts it to and from a bit stream. The stream
 * constructor reads every field in a fixed order, and GetBytes writes them back in that same
 * order. The action constructor builds an empty instance whose arrays already have the lengths the
 * writer loops over. Two 52-bit masks keyed by peer index record hostility and recon-scope
 * targeting, and the helper methods set, clear and test single bits in them. Invulnerable and
 * Ghost read as true whenever BurrowHidden is set, and GetBytes writes that combined value, while
 * BurrowHidden itself never enters the stream.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;
using static Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActorCoreSnapshotComponent)]
	public class ActorCoreSnapshotComponent : Component
	{
		public override uint Priority { get; set; } = 1;

		public string Name { get; set; }
		public RaceList RaceIndex { get; set; }
		public uint[] UiKeyWordFlags { get; set; }
		public sbyte Disabled { get; set; }
		public bool DeathFade { get; set; }
		public bool DisableFade { get; set; }
		public bool Powered { get; set; }
		public bool InCombat { get; set; }
		public bool IgnoreCombat { get; set; }
		public bool Eaten { get; set; }
		public bool HasDeferredLegendaryDrop { get; set; }
		public ActorLifeState ActorLifeState { get; set; }
		public int FurnitureMarkerIndex { get; set; }
		public byte FurnitureEntryIndex { get; set; }
		public bool InteractingWithFurniture { get; set; }
		public bool ExitingFurniture { get; set; }
		public bool CullWhileNotInFurniture { get; set; }
		public uint OccupiedFurnitureId { get; set; }
		public uint DesiredFurnitureId { get; set; }
		public float VATSCriticalCharge { get; set; }
		public uint VATSCriticalCount { get; set; }
		public float BaseHealth { get; set; }
		public float[] Health { get; set; }
		public PredictionHealthNode[] PredictionHealth { get; set; }
		public long BuiltByID { get; set; }
		public bool ProcessMe { get; set; }
		public bool Boss { get; set; }
		private bool invulnerable;
		/// <summary>
		/// The getter ORs in BurrowHidden but the setter stores only the backing field, so setting
		/// Invulnerable to false while BurrowHidden is true still reads back true.
		/// </summary>
		public bool Invulnerable { get => invulnerable || BurrowHidden; set => invulnerable = value; }
		private bool ghost;
		/// <summary>
		/// Same pattern as Invulnerable: BurrowHidden forces a true read without changing the
		/// stored ghost flag.
		/// </summary>
		public bool Ghost { get => ghost || BurrowHidden; set => ghost = value; }
		public bool GhostForTeammates { get; set; }
		public bool BurrowHidden { get; set; }
		public byte EpicRank { get; set; }
		public uint VoiceTypeIndex { get; set; }
		/// <summary>
		/// Bit i holds the state for peer index i + 1, so the 52 bits written in GetBytes cover
		/// peer indexes 1 to 52.
		/// </summary>
		[OutputAsBits]
		public ulong HostileState { get; set; }
		[OutputAsBits]
		public ulong ReconScopeTargetState { get; set; }
		public bool IsEssential { get; set; }
		public bool IsProtected { get; set; }
		public bool IsPlayerProtected { get; set; }
		public uint[] QuestGhostQuestInstanceIds { get; set; }
		public uint TeleportFadeStateEnum { get; set; }
		public ushort NormalizedMaxLevel { get; set; }
		public ushort NormalizedMinLevel { get; set; }
		public sbyte NormalizedLevelOffset { get; set; }
		public bool HasExtraData_LeveledCreature { get; set; }
		public ExtraDataLeveledCreature ExtraData_LeveledCreatures { get; set; }

		/// <summary>
		/// Reads fields in exactly the order GetBytes writes them, because the stream carries no
		/// field tags; moving, adding or resizing a read here without the matching write misaligns
		/// every later field. Arrays are allocated at fixed lengths (4 keyword words, 3 health
		/// values, 8 prediction nodes, 2 quest ids) before being filled.
		/// </summary>
		public ActorCoreSnapshotComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			Name = reader.ReadBitMsgString(32);
			RaceIndex = reader.ReadRace();
			UiKeyWordFlags = new uint[4];
			for (int i = 0; i < UiKeyWordFlags.Length; i++)
			{
				UiKeyWordFlags[i] = reader.ReadUInt32();
			}
			Disabled = reader.ReadSByte();
			DeathFade = reader.ReadBit();
			DisableFade = reader.ReadBit();
			Powered = reader.ReadBit();
			InCombat = reader.ReadBit();
			IgnoreCombat = reader.ReadBit();
			Eaten = reader.ReadBit();
			HasDeferredLegendaryDrop = reader.ReadBit();
			// The bit width comes from Exponents.GetBitSizeForMaxValue and must use the same
			// arguments as the WriteEnum call in GetBytes.
			ActorLifeState = reader.ReadEnum<ActorLifeState>(Exponents.GetBitSizeForMaxValue(10, 23));
			FurnitureMarkerIndex = reader.ReadInt(4);
			FurnitureEntryIndex = reader.ReadByte();
			InteractingWithFurniture = reader.ReadBit();
			ExitingFurniture = reader.ReadBit();
			CullWhileNotInFurniture = reader.ReadBit();
			OccupiedFurnitureId = reader.ReadUInt32();
			DesiredFurnitureId = reader.ReadUInt32();
			VATSCriticalCharge = reader.ReadPackedFloat(0.5f, 8);
			VATSCriticalCount = reader.ReadUInt(3);
			BaseHealth = reader.ReadFloat();
			Health = new float[3];
			for (int i = 0; i < Health.Length; i++)
			{
				Health[i] = reader.ReadFloat();
			}
			PredictionHealth = new PredictionHealthNode[8];
			for (int i = 0; i < PredictionHealth.Length; i++)
			{
				PredictionHealth[i] = new PredictionHealthNode(reader);
			}
			BuiltByID = reader.ReadInt64();
			ProcessMe = reader.ReadBit();
			Boss = reader.ReadBit();
			// Assigning through the property sets only the backing field, and BurrowHidden stays
			// false after reading, so Invulnerable and Ghost reflect just the stream bits here.
			Invulnerable = reader.ReadBit();
			Ghost = reader.ReadBit();
			GhostForTeammates = reader.ReadBit();

			// BurrowHidden is NOT deserialized from the network.

			EpicRank = reader.ReadByte();
			VoiceTypeIndex = reader.ReadVoiceTypeIndex();
			HostileState = reader.ReadULong(52);
			ReconScopeTargetState = reader.ReadULong(52);
			IsEssential = reader.ReadBit();
			IsProtected = reader.ReadBit();
			IsPlayerProtected = reader.ReadBit();
			QuestGhostQuestInstanceIds = new uint[2];
			for (int i = 0; i < QuestGhostQuestInstanceIds.Length; i++)
			{
				QuestGhostQuestInstanceIds[i] = reader.ReadUInt32();
			}
			TeleportFadeStateEnum = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(2, 23));
			// The level fields are read only if unread bits remain, so a stream that ends right
			// after TeleportFadeStateEnum leaves them at zero.
			if (reader.Position < reader.BitLength)
			{
				NormalizedMaxLevel = reader.ReadUInt16();
				NormalizedMinLevel = reader.ReadUInt16();
				NormalizedLevelOffset = reader.ReadSByte();
			}
			// The && short-circuits: when the stream is already exhausted, no bit is read, the
			// flag is false, and ExtraData_LeveledCreatures stays null.
			HasExtraData_LeveledCreature = reader.Position < reader.BitLength && reader.ReadBit();
			if (HasExtraData_LeveledCreature)
			{
				ExtraData_LeveledCreatures = new ExtraDataLeveledCreature(reader, ExtraData.Extra_Leveledcreature);
			}
		}

		/// <summary>
		/// Zeroes both peer masks at once, dropping hostility and recon-scope targeting for every
		/// peer.
		/// </summary>
		public void ClearHostileState()
		{
			HostileState = 0;
			ReconScopeTargetState = 0;
		}

		/// <summary>
		/// Peer indexes are 1-based, so peer 3 tests mask 1 &lt;&lt; 2 = 4. Index 0, values above
		/// 52, and uint values above int.MaxValue (which cast to negative ints) all return false.
		/// </summary>
		public bool IsHostile(uint peerIndex)
		{
			int index = (int)peerIndex;
			if (index < 1 || index > 52) return false;

			index--;
			ulong mask = 1UL << index;
			return (HostileState & mask) != 0;
		}

		/// <summary>
		/// Uses the same 1-based mapping as IsHostile and silently ignores out-of-range peers. For
		/// peer 1, true sets bit 0 with |= 1, and false clears it with &amp;= ~1, leaving the other
		/// peers unchanged.
		/// </summary>
		public void SetHostileState(uint peerIndex, bool hostilestate)
		{
			int index = (int)peerIndex;
			if (index < 1 || index > 52) return;

			index--;
			ulong mask = 1UL << index;

			if (hostilestate)
				HostileState |= mask;
			else
				HostileState &= ~mask;
		}

		/// <summary>
		/// Mirrors SetHostileState on ReconScopeTargetState, with the same 1 to 52 range and silent
		/// ignore.
		/// </summary>
		public void SetReconScopeTargetState(uint peerIndex, bool targetState)
		{
			int index = (int)peerIndex;
			if (index < 1 || index > 52) return;

			index--;
			ulong mask = 1UL << index;

			if (targetState)
				ReconScopeTargetState |= mask;
			else
				ReconScopeTargetState &= ~mask;
		}


		/// <summary>
		/// Builds an empty component for sending. The arrays get the same lengths the stream
		/// constructor uses, so GetBytes writes the same element counts, and each of the eight
		/// prediction nodes starts with EntityId uint.MaxValue and AckIndex 0.
		/// ExtraData_LeveledCreatures is created, but HasExtraData_LeveledCreature stays false, so
		/// it is written only once the flag is set.
		/// </summary>
		public ActorCoreSnapshotComponent(ComponentActions action, uint entity, uint resource)
		{
			Header.SetValues(action, entity, 1, resource, this);

			QuestGhostQuestInstanceIds = new uint[2];
			ExtraData_LeveledCreatures = new ExtraDataLeveledCreature();
			ReconScopeTargetState = 0;
			HostileState = 0;
			Name = string.Empty;
			PredictionHealth = new[]
			{
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue},
				new PredictionHealthNode{AckIndex = 0, EntityId = uint.MaxValue}
			};
			Health = new float[3];
			UiKeyWordFlags = new uint[4];
		}

		/// <summary>
		/// Writes fields in the order the stream constructor reads them. Array lengths are not
		/// written, so the arrays must keep their constructor lengths for a reader to parse the
		/// result. The level fields and the extra-data flag are written unconditionally.
		/// </summary>
		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);
			bitStream.WriteCString(Name, 32);
			bitStream.WriteRace(RaceIndex);
			for (int i = 0; i < UiKeyWordFlags.Length; i++)
			{
				bitStream.WriteUInt32(UiKeyWordFlags[i]);
			}
			bitStream.WriteSByte(Disabled);
			bitStream.WriteBit(DeathFade);
			bitStream.WriteBit(DisableFade);
			bitStream.WriteBit(Powered);
			bitStream.WriteBit(InCombat);
			bitStream.WriteBit(IgnoreCombat);
			bitStream.WriteBit(Eaten);
			bitStream.WriteBit(HasDeferredLegendaryDrop);
			bitStream.WriteEnum<ActorLifeState>(ActorLifeState, Exponents.GetBitSizeForMaxValue(10, 23));
			bitStream.WriteInt(FurnitureMarkerIndex, 4);
			bitStream.WriteByte(FurnitureEntryIndex);
			bitStream.WriteBit(InteractingWithFurniture);
			bitStream.WriteBit(ExitingFurniture);
			bitStream.WriteBit(CullWhileNotInFurniture);
			bitStream.WriteUInt32(OccupiedFurnitureId);
			bitStream.WriteUInt32(DesiredFurnitureId);
			bitStream.WritePackedFloat(VATSCriticalCharge, 2, 8, 0, 255);
			bitStream.WriteUInt(VATSCriticalCount, 3);
			bitStream.WriteFloat(BaseHealth);
			for (int i = 0; i < Health.Length; i++)
			{
				bitStream.WriteFloat(Health[i]);
			}
			for (int i = 0; i < PredictionHealth.Length; i++)
			{
				PredictionHealth[i].WriteBytes(bitStream);
			}
			bitStream.WriteInt64(BuiltByID);
			bitStream.WriteBit(ProcessMe);
			bitStream.WriteBit(Boss);
			// Writes the getter values, so a BurrowHidden actor goes out as invulnerable and ghost
			// even though BurrowHidden is not sent.
			bitStream.WriteBit(Invulnerable);
			bitStream.WriteBit(Ghost);
			bitStream.WriteBit(GhostForTeammates);

			// BurrowHidden is NOT serialized.

			bitStream.WriteByte(EpicRank);
			bitStream.WriteVoiceTypeIndex(VoiceTypeIndex);
			// Only the low 52 bits of each mask are written, which matches the 52-bit reads and
			// the 1 to 52 peer range of the helpers.
			bitStream.WriteUInt(HostileState, 52);
			bitStream.WriteUInt(ReconScopeTargetState, 52);
			bitStream.WriteBit(IsEssential);
			bitStream.WriteBit(IsProtected);
			bitStream.WriteBit(IsPlayerProtected);
			for (int i = 0; i < QuestGhostQuestInstanceIds.Length; i++)
			{
				bitStream.WriteUInt32(QuestGhostQuestInstanceIds[i]);
			}
			bitStream.WriteUInt(TeleportFadeStateEnum, Exponents.GetBitSizeForMaxValue(2, 23));
			bitStream.WriteUInt16(NormalizedMaxLevel);
			bitStream.WriteUInt16(NormalizedMinLevel);
			bitStream.WriteSByte(NormalizedLevelOffset);
			bitStream.WriteBit(HasExtraData_LeveledCreature);
			// ExtraData_LeveledCreatures must be non-null whenever the flag is set. The action
			// constructor supplies an instance, but a read without the extra data leaves it null.
			if (HasExtraData_LeveledCreature)
			{
				ExtraData_LeveledCreatures.WriteBytes(bitStream);
			}
			return bitStream.GetBytes();
		}

		/// <summary>
		/// Tests the 0-based bit bitNumber of b: for b = 5 and bitNumber 2, 5 &amp; 4 is nonzero,
		/// so it returns true. C# masks a long shift count to its low six bits, so bitNumber 64
		/// tests bit 0.
		/// </summary>
		public static bool GetBit(long b, int bitNumber)
		{
			return (b & (1L << bitNumber)) != 0;
		}

		/// <summary>
		/// One entry of the eight-slot PredictionHealth array, serialized as a 32-bit EntityId
		/// followed by a byte AckIndex in both directions.
		/// </summary>
		public class PredictionHealthNode : ObjectToStringBase
		{
			public uint EntityId { get; set; }
			public byte AckIndex { get; set; }

			public PredictionHealthNode(BitStream reader)
			{
				EntityId = reader.ReadUInt32();
				AckIndex = reader.ReadByte();
			}

			public PredictionHealthNode()
			{
			}

			public void WriteBytes(BitStream writer)
			{
				writer.WriteUInt32(EntityId);
				writer.WriteByte(AckIndex);
			}
		}
	}
}
