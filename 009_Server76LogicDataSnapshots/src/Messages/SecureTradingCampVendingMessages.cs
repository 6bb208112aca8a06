using System;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Common.Common;

namespace Server76.Logic.Data.Snapshots.Messages
{
    /// <summary>
    /// Client request to open a vending session on one camp vending machine. The payload after the
    /// base header is only the 32-bit machine ID.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingBegin)]
    public class SecureTradingCampVendingRequestPlayerVendingBegin : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }

        /// <summary>
        /// The bit stream carries no field tags, so the reader must read fields in the same order
        /// and width that GetBytes writes them. Reordering either side shifts every later field.
        /// </summary>
        public SecureTradingCampVendingRequestPlayerVendingBegin(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
        }
        /// <summary>
        /// This constructor builds an outgoing message. VendingMachineID stays 0 until it is set.
        /// </summary>
        public SecureTradingCampVendingRequestPlayerVendingBegin() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            return b.GetBytes();
        }

    }

    /// <summary>
    /// Request to list an item on a vending machine. After the header come four 32-bit values
    /// (machine, item, price, quantity) and then two single bits, 130 bits in all.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingCreateOffer)]
    public class SecureTradingCampVendingRequestPlayerVendingCreateOffer : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public uint ItemServerId { get; set; }
        public uint ItemPrice { get; set; }
        public uint ItemQuantity { get; set; }
        public bool PartialOffer { get; set; }
        public bool DecorationRequest { get; set; }

        public SecureTradingCampVendingRequestPlayerVendingCreateOffer(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            ItemPrice = reader.ReadUInt32();
            ItemQuantity = reader.ReadUInt32();
            // Each flag takes one bit and packs directly behind the quantity. Writing either flag
            // with a wider call would misalign the reader.
            PartialOffer = reader.ReadBit();
            DecorationRequest = reader.ReadBit();
        }
        public SecureTradingCampVendingRequestPlayerVendingCreateOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            b.WriteUInt32(ItemServerId);
            b.WriteUInt32(ItemPrice);
            b.WriteUInt32(ItemQuantity);
            b.WriteBit(PartialOffer);
            b.WriteBit(DecorationRequest);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Request to close the vending session. It uses the same one-field layout as the begin
    /// request.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingEnd)]
    public class SecureTradingCampVendingRequestPlayerVendingEnd : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public SecureTradingCampVendingRequestPlayerVendingEnd(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
        }
        public SecureTradingCampVendingRequestPlayerVendingEnd() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Request to take an offer off a vending machine. The quantity travels as a raw uint, and this
    /// class does no range check on it.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingRemoveOffer)]
    public class SecureTradingCampVendingRequestPlayerVendingRemoveOffer : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public uint ItemServerId { get; set; }
        public uint ItemQuantity { get; set; }

        public SecureTradingCampVendingRequestPlayerVendingRemoveOffer(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            ItemQuantity = reader.ReadUInt32();
        }
        public SecureTradingCampVendingRequestPlayerVendingRemoveOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            b.WriteUInt32(ItemServerId);
            b.WriteUInt32(ItemQuantity);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Dispenser result: two 32-bit form IDs, dispensed item first and dispenser second. Swapping
    /// the order on one side swaps their meaning without any error.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_ShowCampDispenserResultMsg)]
    public class SecureTradingCampVendingShowCampDispenserResultMsg : BaseGameNetworkMessage
    {
        public uint DispensedItemFormID { get; set; }
        public uint DispenserFormID { get; set; }

        public SecureTradingCampVendingShowCampDispenserResultMsg(BitStream reader) : base(reader)
        {
            DispensedItemFormID = reader.ReadUInt32();
            DispenserFormID = reader.ReadUInt32();
        }
        public SecureTradingCampVendingShowCampDispenserResultMsg() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(DispensedItemFormID);
            b.WriteUInt32(DispenserFormID);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// In this layout the instance flag is the last field, and nothing follows it.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_ShowItemSoldHudMessage)]
    public class SecureTradingCampVendingShowItemSoldHudMessage : BaseGameNetworkMessage
    {
        public uint _BuyerID { get; set; }
        public uint _ItemBaseObjID { get; set; }
        public uint _ItemSoldCount { get; set; }
        public bool hasInstanceData { get; set; }

        public SecureTradingCampVendingShowItemSoldHudMessage(BitStream reader) : base(reader)
        {
            _BuyerID = reader.ReadUInt32();
            _ItemBaseObjID = reader.ReadUInt32();
            _ItemSoldCount = reader.ReadUInt32();
            hasInstanceData = reader.ReadBit();
        }
        public SecureTradingCampVendingShowItemSoldHudMessage() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(_BuyerID);
            b.WriteUInt32(_ItemBaseObjID);
            b.WriteUInt32(_ItemSoldCount);
            b.WriteBit(hasInstanceData);
            return b.GetBytes();
        }
    }
    [MessageTypeId(MessageType.SecureTradingCampVending_ShowVendingDisabledMsg)]
    public class SecureTradingCampVendingShowVendingDisabledMsg : BaseGameNetworkMessage
    {
        public SecureTradingCampVendingShowVendingDisabledMsg(BitStream reader) : base(reader) { }
        public SecureTradingCampVendingShowVendingDisabledMsg() { }
        public override byte[] GetBytes()
        {
            // No payload, this message just signals that vending is disabled
            return new byte[0];
        }
    }
    // The classes below repeat, under names with an underscore, the message classes the callers use
    // (above and in their own files); they stay out of the build so that InitMessages registers
    // one class per message type.
