/*
 * Carries a 32-bit buyer ID followed by a TradeFailReason enum packed into the bit width from
 * Exponents.GetBitSizeForMaxValue(3f, 23). Read and write use the same order and width. If the
 * enum outgrows that width, both calls must change together.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingAcceptFail)]
    public class SecureTradingCampVendingPlayerVendingAcceptFail : BaseGameNetworkMessage
    {
        public uint BuyerId { get; set; }

        public TradeFailReason FAIL_TYPE { get; set; }

        public SecureTradingCampVendingPlayerVendingAcceptFail(BitStream reader) : base(reader)
        {
            this.BuyerId = reader.ReadUInt32();
            this.FAIL_TYPE = reader.ReadEnum<TradeFailReason>(Exponents.GetBitSizeForMaxValue(3f, 23));
        }

        public SecureTradingCampVendingPlayerVendingAcceptFail()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.BuyerId);
            bs.WriteEnum(this.FAIL_TYPE, Exponents.GetBitSizeForMaxValue(3f, 23));
            return bs.GetBytes();
        }
    }
}
