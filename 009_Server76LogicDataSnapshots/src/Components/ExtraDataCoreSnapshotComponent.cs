/*
 * Decodes and re-encodes a component that carries a variable set of extra-data records, each keyed
 * by its ExtraData type. The reading constructor takes a count byte, then for each record a type
 * byte followed by that type's payload, which the matching ExtraData class reads from the same
 * BitStream. GetBytes writes the same shape back from DataObjectList. AddExtraData and
 * AddExtraDatas build the set in code, replacing any record of the same type and keeping Count
 * equal to the dictionary size, so at most one record per type is held.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ExtraDataCoreSnapshotComponent, 0U)]
public class ExtraDataCoreSnapshotComponent : Component
{
    /// <summary>
    /// When read from the stream, Count drives the loop. After AddExtraData it mirrors
    /// DataObjectList.Count. GetBytes writes the dictionary's count, not this property.
    /// </summary>
    public byte Count { get; set; }

    public Dictionary<ExtraData, ExtraDataBase> DataObjectList { get; private set; } =
        new();

    public ExtraDataCoreSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The first byte is the number of records that follow; 0 leaves the list empty.
        Count = reader.ReadByte();
        DataObjectList = new Dictionary<ExtraData, ExtraDataBase>();
        // Records are read strictly in stream order, because each payload constructor advances the
        // shared reader before the next type byte is read.
        for (var i = 0; i < Count; i++)
        {
            var extraDataType =
                (ExtraData)reader.ReadByte();
            ExtraDataBase? obje = null;
            // Only the types listed here are decoded; the default branch logs the type at Info
            // level and adds nothing for that record.
            switch (extraDataType)
            {
                case ExtraData.Extra_Activate_Text:
                    obje = new ExtraDataActivateText(reader, extraDataType);
                    break;
                case ExtraData.Extra_Ammo:
                    obje = new ExtraDataAmmo(reader, extraDataType);
                    break;
                case ExtraData.Extra_Ashpile_Ref:
                    obje = new ExtraDataAshPileRef(reader, extraDataType);
                    break;
                case ExtraData.Extra_Faction_Changes:
                    obje = new ExtraDataFactionChanges(reader, extraDataType);
                    break;
                case ExtraData.Extra_Flags:
                    obje = new ExtraDataFlags(reader, extraDataType);
                    break;
                case ExtraData.Extra_Food_Health:
                    obje = new ExtraDataFoodHealth(reader, extraDataType);
                    break;
                case ExtraData.Extra_Health:
                    obje = new ExtraDataHealth(reader, extraDataType);
                    break;
                case ExtraData.Extra_Leveledcreature:
                    obje = new ExtraDataLeveledCreature(reader, extraDataType);
                    break;
                case ExtraData.Extra_Linked_Ref:
                    obje = new ExtraDataLinkedRef(reader, extraDataType);
                    break;
                case ExtraData.Extra_Objectinstance:
                    obje = new ExtraDataObjectInstance(reader, extraDataType);
                    break;
                case ExtraData.Extra_Ownership:
                    obje = new ExtraDataOwnership(reader, extraDataType);
                    break;
                case ExtraData.Extra_Player_Vending_Price:
                    obje = new ExtraDataPlayerVendingPrice(reader, extraDataType);
                    break;
                case ExtraData.Extra_Power_Armor:
                    obje = new ExtraDataPowerArmor(reader, extraDataType);
                    break;
                case ExtraData.Extra_Power_Armor_Beacon:
                    obje = new ExtraDataPowerArmorBeacon(reader, extraDataType);
                    break;
                case ExtraData.Extra_Power_Armor_Inventory_Item:
                    obje = new ExtraDataPowerArmorInventoryItem(reader, extraDataType);
                    break;
                case ExtraData.Extra_Power_Armor_Ownership:
                    obje = new ExtraDataPowerArmorOwnership(reader, extraDataType);
                    break;
                case ExtraData.Extra_Power_Links:
                    obje = new ExtraDataPowerLinks(reader, extraDataType);
                    break;
                case ExtraData.Extra_Saved_Quest_Object:
                    obje = new ExtraDataSavedQuestObject(reader, extraDataType);
                    break;
                case ExtraData.Extra_Textdisplay_Data:
                    obje = new ExtraDataTextDisplayData(reader, extraDataType, true);
                    break;
                case ExtraData.Extra_Keypad_Data:
                    obje = new ExtraKeypadData(reader, extraDataType);
                    break;
                case ExtraData.Extra_Player_Storage:
                    obje = new ExtraDataPlayerStorage(reader, extraDataType);
                    break;
                case ExtraData.Extra_None:
                    obje = new ExtraDataNone(reader, extraDataType);
                    break;
                default:
                    Logging.Write(LogLevel.Info, "Type not supported: {0}", extraDataType);
                    break;
            }

            // obje stays null only in the default branch. Dictionary.Add throws if the same type
            // appears twice in one stream, whereas AddExtraData overwrites.
            if (obje != null)
            {
                DataObjectList.Add(extraDataType, obje);
            }
        }
    }

    /// <summary>
    /// Builds an empty component for sending, recording the action, entity, resource and this
    /// component's type id in the header.
    /// </summary>
    public ExtraDataCoreSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
        Header.SetValues(action, entity, (uint)ComponentType.ExtraDataCoreSnapshotComponent, resource, this);
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        // DataObjectList is initialized and has a private setter, so this branch is a guard that
        // writes a zero count.
        if (DataObjectList == null)
        {
            bitStream.WriteByte(0);
        }
        else
        {
            // The count goes out as one byte, and the cast keeps only its low 8 bits, so the
            // dictionary must stay under 256 entries. Example: two records write 2, then a type
            // byte and a payload for each.
            bitStream.WriteByte((byte)DataObjectList.Count);
            // Iterates an array copy of the pairs. Each record is written as its key byte followed
            // by its own WriteBytes payload, matching the reader's order.
            foreach (var keyValuePair in DataObjectList.ToArray())
            {
                bitStream.WriteByte((byte)keyValuePair.Key);
                keyValuePair.Value.WriteBytes(bitStream);
            }
        }

        return bitStream.GetBytes();
    }

    /// <summary>
    /// Adds each item in turn through AddExtraData, so a later item of a repeated type replaces an
    /// earlier one. Example: two Extra_Health items leave only the second.
    /// </summary>
    public void AddExtraDatas(List<ExtraDataBase> dataobjectlist)
    {
        foreach (var extraDataBase in dataobjectlist.ToArray())
        {
            AddExtraData(extraDataBase);
        }
    }

    public void AddExtraData(ExtraDataBase item)
    {
        // An Extra_None item is logged as an error with the entity id in hex, but it is still
        // stored below.
        if (item.ExtraDataType == ExtraData.Extra_None)
        {
            Logging.Write(LogLevel.Error,
                "Tried to add ExtraData with type 0 to entity {0}", TypeHelpers.ToHex(Header.EntityId));
        }

        // Assigning through the indexer inserts or replaces by type, so the dictionary never holds
        // two records of one type.
        DataObjectList[item.ExtraDataType] = item;
        Count = (byte)DataObjectList.Count;
    }
}
