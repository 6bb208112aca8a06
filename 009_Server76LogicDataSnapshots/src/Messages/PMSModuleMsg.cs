/*
 * Carries a module record made of a 32-bit id, a name and a one-byte type. The reader constructor
 * fills the properties in wire order, and GetBytes writes them back in that same order into the
 * stream from CreateStream.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.PMSModuleMsg)]
    public class PMSModuleMsg : BaseGameNetworkMessage
    {
        public uint m_id { get; set; } = default!;
        /// <summary>
        /// This is null after the parameterless constructor, because default! only silences the
        /// nullable warning. Assign it before calling GetBytes.
        /// </summary>
        public string module_name { get; set; } = default!;
        public byte module_pmstype { get; set; } = default!;

        public PMSModuleMsg(BitStream reader) : base(reader)
        {
            m_id = reader.ReadUInt32();
            module_name = reader.ReadNullTerminatedString();
            module_pmstype = reader.ReadByte();
        }

        public PMSModuleMsg()
        {
        }

        public override byte[] GetBytes()
        {
            var stream = CreateStream();
            stream.WriteUInt32(m_id);
            stream.WriteCString(module_name, 64);
            stream.WriteByte(module_pmstype);
            return stream.GetBytes();
        }
    }
}
