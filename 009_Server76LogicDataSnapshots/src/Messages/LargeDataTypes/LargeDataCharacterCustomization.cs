/*
 * Wraps a character customization payload followed by a 32-bit entity ID. The payload reads and
 * writes itself through CharacterCustomizationNetworkData, and the entity ID always comes after it
 * on the wire.
 */
using Server76.Common;
using Server76.Logic.Common.BitStream;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Server76.Logic.Data.Snapshots.Models;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataCharacterCustomization : LargeDataStreamBase
    {
        public CharacterCustomizationNetworkData Data { get; set; }
        public uint EntityID { get; set; }

        public LargeDataCharacterCustomization(BitStream reader)
        {
            Data = new CharacterCustomizationNetworkData(reader);
            EntityID = reader.ReadUInt32();
        }

        /// <summary>
        /// Starts with an empty payload so that WriteBytes can run on a hand-built instance without
        /// Data being null.
        /// </summary>
        public LargeDataCharacterCustomization()
        {
            Data = new CharacterCustomizationNetworkData();
        }

        public override void WriteBytes(BitStream bs)
        {
            Data.WriteBytes(bs);
            bs.WriteUInt32(EntityID);
        }
    }
}
