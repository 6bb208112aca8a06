/*
 * Turns a networked inventory item into a flat record that can be saved, and supplies JSON
 * converters for the polymorphic extra-data entries. The record copies the item's flags and
 * counts, turns its quest alias list into a dictionary, and stores its extra-data list as JSON
 * text. GetExtraDataList parses that text back into a list. The converter writes each entry as an
 * object that starts with a numeric ExtraDataType tag. When reading, it picks the concrete class
 * from that tag. The factory gives the converter to every non-abstract ExtraDataBase type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Server76.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Models.DBModels.SaveStateModels
{
    /// <summary>
    /// One saved inventory entry made only of plain properties, so it can be stored without the
    /// network types.
    /// </summary>
    public class SaveStateActorInventoryModel
    {
        public uint ItemFormID
        {
            get;
            set;
        }
        public sbyte QuickKeyIndex
        {
            get;
            set;
        }
        public bool InstancedItem
        {
            get;
            set;
        }
        public bool IsQuickSwap
        {
            get;
            set;
        }
        public bool IsMTXItem
        {
            get;
            set;
        }
        public bool IsDefaultItem
        {
            get;
            set;
        }
        public bool IsEquipStateLocked
        {
            get;
            set;
        }
        public bool ShowHUDDamage
        {
            get;
            set;
        }
        public bool PlaySound
        {
            get;
            set;
        }
        public bool SupressFanfare
        {
            get;
            set;
        }
        public bool IsEquipped
        {
            get;
            set;
        }
        public bool WornBeforePowerArmor
        {
            get;
            set;
        }
        public bool IsInDisplayCase
        {
            get;
            set;
        }
        public Dictionary<uint, uint> QuestInstanceAndAliasID
        {
            get;
            set;
        }
        public bool bHasAckItemData
        {
            get;
            set;
        }
        public bool SkipExtraDisplayCustomNameSync
        {
            get;
            set;
        }
        public ItemTransferReason ITEM_TRANSFER_REASON
        {
            get;
            set;
        }
        public uint PredictiveSpendResolveCount
        {
            get;
            set;
        }
        /// <summary>
        /// Holds JSON text, not objects; read it through GetExtraDataList instead of parsing it by
        /// hand.
        /// </summary>
        public string ExtraDataList
        {
            get;
            set;
        }
        public uint Count
        {
            get;
            set;
        }
        /// <summary>
        /// Leaves every property at its default, so QuestInstanceAndAliasID and ExtraDataList stay
        /// null until something assigns them.
        /// </summary>
        public SaveStateActorInventoryModel()
        {
        }
        public SaveStateActorInventoryModel(InventoryItemNetworkData item)
        {
            bHasAckItemData = item.bHasAckItemData;
            Count = item.Count;
            InstancedItem = item.InstancedItem;
            IsDefaultItem = item.IsDefaultItem;
            IsEquipped = item.IsEquipped;
            IsEquipStateLocked = item.IsEquipStateLocked;
            IsInDisplayCase = item.IsInDisplayCase;
            IsInDisplayCase = item.IsInDisplayCase;
            IsMTXItem = item.IsMTXItem;
            IsQuickSwap = item.IsQuickSwap;
            ItemFormID = item.ItemFormID;
            ITEM_TRANSFER_REASON = item.ITEM_TRANSFER_REASON;
            PlaySound = item.PlaySound;
            PredictiveSpendResolveCount = item.PredictiveSpendResolveCount;
            // Builds the dictionary from the network list's Key and Value pairs; if the source
            // list has a duplicate key, ToDictionary throws and the record is not built.
            QuestInstanceAndAliasID = item
                .QuestInstanceAndAliasID
                .list
                .ToDictionary(i => i.Key, i => i.Value);

            QuickKeyIndex = item.QuickKeyIndex;
            ShowHUDDamage = item.ShowHUDDamage;
            SkipExtraDisplayCustomNameSync = item.SkipExtraDisplayCustomNameSync;
            SupressFanfare = item.SupressFanfare;
            // Stores the extra data as text; GetExtraDataList is the reverse step.
            ExtraDataList = Json.Serialize(item.ExtraDataList);
        }
        public List<ExtraDataBase> GetExtraDataList()
        {
            // Blank text and the literal texts "null" and "[]" all mean no extra data, so the
            // deserializer is skipped and a new empty list is returned.
            if (!string.IsNullOrWhiteSpace(ExtraDataList) && ExtraDataList != "null" && ExtraDataList != "[]")
            {
                return Json.Deserialize<List<ExtraDataBase>>(ExtraDataList);
            }

            return [];
        }
        public override string ToString()
        {
            // Gives, for example, "Item: 123 Count: 2" for form id 123 with count 2.
            return $"Item: {ItemFormID.ToString()} " + $"Count: {Count}";
        }
    }
    public class ExtraDataBaseConverter : JsonConverter<ExtraDataBase>
    {
        /// <summary>
        /// Accepts ExtraDataBase itself and any type derived from it.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(ExtraDataBase).IsAssignableFrom(objectType);
        }
        public override ExtraDataBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                // ParseValue reads the whole current JSON value and moves the reader past it,
                // which is where a converter's Read must leave the reader.
                using (JsonDocument document = JsonDocument.ParseValue(ref reader))
                {
                    JsonElement rootElement = document.RootElement;
                    // If ExtraDataType is missing, GetProperty throws, and GetByte throws when the
                    // value is not a whole number from 0 to 255; the catch below turns both into a
                    // null result.
                    ExtraData extraDataType = (ExtraData)rootElement.GetProperty("ExtraDataType").GetByte();
                    // The raw object text is parsed a second time as the concrete class chosen by
                    // the tag. That second parse does not use the options passed in. A tag with no
                    // matching case yields null rather than a base object.
                    string rootText = rootElement.GetRawText();

                    // Extra data is intentionally polymorphic; an unknown or stripped payload is safer to omit than to guess.
                    return extraDataType switch
                    {
                        ExtraData.Ownership => JsonSerializer.Deserialize<ExtraDataOwnership>(rootText),
                        ExtraData.ObjectInstance => JsonSerializer.Deserialize<ExtraDataObjectInstance>(rootText),
                        ExtraData.LinkedRef => JsonSerializer.Deserialize<ExtraDataLinkedRef>(rootText),
                        ExtraData.AshPileRef => JsonSerializer.Deserialize<ExtraDataAshPileRef>(rootText),
                        ExtraData.TextDisplayData => JsonSerializer.Deserialize<ExtraDataTextDisplayData>(rootText),
                        ExtraData.FlagsExtra => JsonSerializer.Deserialize<ExtraDataFlags>(rootText),
                        ExtraData.ActivateText => JsonSerializer.Deserialize<ExtraDataActivateText>(rootText),
                        ExtraData.FactionChanges => JsonSerializer.Deserialize<ExtraDataFactionChanges>(rootText),
                        ExtraData.Ammo => JsonSerializer.Deserialize<ExtraDataAmmo>(rootText),
                        ExtraData.FoodHealthDelta => JsonSerializer.Deserialize<ExtraDataFoodHealth>(rootText),
                        ExtraData.Health => JsonSerializer.Deserialize<ExtraDataHealth>(rootText),
                        ExtraData.Leveled_Creature => JsonSerializer.Deserialize<ExtraDataLeveledCreature>(rootText),
                        ExtraData.Player_Vending_Price => JsonSerializer.Deserialize<ExtraDataPlayerVendingPrice>(rootText),
                        ExtraData.PowerArmor => JsonSerializer.Deserialize<ExtraDataPowerArmor>(rootText),
                        ExtraData.PowerArmorBeacon => JsonSerializer.Deserialize<ExtraDataPowerArmorBeacon>(rootText),
                        ExtraData.PowerArmorInventoryItem => JsonSerializer.Deserialize<ExtraDataPowerArmorInventoryItem>(rootText),
                        ExtraData.PowerLinks => JsonSerializer.Deserialize<ExtraDataPowerLinks>(rootText),
                        ExtraData.SavedQuestObject => JsonSerializer.Deserialize<ExtraDataSavedQuestObject>(rootText),
                        ExtraData.KeypadData => JsonSerializer.Deserialize<ExtraKeypadData>(rootText),
                        ExtraData.PlayerStorage => JsonSerializer.Deserialize<ExtraDataPlayerStorage>(rootText),
                        _ => null
                    };
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and null is returned, so the caller gets a null element
                // instead of an exception.
                Common.Logging.Write(Common.LogLevel.Error, "Error during deserialize extradatabase {0}", e);
                return null;
            }
        }
        public override void Write(Utf8JsonWriter writer, ExtraDataBase value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // The tag goes first as a number, matching the lookup in Read; because Read uses
            // GetByte, tag values above 255 could not be read back.
            writer.WriteNumber("ExtraDataType", (int)value.ExtraDataType);
            // Reflection uses the runtime type, so a derived class's own properties are written,
            // not only those declared on ExtraDataBase.
            foreach (var property in value.GetType().GetProperties())
            {
                // Skips properties without a getter and properties whose value is null, so null
                // values are left out of the JSON instead of being written as null.
                if (!property.CanRead || property.GetValue(value) is not { } propertyValue) continue;
                writer.WritePropertyName(property.Name);
                // Each value is written using its declared property type and the same options, so
                // any nested value goes through whatever converters those options hold.
                JsonSerializer.Serialize(writer, propertyValue, property.PropertyType, options);
            }
            writer.WriteEndObject();
        }
    }
    /// <summary>
    /// Factory that answers for concrete ExtraDataBase types and gives each of them an
    /// ExtraDataBaseConverter.
    /// </summary>
    public class BaseSpecifiedConcreteClassConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Abstract types are turned down here.
            return typeof(ExtraDataBase).IsAssignableFrom(typeToConvert)
                && !typeToConvert.IsAbstract;
        }

        public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // A new converter is created on every call; it holds no state of its own.
            return new ExtraDataBaseConverter();
        }
    }
}