#if UNDERSCORE_MESSAGE_COPIES
    /// <summary>
    /// Failure reply for a vending purchase. The reason enum takes the bit width returned by
    /// GetBitSizeForMaxValue(3, 23). Read and write must pass the same arguments, or BuyerID is
    /// taken from the wrong bit offset.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingAcceptFail)]
    public class SecureTradingCampVending_PlayerVendingAcceptFail : BaseGameNetworkMessage
    {
        public TradeFailReason FAIL_TYPE { get; set; }
        public uint BuyerID { get; set; }

        public SecureTradingCampVending_PlayerVendingAcceptFail(BitStream reader) : base(reader)
        {
            // The width comes from this call and not from the enum type. Every TradeFailReason
            // value sent here must fit in that many bits.
            FAIL_TYPE = (TradeFailReason)reader.ReadEnum<TradeFailReason>((Int32)Exponents.GetBitSizeForMaxValue(3, 23));
            BuyerID = reader.ReadUInt32();
        }
        public  SecureTradingCampVending_PlayerVendingAcceptFail() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteEnum(FAIL_TYPE, (Int32)Exponents.GetBitSizeForMaxValue(3, 23));
            b.WriteUInt32(BuyerID);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Accepted vending offer: machine, item, count and caps value, each 32 bits. The order matches
    /// SecureTradingCampVending_RequestPlayerVendingAcceptOffer.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingAcceptOffer)]
    public class SecureTradingCampVending_PlayerVendingAcceptOffer : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public uint ItemServerID { get; set; }
        public uint ItemCount { get; set; }
        public uint CapsValue { get; set; }

        public SecureTradingCampVending_PlayerVendingAcceptOffer(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
            ItemServerID = reader.ReadUInt32();
            ItemCount = reader.ReadUInt32();
            CapsValue = reader.ReadUInt32();
        }
        public SecureTradingCampVending_PlayerVendingAcceptOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            b.WriteUInt32(ItemServerID);
            b.WriteUInt32(ItemCount);
            b.WriteUInt32(CapsValue);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Opens a vending session on the receiving side. The seller name is the last field, so the
    /// reader consumes it up to its terminator.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingBegin)]
    public class SecureTradingCampVending_PlayerVendingBegin : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public String SellerName { get; set; }

        public SecureTradingCampVending_PlayerVendingBegin(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
            SellerName = reader.ReadNullTerminatedString();
        }
        public SecureTradingCampVending_PlayerVendingBegin() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            b.WriteBitMsgStringAligned(SellerName);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Offer notice with the same layout as the create request except the DecorationRequest bit.
    /// The two classes are therefore not interchangeable on the wire.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingCreateOffer)]
    public class SecureTradingCampVending_PlayerVendingCreateOffer : BaseGameNetworkMessage
    {
        public uint VendorID { get; set; }
        public uint ItemServerID { get; set; }
        public uint ItemPrice { get; set; }
        public uint ItemQuantity { get; set; }
        public bool PartialOffer { get; set; }

        public SecureTradingCampVending_PlayerVendingCreateOffer(BitStream reader) : base(reader)
        {
            VendorID = reader.ReadUInt32();
            ItemServerID = reader.ReadUInt32();
            ItemPrice = reader.ReadUInt32();
            ItemQuantity = reader.ReadUInt32();
            PartialOffer = reader.ReadBit();
        }
        public SecureTradingCampVending_PlayerVendingCreateOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorID);
            b.WriteUInt32(ItemServerID);
            b.WriteUInt32(ItemPrice);
            b.WriteUInt32(ItemQuantity);
            b.WriteBit(PartialOffer);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Removal notice with the same three 32-bit fields as the removal request, in the same order.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingRemoveOffer)]
    public class SecureTradingCampVending_PlayerVendingRemoveOffer : BaseGameNetworkMessage
    {
        public uint VendorID { get; set; }
        public uint ItemServerID { get; set; }
        public uint ItemQuantity { get; set; }

        public SecureTradingCampVending_PlayerVendingRemoveOffer(BitStream reader) : base(reader)
        {
            VendorID = reader.ReadUInt32();
            ItemServerID = reader.ReadUInt32();
            ItemQuantity = reader.ReadUInt32();
        }
        public SecureTradingCampVending_PlayerVendingRemoveOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorID);
            b.WriteUInt32(ItemServerID);
            b.WriteUInt32(ItemQuantity);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Asks for one machine's inventory. The payload is a single 32-bit machine ID.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestCampVendingMachineInventory)]
    public class SecureTradingCampVending_RequestCampVendingMachineInventory : BaseGameNetworkMessage
    {
        public uint VendingMachindID { get; set; }

        public SecureTradingCampVending_RequestCampVendingMachineInventory(BitStream reader) : base(reader)
        {
            VendingMachindID = reader.ReadUInt32();
        }
        public SecureTradingCampVending_RequestCampVendingMachineInventory() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachindID);
            return b.GetBytes();
        }
    }
    /// <summary>
    /// Buyer's accept request. CapsValue is carried exactly as received, and this class never
    /// compares it with any listed price.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingAcceptOffer)]
    public class SecureTradingCampVending_RequestPlayerVendingAcceptOffer : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public uint ItemServerId { get; set; }
        public uint ItemCount { get; set; }
        public uint CapsValue { get; set; }

        public SecureTradingCampVending_RequestPlayerVendingAcceptOffer(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            ItemCount = reader.ReadUInt32();
            CapsValue = reader.ReadUInt32();
        }
        public SecureTradingCampVending_RequestPlayerVendingAcceptOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            b.WriteUInt32(ItemServerId);
            b.WriteUInt32(ItemCount);
            b.WriteUInt32(CapsValue);
            return b.GetBytes();
        }
    }
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingBegin)]
    public class SecureTradingCampVending_RequestPlayerVendingBegin : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }

        public SecureTradingCampVending_RequestPlayerVendingBegin(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
        }
        public SecureTradingCampVending_RequestPlayerVendingBegin() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            return b.GetBytes();
        }
    }
    /// <summary>
    /// Create-offer request. It has the same 130-bit layout as
    /// SecureTradingCampVendingRequestPlayerVendingCreateOffer.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingCreateOffer)]
    public class SecureTradingCampVending_RequestPlayerVendingCreateOffer : BaseGameNetworkMessage
    {
        public uint VendorId { get; set; }
        public uint ItemServerId { get; set; }
        public uint ItemPrice { get; set; }
        public uint ItemQuantity { get; set; }
        public bool PartialOffer { get; set; }
        public bool DecorationRequest { get; set; }

        public SecureTradingCampVending_RequestPlayerVendingCreateOffer(BitStream reader) : base(reader)
        {
            VendorId = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            ItemPrice = reader.ReadUInt32();
            ItemQuantity = reader.ReadUInt32();
            // PartialOffer is read before DecorationRequest. If one side swaps them, the two flags
            // trade places and nothing reports an error.
            PartialOffer = reader.ReadBit();
            DecorationRequest = reader.ReadBit();
        }
        public SecureTradingCampVending_RequestPlayerVendingCreateOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorId);
            b.WriteUInt32(ItemServerId);
            b.WriteUInt32(ItemPrice);
            b.WriteUInt32(ItemQuantity);
            b.WriteBit(PartialOffer);
            b.WriteBit(DecorationRequest);
            return b.GetBytes();
        }
    }
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingEnd)]
    public class SecureTradingCampVending_RequestPlayerVendingEnd : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }
        public SecureTradingCampVending_RequestPlayerVendingEnd(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
        }
        public SecureTradingCampVending_RequestPlayerVendingEnd() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendingMachineID);
            return b.GetBytes();
        }
    }
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingRemoveOffer)]
    public class SecureTradingCampVending_RequestPlayerVendingRemoveOffer : BaseGameNetworkMessage
    {
        public uint VendorID { get; set; }
        public uint ItemServerID { get; set; }
        public uint ItemQuantity { get; set; }

        public SecureTradingCampVending_RequestPlayerVendingRemoveOffer(BitStream reader) : base(reader)
        {
            VendorID = reader.ReadUInt32();
            ItemServerID = reader.ReadUInt32();
            ItemQuantity = reader.ReadUInt32();
        }
        public SecureTradingCampVending_RequestPlayerVendingRemoveOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorID);
            b.WriteUInt32(ItemServerID);
            b.WriteUInt32(ItemQuantity);
            return b.GetBytes();
        }
    }

    [MessageTypeId(MessageType.SecureTradingCampVending_ShowCampDispenserResultMsg)]
    public class SecureTradingCampVending_ShowCampDispenserResultMsg : BaseGameNetworkMessage
    {
        public uint DispensedItemFormID { get; set; }
        public uint DispenserFormID { get; set; }

        public SecureTradingCampVending_ShowCampDispenserResultMsg(BitStream reader) : base(reader)
        {
            DispensedItemFormID = reader.ReadUInt32();
            DispenserFormID = reader.ReadUInt32();
        }
        public SecureTradingCampVending_ShowCampDispenserResultMsg() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(DispensedItemFormID);
            b.WriteUInt32(DispenserFormID);
            return b.GetBytes();
        }
    }

    /// <summary>
    /// Sold-item notice that can carry instance data for the sold item after the fixed fields.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_ShowItemSoldHudMessage)]
    public class SecureTradingCampVending_ShowItemSoldHudMessage : BaseGameNetworkMessage
    {
        public uint BuyerID { get; set; }
        public uint ItemBaseObjID { get; set; }
        public uint ItemSoldCount { get; set; }
        public bool HasInstance { get; set; }
        public ExtraDataObjectInstance InstanceData { get; set; }

        public SecureTradingCampVending_ShowItemSoldHudMessage(BitStream reader) : base(reader)
        {
            BuyerID = reader.ReadUInt32();
            ItemBaseObjID = reader.ReadUInt32();
            ItemSoldCount = reader.ReadUInt32();
            HasInstance = reader.ReadBit();
            // The flag alone tells the reader whether an instance block follows. Without it the
            // reader could not tell where the message ends.
            if (HasInstance)
            {
                InstanceData = new ExtraDataObjectInstance(reader, Structs.ExtraData.ObjectInstance);
            }
            else
            {
                // When the flag is clear, an empty instance is assigned. InstanceData is therefore
                // never null on a parsed message, and callers need no null check.
                this.InstanceData = new ExtraDataObjectInstance();
            }
        }
        public SecureTradingCampVending_ShowItemSoldHudMessage() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(BuyerID);
            b.WriteUInt32(ItemBaseObjID);
            b.WriteUInt32(ItemSoldCount);
            b.WriteBit(HasInstance);
            // Instance data is written only after a set flag, matching the reader, which parses a
            // block only in that case. A null InstanceData is skipped rather than dereferenced.
            if (HasInstance && InstanceData != null)
            {
                InstanceData.WriteBytes(b);
            }
            return b.GetBytes();
        }
    }
    /// <summary>
    /// This message has no fields, so GetBytes returns only what CreateStream writes.
    /// </summary>
    [MessageTypeId(MessageType.SecureTradingCampVending_ShowVendingDisabledMsg)]
    public class SecureTradingCampVending_ShowVendingDisabledMsg : BaseGameNetworkMessage
    {
        public SecureTradingCampVending_ShowVendingDisabledMsg(BitStream reader) : base(reader) { }
        public SecureTradingCampVending_ShowVendingDisabledMsg() { }
        public override byte[] GetBytes()
        {
            return this.CreateStream().GetBytes();
        }
    }
#endif
}
