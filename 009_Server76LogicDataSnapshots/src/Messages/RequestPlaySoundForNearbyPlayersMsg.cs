/*
 * Carries a sound descriptor followed by a 32-bit source entity id. The descriptor goes through
 * the BitStream SoundDescriptors helpers rather than being read as a raw uint.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPlaySoundForNearbyPlayersMsg)]
    public class RequestPlaySoundForNearbyPlayersMsg : BaseGameNetworkMessage
    {
        /// <summary>
        /// Holds a SoundDescriptors value, not a plain numeric id.
        /// </summary>
        public SoundDescriptors FormID { get; set; }
        public uint SourceEntityID { get; set; }

        public RequestPlaySoundForNearbyPlayersMsg(BitStream reader) : base(reader)
        {
            // ReadSoundDescriptor and WriteSoundDescriptor must stay paired, because their
            // encoding decides where SourceEntityID starts.
            FormID = reader.ReadSoundDescriptor();
            SourceEntityID = reader.ReadUInt32();
        }
        
        public RequestPlaySoundForNearbyPlayersMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteSoundDescriptor(FormID);
            writer.WriteUInt32(SourceEntityID);
            
            return writer.GetBytes();
        }
    }
}
