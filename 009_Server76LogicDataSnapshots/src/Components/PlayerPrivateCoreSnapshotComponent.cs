/*
 * Carries the player's private core snapshot: quest-point proximity, a predicted entity id pool,
 * vendor state, respawn and bleed-out timing, level data, exterior position and a few counters.
 * The parsing constructor reads each field from a BitStream in a fixed sequence, and GetBytes
 * writes the fields in that same sequence. The two lists must change together, or every field
 * after a mismatch is misread. The action constructor only allocates the id pool and leaves every
 * other field at its default.
 */
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
  [ComponentTypeId(ComponentType.PlayerPrivateCoreSnapshotComponent, 0U)]
  public class PlayerPrivateCoreSnapshotComponent : Component
  {
    public bool IsQPOutOfBounds { get; set; }
    public uint ClosestQPServerTimeMS { get; set; }
    public uint ClosestQPRootID { get; set; }
    public uint ClosestQPRootQuestID { get; set; }
    public uint ClosestQPRootQuestInstanceID { get; set; }
    public bool IsInClosestQPBounds { get; set; }
    public uint ClosestQPRootActivityRadius { get; set; }
    /// <summary>
    /// Always 32 entries. The parsing constructor and GetBytes both loop a fixed 32 times with no
    /// length prefix, so the layout has room for exactly 32 values.
    /// </summary>
    public ushort[] PredictedEntityIDPool { get; set; }
    public ushort VendorCurrencyAmount { get; set; }
    public uint VendorCurrency { get; set; }
    public uint ContainerRefId { get; set; }
    public uint VendorContainerId { get; set; }
    public uint VendorFactionID { get; set; }
    public bool SellOnly { get; set; }
    public uint ServerTimeMS { get; set; }
    public uint EntityId { get; set; }
    public uint LastFatalSpellFormID { get; set; }
    public bool RespawnTimerAborted { get; set; }
    public uint RespawnServerTimeMS { get; set; }
    public float MaxBleedOutTimeSeconds { get; set; }
    public float MaxReviveHealth { get; set; }
    public ushort PerkCardLevelUpRewards { get; set; }
    public ushort HighestLevelAchieved { get; set; }
    public uint CachedWorldspaceID { get; set; }
    /// <summary>
    /// X and Y travel as full floats, while Z goes through the packed-float path.
    /// </summary>
    public Vector3 ExteriorPosition { get; set; }
    public byte LegendaryPerkCardSlotCount { get; set; }
    public byte NetworkHealthCounter { get; set; }
    public byte CalculatedServerFPS { get; set; }

    public uint QuickReloadState { get; set; }


    public PlayerPrivateCoreSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
      IsQPOutOfBounds = reader.ReadBit();
      ClosestQPServerTimeMS = reader.ReadUInt32();
      ClosestQPRootID = reader.ReadUInt32();
      ClosestQPRootQuestID = reader.ReadUInt32();
      ClosestQPRootQuestInstanceID = reader.ReadUInt32();
      IsInClosestQPBounds = reader.ReadBit();
      ClosestQPRootActivityRadius = reader.ReadUInt32();
      PredictedEntityIDPool = new ushort[32];
      for (int i = 0; i < 32; i++)
      {
        PredictedEntityIDPool[i] = reader.ReadUInt16();
      }
      VendorCurrencyAmount = reader.ReadUInt16();
      VendorCurrency = reader.ReadUInt32();
      ContainerRefId = reader.ReadUInt32();
      VendorContainerId = reader.ReadUInt32();
      VendorFactionID = reader.ReadUInt32();
      // Bit flags such as SellOnly sit between the uint32 fields, so the exact field order matters
      // for every value after them.
      SellOnly = reader.ReadBit();
      ServerTimeMS = reader.ReadUInt32();
      EntityId = reader.ReadUInt32();
      LastFatalSpellFormID = reader.ReadUInt32();
      RespawnTimerAborted = reader.ReadBit();
      RespawnServerTimeMS = reader.ReadUInt32();
      MaxBleedOutTimeSeconds = reader.ReadFloat();
      MaxReviveHealth = reader.ReadFloat();
      PerkCardLevelUpRewards = reader.ReadUInt16();
      HighestLevelAchieved = reader.ReadUInt16();
      CachedWorldspaceID = reader.ReadUInt32();
      // C# evaluates the Vector3 arguments left to right, so X and Y are read before the packed Z,
      // which matches the write order in GetBytes.
      ExteriorPosition = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadPackedFloat(1, 17));
      LegendaryPerkCardSlotCount = reader.ReadByte();
      NetworkHealthCounter = reader.ReadByte();
      CalculatedServerFPS = reader.ReadByte();
      // The QuickReloadState width comes from GetBitSizeForMaxValue with a maximum of 3, and
      // GetBytes repeats the same call.
      QuickReloadState = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(3f, 23));
    }

    public PlayerPrivateCoreSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
      // Only the pool is allocated, because GetBytes indexes it without a null check. The other
      // fields are value types and default to zero or false.
      PredictedEntityIDPool = new ushort[32];
    }

    public override byte[] GetBytes()
    {
      BitStream writer = new BitStream(false);
      writer.WriteBit(IsQPOutOfBounds);
      writer.WriteUInt32(ClosestQPServerTimeMS);
      writer.WriteUInt32(ClosestQPRootID);
      writer.WriteUInt32(ClosestQPRootQuestID);
      writer.WriteUInt32(ClosestQPRootQuestInstanceID);
      writer.WriteBit(IsInClosestQPBounds);
      writer.WriteUInt32(ClosestQPRootActivityRadius);
      // Requires PredictedEntityIDPool to hold at least 32 entries, which both constructors
      // provide.
      for (int i = 0; i < 32; i++)
      {
        writer.WriteUInt16(PredictedEntityIDPool[i]);
      }
      writer.WriteUInt16(VendorCurrencyAmount);
      writer.WriteUInt32(VendorCurrency);
      writer.WriteUInt32(ContainerRefId);
      writer.WriteUInt32(VendorContainerId);
      writer.WriteUInt32(VendorFactionID);
      writer.WriteBit(SellOnly);
      writer.WriteUInt32(ServerTimeMS);
      writer.WriteUInt32(EntityId);
      writer.WriteUInt32(LastFatalSpellFormID);
      writer.WriteBit(RespawnTimerAborted);
      writer.WriteUInt32(RespawnServerTimeMS);
      writer.WriteFloat(MaxBleedOutTimeSeconds);
      writer.WriteFloat(MaxReviveHealth);
      writer.WriteUInt16(PerkCardLevelUpRewards);
      writer.WriteUInt16(HighestLevelAchieved);
      writer.WriteUInt32(CachedWorldspaceID);
      writer.WriteFloat(ExteriorPosition.X);
      writer.WriteFloat(ExteriorPosition.Y);
      // Z is packed with the same 1 and 17 arguments the reader uses, plus a range of -65535 to
      // 65535.
      writer.WritePackedFloat(ExteriorPosition.Z, 1, 17, -65535, 65535);
      writer.WriteByte(LegendaryPerkCardSlotCount);
      writer.WriteByte(NetworkHealthCounter);
      writer.WriteByte(CalculatedServerFPS);
      writer.WriteUInt(QuickReloadState, Exponents.GetBitSizeForMaxValue(3f, 23));
      return writer.GetBytes();
    }
  }
}
