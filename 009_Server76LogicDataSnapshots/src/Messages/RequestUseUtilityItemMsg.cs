/*
 * Carries a utility item handle followed by a nested TESUtilityItem, which holds a narrow Type
 * field and a 32-bit serializeID. The outer message writes the handle, then delegates to the
 * struct's Write. This mirrors the reading constructor, which hands the same reader to the struct
 * constructor.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestUseUtilityItemMsg)]
    public class RequestUseUtilityItemMsg: BaseGameNetworkMessage
    {
        public uint hUtilityItemHandle { get; set; }

        public RequestUseUtilityItemMsg.TESUtilityItem Target { get; set; }

        public RequestUseUtilityItemMsg(BitStream reader) : base(reader)
        {
            this.hUtilityItemHandle = reader.ReadUInt32();
            this.Target = new RequestUseUtilityItemMsg.TESUtilityItem(reader);
        }

        public RequestUseUtilityItemMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.hUtilityItemHandle);
            // Target is a struct, so a message built with the parameterless constructor still
            // writes a default Type and serializeID here.
            this.Target.Write(bs);
            return bs.GetBytes();
        }

        public struct TESUtilityItem
        {
            public byte Type { get; set; }

            public uint serializeID { get; set; }

            public TESUtilityItem(BitStream reader)
            {
                // Type is read and written with the same computed bit width, so only values that
                // fit that width survive a round trip.
                this.Type = reader.ReadByte(Exponents.GetBitSizeForMaxValue(3f, 23));
                this.serializeID = reader.ReadUInt32();
            }

            public void Write(BitStream bs)
            {
                bs.WriteByte(this.Type, Exponents.GetBitSizeForMaxValue(3f, 23));
                bs.WriteUInt32(this.serializeID);
            }
        }
    }
}
