/*
 * Defines the secure-trading network messages, one class per MessageType id, each with a fixed
 * field layout. Each class has a constructor that lets the base class read its part of a BitStream
 * and then reads its own fields in order. GetBytes writes the same fields in the same order to the
 * stream returned by base.CreateStream. The parameterless constructors let a sender build a
 * message by setting properties before calling GetBytes. The read order and bit widths in each
 * constructor must match GetBytes exactly, or every later field in that message decodes from the
 * wrong bits.
 */
using System;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Common.Common;

namespace Server76.Logic.Data.Snapshots.Messages
{
    /// <summary>
    /// The attribute ties this class to its MessageType id, so changing it changes which incoming
    /// messages are decoded with this layout.
    /// </summary>
    [MessageTypeId(MessageType.SecureTrading_PlayerTradeAcceptFail)]
    public class SecureTradingPlayerTradeAcceptFail : BaseGameNetworkMessage
    {
        public TradeFailReason FAIL_TYPE { get; set; }
        public uint BuyerId { get; set; }

        public SecureTradingPlayerTradeAcceptFail(BitStream reader) : base(reader)
        {
            // The enum is packed into the bit width returned by Exponents.GetBitSizeForMaxValue(3,
            // 23), not a full integer. GetBytes passes the same arguments, and both sides must
            // change together or BuyerId is read from shifted bits.
            FAIL_TYPE = reader.ReadEnum<TradeFailReason>(Exponents.GetBitSizeForMaxValue(3, 23));
            BuyerId = reader.ReadUInt32();
        }
        public SecureTradingPlayerTradeAcceptFail() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteEnum(FAIL_TYPE, Exponents.GetBitSizeForMaxValue(3, 23));
            // BuyerId is written directly after the packed enum bits, matching the order in the
            // reading constructor.
            b.WriteUInt32(BuyerId);
            return b.GetBytes();
        }
    }

    [MessageTypeId(MessageType.SecureTrading_PlayerTradeAcceptOffer)]
    public class SecureTradingPlayerTradeAcceptOffer : BaseGameNetworkMessage
    {
        public uint numOffers { get; set; }
        public uint VendingMachineID { get; set; }
        public uint ItemServerId { get; set; }
        public uint ItemCount { get; set; }
        public uint CapsValue { get; set; }

        /// <summary>
        /// Reads four 32-bit values in the order VendingMachineID, ItemServerId, ItemCount,
        /// CapsValue. GetBytes writes them in that same order.
        /// </summary>
        public SecureTradingPlayerTradeAcceptOffer(BitStream reader) : base(reader)
        {
            VendingMachineID = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            ItemCount = reader.ReadUInt32();
            CapsValue = reader.ReadUInt32();
        }
        public SecureTradingPlayerTradeAcceptOffer() { }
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

    [MessageTypeId(MessageType.SecureTrading_PlayerTradeBegin)]
    public class SecureTradingPlayerTradeBegin : BaseGameNetworkMessage
    {
        public uint DestId { get; set; }
        public uint SourceId { get; set; }
        public bool IsMutualTrade { get; set; }

        /// <summary>
        /// The wire layout is two 32-bit ids followed by a single bit, so a full message body is 65
        /// bits.
        /// </summary>
        public SecureTradingPlayerTradeBegin(BitStream reader) : base(reader)
        {
            DestId = reader.ReadUInt32();
            SourceId = reader.ReadUInt32();
            // IsMutualTrade takes exactly one bit, read after both ids.
            IsMutualTrade = reader.ReadBit();
        }
        public SecureTradingPlayerTradeBegin() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(DestId);
            b.WriteUInt32(SourceId);
            b.WriteBit(IsMutualTrade);
            return b.GetBytes();
        }
    }

    [MessageTypeId(MessageType.SecureTrading_PlayerTradeCancelRequestItem)]
    public class SecureTradingPlayerTradeCancelRequestItem : BaseGameNetworkMessage
    {
        public uint VendorId { get; set; }
        public uint ItemServerId { get; set; }

        /// <summary>
        /// Reads the vendor id first and then the item server id.
        /// SecureTradingPlayerTradeDeleteOffer uses the same two-field layout under a different
        /// message type id.
        /// </summary>
        public SecureTradingPlayerTradeCancelRequestItem(BitStream reader) : base(reader)
        {
            VendorId = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
        }
        public SecureTradingPlayerTradeCancelRequestItem() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorId);
            b.WriteUInt32(ItemServerId);
            return b.GetBytes();
        }
    }

    [MessageTypeId(MessageType.SecureTrading_PlayerTradeCreateOffer)]
    public class SecureTradingPlayerTradeCreateOffer : BaseGameNetworkMessage
    {
        public uint VendorId { get; set; }
        public uint ItemServerId { get; set; }
        public uint ItemCount { get; set; }
        public uint CapsValue { get; set; }
        public bool PartialOffer { get; set; }

        /// <summary>
        /// Reads four 32-bit values in a fixed order, then one flag bit. GetBytes writes them in
        /// that same order.
        /// </summary>
        public SecureTradingPlayerTradeCreateOffer(BitStream reader) : base(reader)
        {
            VendorId = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            ItemCount = reader.ReadUInt32();
            CapsValue = reader.ReadUInt32();
            // PartialOffer is the trailing single bit and must stay last, both here and in
            // GetBytes.
            PartialOffer = reader.ReadBit();
        }
        public SecureTradingPlayerTradeCreateOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorId);
            b.WriteUInt32(ItemServerId);
            b.WriteUInt32(ItemCount);
            b.WriteUInt32(CapsValue);
            b.WriteBit(PartialOffer);
            return b.GetBytes();
        }
    }

    [MessageTypeId(MessageType.SecureTrading_PlayerTradeDeleteOffer)]
    public class SecureTradingPlayerTradeDeleteOffer : BaseGameNetworkMessage
    {

        public uint VendorId { get; set; }
        public uint ItemServerId { get; set; }

        /// <summary>
        /// Reads the vendor id and then the item server id, in the order GetBytes writes them.
        /// </summary>
        public SecureTradingPlayerTradeDeleteOffer(BitStream reader) : base(reader)
        {
            VendorId = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
        }
        public SecureTradingPlayerTradeDeleteOffer() { }
        public override byte[] GetBytes()
        {
            BitStream b = base.CreateStream();
            b.WriteUInt32(VendorId);
            b.WriteUInt32(ItemServerId);
            return b.GetBytes();
        }
    }

    [MessageTypeId(MessageType.SecureTrading_PlayerTradeEnd)]
    public class SecureTradingPlayerTradeEnd : BaseGameNetworkMessage
    {
        /// <summary>
        /// The message has no fields of its own, so the reading constructor only passes the stream
        /// to the base class.
        /// </summary>
        public SecureTradingPlayerTradeEnd(BitStream reader) : base(reader) { }
        public SecureTradingPlayerTradeEnd() { }
        public override byte[] GetBytes()
        {
            // Returns a new zero-length array and does not call base.CreateStream, unlike the
            // other messages here.
            return new byte[0];
        }
    }
}
