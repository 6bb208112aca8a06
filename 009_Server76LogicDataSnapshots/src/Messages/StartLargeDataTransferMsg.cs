/*
 * Reads and writes a network message that announces a large data transfer: a header with total
 * size, batch count, a bit-packed transfer type and payload size, then a byte-aligned payload.
 * When reading, the transfer type decides which LargeDataStreamBase subclass parses the rest of
 * the reader. When writing, GetBytes serializes DataStream into Packet, then either sends
 * PacketStream as is or builds the header around Packet. Reading and writing use the same field
 * order and bit width for the transfer type.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.StartLargeDataTransferMsg)]
public class StartLargeDataTransferMsg : BaseGameNetworkMessage
{
    public uint TotalSize { get; set; }

    public uint BatchCount { get; set; } = 1;

    /// <summary>
    /// This default marks an unset type, and GetBytes logs an error if a DataStream is set but this
    /// value was never changed.
    /// </summary>
    public LargeDataTransferTypes TransferType { get; set; } =
        LargeDataTransferTypes.YOU_FORGOT_A_DATATRANSFER_TYPE;

    /// <summary>
    /// Only filled when reading; GetBytes ignores this property and writes Packet.Length in its
    /// place.
    /// </summary>
    public uint Size { get; set; }

    public LargeDataStreamBase DataStream { get; set; }

    /// <summary>
    /// Serialized payload; GetBytes overwrites it from DataStream whenever DataStream is set.
    /// </summary>
    public byte[] Packet { get; set; }
    /// <summary>
    /// When non-empty, these bytes are the whole body GetBytes returns, with no header added.
    /// </summary>
    public byte[] PacketStream { get; set; }
    public StartLargeDataTransferMsg(BitStream reader)
        : base(reader)
    {
        TotalSize = reader.ReadUInt32();
        BatchCount = reader.ReadUInt32();
        // The bit width here must match the one used in GetBytes, or the fields after it would be
        // read from the wrong bit offset.
        TransferType = (LargeDataTransferTypes)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(22, 23));
        Size = reader.ReadUInt32();
        // Aligns the reader so each payload parser below starts on a byte boundary, matching the
        // ByteAlign before the payload in GetBytes.
        reader.ByteAlign();

        switch (TransferType)
        {
            case LargeDataTransferTypes.Inventory_Sync:
                DataStream = new LargeDataInventorySync(reader);
                break;
            case LargeDataTransferTypes.Inventory_Update:
                DataStream = new LargeDataInventoryUpdate(reader);
                break;
            case LargeDataTransferTypes.Dynamic_Terminal:
                DataStream = new LargeDataDynamicTerminal(reader);
                break;
            case LargeDataTransferTypes.Text_Replacement:
                DataStream = new LargeDataTextReplacement(reader);
                break;
            case LargeDataTransferTypes.Social_Data_Sync:
                DataStream = new LargeDataSocialData(reader);
                break;
            case LargeDataTransferTypes.Sync_Delete_Ref:
                DataStream = new LargeDataSyncDeleteRef(reader);
                break;
            case LargeDataTransferTypes.Character_Customization:
                DataStream = new LargeDataCharacterCustomization(reader);
                break;
            case LargeDataTransferTypes.Challenges:
                DataStream = new LargeDataChallenges(reader);
                break;
            case LargeDataTransferTypes.Recipe_Conditions:
                DataStream = new LargeDataRecipeConditions(reader);
                break;
            case LargeDataTransferTypes.Send_Blueprint:
                DataStream = new LargeDataSendBlueprint(reader);
                break;
            case LargeDataTransferTypes.Quest_Text:
                DataStream = new LargeDataQuestText(reader);
                break;
            case LargeDataTransferTypes.Social_Data_Removal:
                DataStream = new LargeDataSocialDataRemoval(reader);
                break;
            case LargeDataTransferTypes.Map_Markers:
                DataStream = new LargeDataMapMarkerData(reader);
                break;
            case LargeDataTransferTypes.Perk_Cards:
                DataStream = new LargeDataPerkCardChanges(reader);
                break;
            case LargeDataTransferTypes.Vivox_Token:
                DataStream = new LargeDataVivox(reader);
                break;
            case LargeDataTransferTypes.Quest_Target_Update:
                DataStream = new LargeDataQuestTargetUpdate(reader);
                break;
            case LargeDataTransferTypes.Camp_Vending_Machine_Inventory:
                DataStream = new LargeDataVendingInventory(reader);
                break;
            case LargeDataTransferTypes.Shared_Ini_Settings:
                DataStream = new LargeDataSyncSharedIniSettings(reader);
                break;
            case LargeDataTransferTypes.Repair_All_Reciept:
                DataStream = new LargeDataRepairAllRecipt(reader);
                break;
            case LargeDataTransferTypes.Globals:
                DataStream = new LargeDataGlobalInfo(reader);
                break;
            case LargeDataTransferTypes.Daily_Content:
                DataStream = new LargeDataDailyContent(reader);
                break;
            // No parser runs for this type, so DataStream stays null, as it does for any type not
            // listed.
            case LargeDataTransferTypes.Workshop_Budget_Report:
                break;
        }
         
        // The null-conditional keeps this log line from throwing when no parser was picked.
        Logging.Write(LogLevel.Verbose, "StartLarge is of transfer type {0}", DataStream?.GetType().Name);
    }
    
    public BaseGameNetworkMessage Clone()
    {
        // MemberwiseClone makes a shallow copy, so the clone shares the Packet and PacketStream
        // arrays and the DataStream object with the original.
        return (StartLargeDataTransferMsg)this.MemberwiseClone();
    }

    public StartLargeDataTransferMsg()
    {
        Packet = [];
        BatchCount = 1;
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }

    /// <summary>
    /// Returns only the serialized payload, without the header, and needs DataStream to be set.
    /// </summary>
    public byte[] GetDataStream()
    {
        var writer = CreateStream();
        DataStream.WriteBytes(writer);
        return writer.GetBytes();
    }

    public override byte[] GetBytes()
    {
        if (PacketStream is null && DataStream is not null && TransferType == LargeDataTransferTypes.YOU_FORGOT_A_DATATRANSFER_TYPE)
        {
            Logging.Write(LogLevel.Error, "DATASTREAM is MISSING Transfertype, data stream looks like {0}", DataStream.GetType().Name);
        }
        // Packet is rebuilt on every call, so changes to DataStream show up the next time the
        // message is written.
        if (DataStream is not null)
        {
            var writer = CreateStream();
            DataStream.WriteBytes(writer);
            Packet = writer.GetBytes();
        }

        // PacketStream takes precedence over the header and Packet; an empty array falls through
        // to the normal layout.
        if (PacketStream is not null && PacketStream.Length > 0)
        {
            var streamWriter = CreateStream();
            streamWriter.WriteBytes(PacketStream, true);
            return streamWriter.GetBytes();
        }
        
        var writer2 = CreateStream();

        // A TotalSize of zero means the payload length is used; for example, a 40-byte Packet with
        // TotalSize 0 writes 40 here and 40 again as the size field.
        writer2.WriteUInt32((TotalSize == 0) ? (uint)Packet.Length : TotalSize);
        writer2.WriteUInt32(BatchCount);
        writer2.WriteUInt((uint)TransferType, Exponents.GetBitSizeForMaxValue(22, 23));
        writer2.WriteUInt32((uint)Packet.Length);
        writer2.ByteAlign();
        writer2.WriteBytes(Packet, true);

        return writer2.GetBytes();
    }
}
