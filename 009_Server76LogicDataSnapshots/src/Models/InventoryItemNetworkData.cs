/*
 * Reads and writes network snapshot records for inventory items, quest alias lists, a networked
 * timer and perk card data through a BitStream. Each class has a constructor that consumes fields
 * in a fixed order and a WriteBytes that emits the same fields in the same order, so the two must
 * be changed together. The parameterless constructors build empty instances for code that fills
 * them in by hand. InventoryItemNetworkData nests a QuestInstanceAndAliasIDList and a list of
 * extra-data payloads, each chosen by a 16-bit tag. Its Clone gives the copy its own list and
 * dictionary.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.Data.Snapshots.Models;

/// <summary>
/// Inventory Item Network Data
/// </summary>
public class InventoryItemNetworkData
{
    public uint SerializeID { get; set; }
    public uint ItemFormID { get; set; }
    public sbyte QuickKeyIndex { get; set; }
    public bool InstancedItem { get; set; }
    public bool IsQuickSwap { get; set; }
    public bool IsMTXItem { get; set; }
    public bool IsDefaultItem { get; set; }
    public bool IsEquipStateLocked { get; set; }
    public bool ShowHUDDamage { get; set; }
    public bool PlaySound { get; set; }
    public bool SupressFanfare { get; set; }
    public bool IsEquipped { get; set; }
    public bool IsInDisplayCase { get; set; }
    public QuestInstanceAndAliasIDList QuestInstanceAndAliasID { get; set; }
    public bool bHasAckItemData { get; set; }
    public bool SkipExtraDisplayCustomNameSync { get; set; }
    public ItemTransferReason ITEM_TRANSFER_REASON { get; set; }
    public uint PredictiveSpendResolveCount { get; set; }
    public byte ExtraDataCount { get; set; }
    public List<ExtraDataBase> ExtraDataList { get; set; } = new List<ExtraDataBase>();
    public uint Count { get; set; }

    /// <summary>
    /// Fields are consumed strictly in wire order, so any reordering here also needs the same
    /// change in WriteBytes.
    /// </summary>
    public InventoryItemNetworkData(BitStream reader)
    {
        this.SerializeID = reader.ReadUInt32();
        this.ItemFormID = reader.ReadUInt32();
        this.QuickKeyIndex = reader.ReadSByte();
        this.InstancedItem = reader.ReadBit();
        this.IsQuickSwap = reader.ReadBit();
        this.IsMTXItem = reader.ReadBit();
        this.IsDefaultItem = reader.ReadBit();
        this.IsEquipStateLocked = reader.ReadBit();
        this.ShowHUDDamage = reader.ReadBit();
        this.PlaySound = reader.ReadBit();
        this.SupressFanfare = reader.ReadBit();
        this.IsEquipped = reader.ReadBit();
        this.IsInDisplayCase = reader.ReadBit();
        this.QuestInstanceAndAliasID = new QuestInstanceAndAliasIDList(reader);
        this.bHasAckItemData = reader.ReadBit();
        this.SkipExtraDisplayCustomNameSync = reader.ReadBit();
        // The reason is packed into 5 bits, so only values 0 to 31 survive the round trip.
        this.ITEM_TRANSFER_REASON = (ItemTransferReason)reader.ReadByte(5);
        // PredictiveSpendResolveCount is on the wire only when bHasAckItemData is set; otherwise
        // it keeps its default of 0.
        if (this.bHasAckItemData)
        {
            this.PredictiveSpendResolveCount = reader.ReadUInt32();
        }
        this.ExtraDataCount = reader.ReadByte();
        this.ExtraDataList = new List<ExtraDataBase>(ExtraDataCount);
        for (int i = 0; i < this.ExtraDataCount; i++)
        {
            // Each entry starts with a 16-bit tag that selects the payload class, and that class's
            // constructor consumes the payload bits that follow.
            ExtraData ExtraDataType = (ExtraData)reader.ReadUInt16();
            ExtraDataBase extraData = null;
            switch (ExtraDataType)
            {
                case ExtraData.Extra_Health:
                    extraData = new ExtraDataHealth(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Objectinstance:
                    extraData = new ExtraDataObjectInstance(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Ammo:
                    extraData = new ExtraDataAmmo(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Textdisplay_Data:
                    extraData = new ExtraDataTextDisplayData(reader, ExtraDataType, true);
                    break;
                case ExtraData.Extra_Power_Armor_Beacon:
                    extraData = new ExtraDataPowerArmorBeacon(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Food_Health:
                    extraData = new ExtraDataFoodHealth(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Player_Vending_Price:
                    extraData = new ExtraDataPlayerVendingPrice(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Power_Armor_Inventory_Item:
                    extraData = new ExtraDataPowerArmorInventoryItem(reader, ExtraDataType);
                    break;
                case ExtraData.Extra_Saved_Quest_Object:
                    extraData = new ExtraDataSavedQuestObject(reader, ExtraDataType);
                    break;
                // An unsupported tag is only logged and nothing is added, so ExtraDataList can end
                // up shorter than ExtraDataCount.
                default:
                    Logging.Write(LogLevel.Error, $"InventoryItemNetworkData: Extra data with type: {ExtraDataType}, is unsupported in this list.");
                    break;
            }

            if (extraData != null)
            {
                this.ExtraDataList.Add(extraData);
            }
        }
        // Count is the last field and uses the stream's variable-length encoding rather than a
        // fixed 32 bits.
        this.Count = reader.ReadDynamicUIntReverseTerminated();
    }

    /// <summary>
    /// MemberwiseClone copies every scalar field, and the two collections are then replaced so the
    /// clone does not share them with the source. Null extra-data entries are dropped from the
    /// clone, and a null ExtraDataList stays null.
    /// </summary>
    public InventoryItemNetworkData Clone()
    {
        var clone = (InventoryItemNetworkData)MemberwiseClone();
        clone.QuestInstanceAndAliasID = QuestInstanceAndAliasID.Clone();

        if (ExtraDataList != null)
        {
            clone.ExtraDataList = ExtraDataList
                .Where(item => item != null) // Filter out null items
                .Select(item => item.Clone()) // Directly clone safe items
                .ToList();
        }

        return clone;
    }

    /// <summary>
    /// ExtraDataList is already empty through its initializer, so only the quest list needs
    /// creating here.
    /// </summary>
    public InventoryItemNetworkData()
    {
        this.QuestInstanceAndAliasID = new QuestInstanceAndAliasIDList();
    }

    /// Map an ExtraData payload's class to the tag written on the wire.
    /// Payload classes not listed here keep the tag they carry.
    private static ExtraData CanonicalWireType(ExtraDataBase extra)
    {
        // The match uses the payload's runtime class, not its stored tag. For example, an
        // ExtraDataAmmo whose ExtraDataType says Extra_Health yields Extra_Ammo.
        return extra switch
        {
            ExtraDataHealth => ExtraData.Extra_Health,
            ExtraDataObjectInstance => ExtraData.Extra_Objectinstance,
            ExtraDataAmmo => ExtraData.Extra_Ammo,
            ExtraDataTextDisplayData => ExtraData.Extra_Textdisplay_Data,
            ExtraDataPowerArmorBeacon => ExtraData.Extra_Power_Armor_Beacon,
            ExtraDataFoodHealth => ExtraData.Extra_Food_Health,
            ExtraDataPlayerVendingPrice => ExtraData.Extra_Player_Vending_Price,
            ExtraDataPowerArmorInventoryItem => ExtraData.Extra_Power_Armor_Inventory_Item,
            ExtraDataSavedQuestObject => ExtraData.Extra_Saved_Quest_Object,
            _ => extra.ExtraDataType,
        };
    }

    /// <summary>
    /// Mirrors the reading constructor field for field, so output from this method can be read back
    /// by that constructor.
    /// </summary>
    public void WriteBytes(BitStream bs)
    {
        bs.WriteUInt32(SerializeID);
        bs.WriteUInt32(ItemFormID);
        bs.WriteSByte(QuickKeyIndex);
        bs.WriteBit(InstancedItem);
        bs.WriteBit(IsQuickSwap);
        bs.WriteBit(IsMTXItem);
        bs.WriteBit(IsDefaultItem);
        bs.WriteBit(IsEquipStateLocked);
        bs.WriteBit(ShowHUDDamage);
        bs.WriteBit(PlaySound);
        bs.WriteBit(SupressFanfare);
        bs.WriteBit(IsEquipped);
        bs.WriteBit(IsInDisplayCase);
        QuestInstanceAndAliasID.WriteBytes(bs);
        bs.WriteBit(bHasAckItemData);
        bs.WriteBit(SkipExtraDisplayCustomNameSync);
        bs.WriteByte((byte)ITEM_TRANSFER_REASON, 5);
        if (bHasAckItemData)
        {
            bs.WriteUInt32(PredictiveSpendResolveCount);
        }
        if (ExtraDataList != null)
        {
            // The count comes from the list itself, not from ExtraDataCount. Null entries are
            // counted, and each one gets a placeholder below so that the number of payloads
            // matches the count.
            bs.WriteByte((byte)ExtraDataList.Count);
            foreach (var extraDataItem in ExtraDataList)
            {
                // Add null check and provide alternative serialization
                if (extraDataItem != null)
                {
                    // Write the tag that matches the payload class.
                    ExtraData wireType = CanonicalWireType(extraDataItem);
                    // A mismatch is logged and also corrected on the item itself, so the caller's
                    // object keeps the corrected tag after this call.
                    if (wireType != extraDataItem.ExtraDataType)
                    {
                        Logging.Write(LogLevel.Error,
                            "InventoryItemNetworkData: extra data {0} mislabeled as {1}; correcting wire tag to {2}",
                            extraDataItem.GetType().Name, extraDataItem.ExtraDataType, wireType);
                        extraDataItem.ExtraDataType = wireType;
                    }

                    // The tag goes out before the payload, in the same order the reading
                    // constructor expects.
                    bs.WriteUInt16((ushort)wireType);
                    extraDataItem.WriteBytes(bs);
                }
                else
                {
                    // Handle null ExtraDataBase with default health value
                    bs.WriteUInt16((ushort)ExtraData.Extra_Health);
                    // The placeholder is a health payload with value 0, so a reader sees a
                    // well-formed Extra_Health entry in place of the null.
                    var nullExtra = new ExtraDataHealth
                    {
                        ExtraDataType = ExtraData.Extra_Health,
                        health = 0.0f
                    };
                    nullExtra.WriteBytes(bs);
                }
            }
        }
        else
        {
            // A null list is written as a zero count, so a reader sees an item with no extra data.
            bs.WriteByte(0);
        }
        bs.WriteDynamicUIntReverseTerminated(Count);
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }
}

/// <summary>
/// Holds uint key/value pairs, serialized as a 16-bit pair count followed by each key and then its
/// value.
/// </summary>
public class QuestInstanceAndAliasIDList
{
    /// <summary>
    /// size records the count that was read, but WriteBytes uses list.Count instead, so changing
    /// size alone has no effect on output.
    /// </summary>
    public ushort size { get; set; }
    public Dictionary<uint, uint> list { get; set; }

    public QuestInstanceAndAliasIDList()
    {
        this.size = 0;
        this.list = new();
    }

    public QuestInstanceAndAliasIDList(BitStream reader)
    {
        this.size = reader.ReadUInt16();
        this.list = new(size);
        for (uint i = 0; i < size; i++)
        {
            // C# evaluates arguments left to right, so the first uint read is the key and the
            // second is the value. Dictionary.Add throws on a duplicate key, so a stream with a
            // repeated key fails here.
            this.list.Add(reader.ReadUInt32(), reader.ReadUInt32());
        }
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }

    public void WriteBytes(BitStream bs)
    {
        // Pairs are written in the dictionary's enumeration order.
        bs.WriteUInt16((ushort)(this.list.Count));
        foreach (KeyValuePair<uint, uint> keyValuePair in list)
        {
            bs.WriteUInt32(keyValuePair.Key);
            bs.WriteUInt32(keyValuePair.Value);
        }
    }

    public QuestInstanceAndAliasIDList Clone()
    {
        var clone = (QuestInstanceAndAliasIDList)this.MemberwiseClone();
        // Keys and values are uints, so copying the dictionary is enough for the clone to be fully
        // independent.
        clone.list = this.list == null ? null : new Dictionary<uint, uint>(this.list);
        return clone;
    }
}


/// <summary>
/// The timer is encoded as a presence bit. When it is set, a paused bit follows, then the pause
/// time only if paused, then the server time and the incrementing flag.
/// </summary>
public class NetworkedTimeManager
{
    public bool hasTimer { get; set; }
    public bool isPaused { get; set; }
    public uint pauseTime { get; set; }
    public uint serverTimeMS { get; set; }
    public bool IncrementingTimer { get; set; }

    public NetworkedTimeManager(BitStream reader)
    {
        this.hasTimer = reader.ReadBit();
        if (this.hasTimer)
        {
            this.isPaused = reader.ReadBit();
            if (this.isPaused)
            {
                // pauseTime is on the wire only while paused. A timer read unpaused keeps
                // pauseTime at 0.
                this.pauseTime = reader.ReadUInt32();
            }
            this.serverTimeMS = reader.ReadUInt32();
            this.IncrementingTimer = reader.ReadBit();
        }
    }

    /// <summary>
    /// With hasTimer false, WriteBytes emits a single 0 bit and ignores the other fields.
    /// </summary>
    public NetworkedTimeManager()
    {
        this.hasTimer = false;
        this.isPaused = false;
        this.IncrementingTimer = false;
        this.pauseTime = 0;
        this.serverTimeMS = 0;
    }

    public void WriteBytes(BitStream writer)
    {
        writer.WriteBit(this.hasTimer);
        if (this.hasTimer)
        {
            writer.WriteBit(this.isPaused);
            if (this.isPaused)
            {
                writer.WriteUInt32(this.pauseTime);
            }
            writer.WriteUInt32(this.serverTimeMS);
            writer.WriteBit(this.IncrementingTimer);
        }
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }
}

/// <summary>
/// Perk card inventory and opened-pack results, each list serialized as a 16-bit count followed by
/// its entries, with a flag bit after each list.
/// </summary>
public class PerkCardNetworkData : ObjectToStringBase
{
    public ushort InventoryCount { get; set; }
    public List<PerkCardNetworkDataInventoryItem> InventoryList { get; set; } = new();
    public bool ClearInventory { get; set; }
    public ushort SharedPerkCardHandle { get; set; }
    public ushort OpenedCardPackDataCount { get; set; }
    public List<BGSPackCardData> OpenedCardPackData { get; set; } = new();
    public bool OpenedCardPackDataChanged { get; set; }

    public PerkCardNetworkData(BitStream reader)
    {
        // InventoryCount holds the count that was read, but WriteBytes writes InventoryList.Count,
        // so the list is what controls the output.
        this.InventoryCount = reader.ReadUInt16();
        for (int i = 0; i < InventoryCount; i++)
        {
            InventoryList.Add(new PerkCardNetworkDataInventoryItem(reader));
        }
        this.ClearInventory = reader.ReadBit();
        this.SharedPerkCardHandle = reader.ReadUInt16();
        this.OpenedCardPackDataCount = reader.ReadUInt16();
        for (int i = 0; i < OpenedCardPackDataCount; i++)
        {
            OpenedCardPackData.Add(new BGSPackCardData(reader));
        }
        this.OpenedCardPackDataChanged = reader.ReadBit();
    }

    public PerkCardNetworkData()
    {

    }

    public void WriteBytes(BitStream bs)
    {
        // Casting the list count to ushort keeps the header at 16 bits, matching the ReadUInt16 in
        // the constructor.
        bs.WriteUInt16((ushort)this.InventoryList.Count);
        foreach (var item in this.InventoryList)
        {
            item.WriteBytes(bs);
        }
        bs.WriteBit(this.ClearInventory);
        bs.WriteUInt16(this.SharedPerkCardHandle);
        bs.WriteUInt16((ushort)this.OpenedCardPackData.Count);
        foreach (var item in this.OpenedCardPackData)
        {
            item.WriteBytes(bs);
        }
        bs.WriteBit(this.OpenedCardPackDataChanged);
    }

    /// <summary>
    /// One perk card in the inventory. Its handle, 3-bit state, rank, card index and foil flag are
    /// serialized in that order.
    /// </summary>
    public class PerkCardNetworkDataInventoryItem : ObjectToStringBase
    {
        public ushort Handle { get; set; }
        public byte PerkCardState { get; set; }
        public byte Rank { get; set; }
        public uint PerkCardIndex { get; set; }
        public bool Foil { get; set; }

        public PerkCardNetworkDataInventoryItem(BitStream reader)
        {
            this.Handle = reader.ReadUInt16();
            // The state occupies only 3 bits, giving a range of 0 to 7.
            this.PerkCardState = reader.ReadByte(3);
            this.Rank = reader.ReadByte();
            // The card index uses the stream's own perk-card encoding, and WriteBytes uses the
            // matching WritePerkCardIndex.
            this.PerkCardIndex = reader.ReadPerkCardIndex();
            this.Foil = reader.ReadBit();
        }

        public PerkCardNetworkDataInventoryItem()
        {

        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt16(Handle);
            bs.WriteByte(PerkCardState, 3);
            bs.WriteByte(Rank);
            bs.WritePerkCardIndex(PerkCardIndex);
            bs.WriteBit(Foil);
        }
    }

    /// <summary>
    /// One card from an opened pack. It carries its rank, card index and foil flag, plus the two
    /// 16-bit overseer values.
    /// </summary>
    public class BGSPackCardData : ObjectToStringBase
    {
        public byte Rank { get; set; }
        public uint PerkCardIndex { get; set; }
        public bool Foil { get; set; }
        public ushort DuplicateOverseerXP { get; set; }
        public ushort OverseerTickets { get; set; }

        public BGSPackCardData(BitStream reader)
        {
            this.Rank = reader.ReadByte();
            this.PerkCardIndex = reader.ReadPerkCardIndex();
            this.Foil = reader.ReadBit();
            this.DuplicateOverseerXP = reader.ReadUInt16();
            this.OverseerTickets = reader.ReadUInt16();
        }

        public BGSPackCardData()
        {

        }

        /// <summary>
        /// Field order matches the reading constructor exactly.
        /// </summary>
        public void WriteBytes(BitStream bs)
        {
            bs.WriteByte(this.Rank);
            bs.WritePerkCardIndex(this.PerkCardIndex);
            bs.WriteBit(this.Foil);
            bs.WriteUInt16(this.DuplicateOverseerXP);
            bs.WriteUInt16(this.OverseerTickets);
        }
    }
}
