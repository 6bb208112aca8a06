/*
 * Reads and writes an instant magic effect applied to an entity. The record holds three 32-bit
 * identifiers, a casting source packed into a bit width derived from a maximum value of 4, two
 * more 32-bit identifiers and a float magnitude. The reader and GetBytes handle the fields in the
 * same order, so reordering either breaks the other.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.AddInstantEffectMessage)]
    public class AddInstantEffectMessage : BaseGameNetworkMessage
    {
        public uint EntityID { get; set; }
        public uint SourceSpellID { get; set; }
        public uint EffectItemIndex { get; set; }
        public CastingSource MagicSystemCastingSource { get; set; }
        public uint CasterID { get; set; }
        public uint Source { get; set; }
        public float fMagnitude { get; set; }

        public AddInstantEffectMessage(BitStream reader) : base(reader)
        {
            EntityID = reader.ReadUInt32();
            SourceSpellID = reader.ReadUInt32();
            EffectItemIndex = reader.ReadUInt32();
            // This width must match the one used in GetBytes; both compute it from the same
            // arguments.
            MagicSystemCastingSource = (CastingSource)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4, 23));
            CasterID = reader.ReadUInt32();
            Source = reader.ReadUInt32();
            fMagnitude = reader.ReadFloat();
        }

        /// <summary>
        /// Properties start at zero; set them before calling GetBytes.
        /// </summary>
        public AddInstantEffectMessage() : base() { }

        public override byte[] GetBytes()
        {
            BitStream b = CreateStream();
            b.WriteUInt32(EntityID);
            b.WriteUInt32(SourceSpellID);
            b.WriteUInt32(EffectItemIndex);
            b.WriteUInt((uint)MagicSystemCastingSource, Exponents.GetBitSizeForMaxValue(4, 23));
            b.WriteUInt32(CasterID);
            b.WriteUInt32(Source);
            b.WriteFloat(fMagnitude);

            return b.GetBytes();
        }
    }
}
