/*
 * Holds the player's core snapshot state and converts it to and from a bit stream. The parsing
 * constructor reads every field from a BitStream in a fixed order. GetBytes writes the fields back
 * in that same order with the same bit widths, so any field that is added, removed or resized must
 * change on both sides, or every later field goes out of alignment. The action constructor sets
 * the header and allocates the collections, so a component that was never parsed can still be
 * written. A length-prefixed currency map and two fixed-length arrays make up the tail of the
 * layout.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
  [ComponentTypeId(ComponentType.PlayerCoreSnapshotComponent, 0U)]
  public class PlayerCoreSnapshotComponent : Component
  {
    public bool PVPFlag { get; set; }
    public bool PVPLayerEnabled { get; set; }
    public bool BleedoutDeathDisabled { get; set; }
    public bool Transporting { get; set; }
    public bool IsPlayerDialogueOwner { get; set; }
    public ActivationResult TransportReason { get; set; }
    public WorldTypes PlayerVisitorType { get; set; }
    /// <summary>
    /// These all-bits-set defaults survive only on components built through the action constructor;
    /// the parsing constructor overwrites them with values from the stream.
    /// </summary>
    public uint MemberPlayerTeamId { get; set; } = 0xFFFFFFFF;
    public uint CampWorkbenchId { get; set; } = 0xFFFFFFFF;
    public uint StashContainerID { get; set; }
    public uint WeaponAmmoRefID { get; set; } = 0xFFFFFFFF;
    public uint TradePartnerEntityId { get; set; } = 0xFFFFFFFF;
    public float StashCarryWeightLimit { get; set; }
    public float HealthPreviewValue { get; set; }
    public bool PipboyLightOn { get; set; }
    public bool IsPacifist { get; set; } = true;
    public byte Detection { get; set; }
    public Sneak_Mode SneakMode { get; set; }
    public int BountyCaps { get; set; }
    public int PlayerPlacedBountyCaps { get; set; }
    public uint BountyState1 { get; set; }
    public uint BountyState2 { get; set; }
    public VivoxChannelType VivoxChannelType { get; set; }
    public VivoxChatStatus VivoxVoiceChatStatus { get; set; }
    public ushort OwnedCurrencyCount { get; set; }
    /// <summary>
    /// Keyed by currency id. GetBytes writes the dictionary's own entry count rather than
    /// OwnedCurrencyCount, so that property reflects only the count last parsed.
    /// </summary>
    public Dictionary<uint, uint> OwnedCurrency { get; set; }
    public uint[] TradeInvitationPlayerEntityIds { get; set; }
    public ulong LastMoveCampTimestamp { get; set; }
    public uint[] TutorialFlagsA { get; set; }

    public PlayerCoreSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
      PVPFlag = reader.ReadBit();
      PVPLayerEnabled = reader.ReadBit();
      BleedoutDeathDisabled = reader.ReadBit();
      Transporting = reader.ReadBit();
      IsPlayerDialogueOwner = reader.ReadBit();
      // Each enum width comes from Exponents.GetBitSizeForMaxValue applied to the largest allowed
      // value. GetBytes makes the identical calls, which keeps the reader and the writer agreeing
      // on every width.
      TransportReason = reader.ReadEnum<ActivationResult>(Exponents.GetBitSizeForMaxValue(23f, 23));
      PlayerVisitorType = reader.ReadEnum<WorldTypes>(Exponents.GetBitSizeForMaxValue(5f, 23));
      MemberPlayerTeamId = reader.ReadUInt32();
      CampWorkbenchId = reader.ReadUInt32();
      StashContainerID = reader.ReadUInt32();
      WeaponAmmoRefID = reader.ReadUInt32();
      TradePartnerEntityId = reader.ReadUInt32();
      StashCarryWeightLimit = reader.ReadFloat();
      HealthPreviewValue = reader.ReadFloat();
      PipboyLightOn = reader.ReadBit();
      IsPacifist = reader.ReadBit();
      // Detection takes 7 bits and SneakMode takes 3 bits, and GetBytes repeats these fixed
      // widths.
      Detection = reader.ReadByte(7);
      SneakMode = reader.ReadEnum<Sneak_Mode>(3);
      // BountyCaps is sized for a maximum of 10000, whereas PlayerPlacedBountyCaps is read as a
      // full 32-bit integer.
      BountyCaps = reader.ReadInt(Exponents.GetBitSizeForMaxValue(10000f, 23));
      PlayerPlacedBountyCaps = reader.ReadInt32();
      BountyState1 = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(2f, 23));
      BountyState2 = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(2f, 23));
      VivoxChannelType = reader.ReadEnum<VivoxChannelType>(Exponents.GetBitSizeForMaxValue(4f, 23));
      VivoxVoiceChatStatus = reader.ReadEnum<VivoxChatStatus>(Exponents.GetBitSizeForMaxValue(4f, 23));
      OwnedCurrencyCount = reader.ReadUInt16();
      OwnedCurrency = new Dictionary<uint, uint>();
      for (int i = 0; i < OwnedCurrencyCount; i++)
      {
        var tKey = reader.ReadUInt32();
        var tValue = reader.ReadUInt32();
        // A zero key or a key already present stops the loop, so the dictionary keeps only the
        // pairs before the bad one. For example, keys 5, 7, 5 leave entries 5 and 7, and neither
        // the third pair nor any pair after it is read.
        if (tKey == 0 || OwnedCurrency.ContainsKey(tKey))
        {
          Logging.Write(LogLevel.Error, "Error during reading PlayerCoreSnapshot - currency is {0} (0 or already in collection!)", tKey.ToString());
          break;
        }
        OwnedCurrency.Add(tKey, tValue);
      }
      // Exactly 8 trade invitation ids, and later 5 tutorial flag words, are read with no length
      // prefix; GetBytes writes the same counts.
      TradeInvitationPlayerEntityIds = new uint[8];
      for (int j = 0; j < 8; j++)
      {
        TradeInvitationPlayerEntityIds[j] = reader.ReadUInt32();
      }
      LastMoveCampTimestamp = reader.ReadUInt64(false);
      TutorialFlagsA = new uint[5];
      for (int k = 0; k < 5; k++)
      {
        TutorialFlagsA[k] = reader.ReadUInt32();
      }
    }

    public PlayerCoreSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
      // Header values are set here instead of through the base constructor. The collections are
      // allocated so that GetBytes can write a component that was never parsed.
      Header.SetValues(action, entity, 16u, resource, this);
      TradeInvitationPlayerEntityIds = new uint[8];
      TutorialFlagsA = new uint[5];
      OwnedCurrency = new Dictionary<uint, uint>();
    }

    public override byte[] GetBytes()
    {
      var writer = CreateStream();
      writer.WriteBit(PVPFlag);
      writer.WriteBit(PVPLayerEnabled);
      writer.WriteBit(BleedoutDeathDisabled);
      writer.WriteBit(Transporting);
      writer.WriteBit(IsPlayerDialogueOwner);
      writer.WriteEnum(TransportReason, Exponents.GetBitSizeForMaxValue(23f, 23));
      writer.WriteEnum(PlayerVisitorType, Exponents.GetBitSizeForMaxValue(5f, 23));
      writer.WriteUInt32(MemberPlayerTeamId);
      writer.WriteUInt32(CampWorkbenchId);
      writer.WriteUInt32(StashContainerID);
      writer.WriteUInt32(WeaponAmmoRefID);
      writer.WriteUInt32(TradePartnerEntityId);
      writer.WriteFloat(StashCarryWeightLimit);
      writer.WriteFloat(HealthPreviewValue);
      writer.WriteBit(PipboyLightOn);
      writer.WriteBit(IsPacifist);
      writer.WriteByte(Detection, 7);
      writer.WriteEnum(SneakMode, 3);
      writer.WriteInt(BountyCaps, Exponents.GetBitSizeForMaxValue(10000f, 23));
      writer.WriteInt32(PlayerPlacedBountyCaps);
      writer.WriteUInt(BountyState1, Exponents.GetBitSizeForMaxValue(2f, 23));
      writer.WriteUInt(BountyState2, Exponents.GetBitSizeForMaxValue(2f, 23));
      writer.WriteEnum(VivoxChannelType, Exponents.GetBitSizeForMaxValue(4f, 23));
      writer.WriteEnum(VivoxVoiceChatStatus, Exponents.GetBitSizeForMaxValue(4f, 23));
      // The count is taken from the dictionary itself, and the pairs follow in enumeration order;
      // the reader does not depend on that order.
      writer.WriteUInt16((ushort)OwnedCurrency.Count);
      foreach (var kvp in OwnedCurrency)
      {
        writer.WriteUInt32(kvp.Key);
        writer.WriteUInt32(kvp.Value);
      }
      // A null array is replaced by a zeroed one, so the fixed 8 entries are still written and the
      // layout keeps its length.
      if (TradeInvitationPlayerEntityIds == null)
      {
        TradeInvitationPlayerEntityIds = new uint[8];
      }
      for (int j = 0; j < 8; j++)
      {
        writer.WriteUInt32(TradeInvitationPlayerEntityIds[j]);
      }
      // The timestamp goes out as a full 64-bit value, between the trade ids and the tutorial
      // flags.
      writer.WriteUInt64(LastMoveCampTimestamp);
      if (TutorialFlagsA == null)
      {
        TutorialFlagsA = new uint[5];
      }
      for (int k = 0; k < 5; k++)
      {
        writer.WriteUInt32(TutorialFlagsA[k]);
      }
      return writer.GetBytes();
    }
  }
}
