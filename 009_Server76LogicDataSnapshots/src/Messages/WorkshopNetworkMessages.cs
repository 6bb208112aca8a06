using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_RequestPermissionsForWorkbenchMsg)]
    public class WorkshopNetwork_RequestPermissionsForWorkbenchMsg : BaseGameNetworkMessage
    {
        public uint WorkbenchID { get; set; }
        public uint WorkshopID { get; set; }

        public WorkshopNetwork_RequestPermissionsForWorkbenchMsg(BitStream reader) : base(reader)
        {
            WorkbenchID = reader.ReadUInt32();
            WorkshopID = reader.ReadUInt32();
        }

        public WorkshopNetwork_RequestPermissionsForWorkbenchMsg() { }

        public override byte[] GetBytes()
        {
            var bw = CreateStream();

            bw.WriteUInt32(WorkbenchID);
            bw.WriteUInt32(WorkshopID);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_WorkshopModeMessage)]
    public class WorkshopNetworkWorkshopModeMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public bool RequestStart { get; set; }

        public WorkshopNetworkWorkshopModeMessage(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
            RequestStart = reader.ReadBit();
        }

        public WorkshopNetworkWorkshopModeMessage() { }

        public override byte[] GetBytes()
        {
            var bw = CreateStream();

            bw.WriteUInt32(WorkshopID);
            bw.WriteBit(RequestStart);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_WorkshopModeReceiptMessage)]
    public class WorkshopNetworkWorkshopModeReceiptMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public bool Status { get; set; }
        public uint WorkshopState { get; set; }
        public Server76.Common.Common.WorkshopPermissions Permissions { get; set; } = (Server76.Common.Common.WorkshopPermissions)4194303;
        public uint Budget { get; set; }
        public uint WorkshopItemCount{ get; set; }
        public List<WorkshopItem> WorkshopItems{ get; set; } = new List<WorkshopItem>();

        public WorkshopNetworkWorkshopModeReceiptMessage(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
            Status = reader.ReadBit();
            WorkshopState = reader.ReadUInt32();
            Permissions = (Server76.Common.Common.WorkshopPermissions)reader.ReadUInt64(false);
            Budget = reader.ReadUInt32();
            WorkshopItemCount = reader.ReadUInt32();

            WorkshopItems = new List<WorkshopItem>();
            for (ulong i = 0; i < WorkshopItemCount; i++)
            {
                WorkshopItems.Add(new WorkshopItem(reader));
            }
        }

        public WorkshopNetworkWorkshopModeReceiptMessage() { }

        public override byte[] GetBytes()
        {
            var bw = CreateStream();

            bw.WriteUInt32(WorkshopID);
            bw.WriteBit(Status);
            bw.WriteUInt32(WorkshopState);
            bw.WriteUInt64((ulong)Permissions);
            bw.WriteUInt32(Budget);
            bw.WriteUInt32((uint)WorkshopItems.Count);
            foreach(var item in WorkshopItems){
                item.WriteBytes(bw);
            }

            return bw.GetBytes();
        }

        public class WorkshopItem : Logic.Common.ObjectToStringBase
        {
            public uint FormID { get; set; }
            public uint FormCount { get; set; }

            public WorkshopItem(BitStream reader)
            {
                FormID = reader.ReadUInt32();
                FormCount = reader.ReadUInt32();
            }
            public WorkshopItem() { }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(FormID);
                bs.WriteUInt32(FormCount);
            }
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_PermissionsForWorkbenchReceiptMsg)]
    public class WorkshopNetwork_PermissionsForWorkbenchReceiptMsg : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public ulong Permissions { get; set; }

        public WorkshopNetwork_PermissionsForWorkbenchReceiptMsg(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
            Permissions = reader.ReadUInt64(false);
        }

        public WorkshopNetwork_PermissionsForWorkbenchReceiptMsg() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            bw.WriteUInt32(WorkshopID);
            bw.WriteUInt64(Permissions);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_ScrapStoredItemMessage)]
    public class WorkshopNetworkScrapStoredItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ItemID { get; set; }

        public WorkshopNetworkScrapStoredItemMessage(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
            ItemID = reader.ReadUInt32();
        }

        public WorkshopNetworkScrapStoredItemMessage() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            bw.WriteUInt32(WorkshopID);
            bw.WriteUInt32(ItemID);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_SelectItemMessage)]
    public class WorkshopNetworkSelectItemMessage : BaseGameNetworkMessage
    {
        public uint ItemID { get; set; }

        public WorkshopNetworkSelectItemMessage(BitStream reader) : base(reader)
        {
            ItemID = reader.ReadUInt32();
        }

        public WorkshopNetworkSelectItemMessage() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            bw.WriteUInt32(ItemID);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_StoredItemTransactionMessage)]
    public class WorkshopNetworkStoredItemTransactionMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint StoredItemID { get; set; }
        public bool Stored { get; set; }

        public WorkshopNetworkStoredItemTransactionMessage(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
            StoredItemID = reader.ReadUInt32();
            Stored = reader.ReadBit();
        }

        public WorkshopNetworkStoredItemTransactionMessage() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            bw.WriteUInt32(WorkshopID);
            bw.WriteUInt32(StoredItemID);
            bw.WriteBit(Stored);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_StoreItemMessage)]
    public class WorkshopNetworkStoreItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ItemID { get; set; }

        public WorkshopNetworkStoreItemMessage(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
            ItemID = reader.ReadUInt32();
        }

        public WorkshopNetworkStoreItemMessage() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            bw.WriteUInt32(WorkshopID);
            bw.WriteUInt32(ItemID);

            return bw.GetBytes();
        }
    }

    [MessageTypeId(MessageType.WorkshopNetwork_RequestWorkshopBudgetReportMessage)]
    public class WorkshopNetwork_RequestWorkshopBudgetReportMessage : BaseGameNetworkMessage
    {
        public WorkshopNetwork_RequestWorkshopBudgetReportMessage(BitStream reader) : base(reader)
        {
        }

        public WorkshopNetwork_RequestWorkshopBudgetReportMessage() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            return bw.GetBytes();
        }
    }

    // This class repeats WorkshopNetworkReserveForRepairAllMessage, the name the callers use; it
    // stays out of the build so that InitMessages registers one class per message type.
#if UNDERSCORE_MESSAGE_COPIES
    [MessageTypeId(MessageType.WorkshopNetwork_ReserveForRepairAllMessage)]
    public class WorkshopNetwork_ReserveForRepairAllMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }

        public WorkshopNetwork_ReserveForRepairAllMessage(BitStream reader) : base(reader)
        {
            WorkshopID = reader.ReadUInt32();
        }

        public WorkshopNetwork_ReserveForRepairAllMessage() { }

        public override byte[] GetBytes()
        {
            BitStream bw = CreateStream();

            bw.WriteUInt32(WorkshopID);

            return bw.GetBytes();
        }
    }
#endif
}
