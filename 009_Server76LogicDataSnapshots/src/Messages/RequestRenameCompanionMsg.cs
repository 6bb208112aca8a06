/*
 * Carries a new name and a 32-bit companion id. On read, the name is preceded by a ushort length.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestRenameCompanionMsg)]
    public class RequestRenameCompanionMsg : BaseGameNetworkMessage
    {
        public ushort NameLength { get; set; }
        public string Name { get; set; }
        public uint CompanionID { get; set; }

        public RequestRenameCompanionMsg(BitStream reader) : base(reader)
        {
            NameLength = reader.ReadUInt16();
            // The length read just before is passed to ReadString, so the stream decides the
            // name's extent. CompanionID is read only after the name.
            Name = reader.ReadString(NameLength);
            CompanionID = reader.ReadUInt32();
        }
        
        public RequestRenameCompanionMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteString(Name);
            writer.WriteUInt32(CompanionID);
            
            return writer.GetBytes();
        }
    }
}
