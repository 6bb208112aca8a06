/*
 * Carries a single OverflowLevel byte, packed on both read and write into the bit width from
 * Exponents.GetBitSizeForMaxValue(2f, 23). Values wider than that width do not survive the round
 * trip, so both places must keep the same arguments.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ScriptOverflowMessage)]
    public class ScriptOverflowMessage: BaseGameNetworkMessage
    {
        public byte OverflowLevel { get; set; }

        public ScriptOverflowMessage(BitStream reader) : base(reader) => this.OverflowLevel = reader.ReadByte(Exponents.GetBitSizeForMaxValue(2f, 23));

        public ScriptOverflowMessage()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteByte(this.OverflowLevel, Exponents.GetBitSizeForMaxValue(2f, 23));
            return bs.GetBytes();
        }
    }
}
