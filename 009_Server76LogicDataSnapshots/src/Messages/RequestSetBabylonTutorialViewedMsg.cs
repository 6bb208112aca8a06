/*
 * Carries one 32-bit TutorialIndex. The layout matches RequestSetTutorialViewedMsg, but this class
 * has its own message type id.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestSetBabylonTutorialViewedMsg)]
    public class RequestSetBabylonTutorialViewedMsg : BaseGameNetworkMessage
    {
        public uint TutorialIndex { get; set; }

        public RequestSetBabylonTutorialViewedMsg(BitStream reader) : base(reader)
        {
            // Read as an unchecked uint. GetBytes writes it back in the same single slot.
            TutorialIndex = reader.ReadUInt32();
        }
        
        public RequestSetBabylonTutorialViewedMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(TutorialIndex);
            return writer.GetBytes();
        }
    }
}
