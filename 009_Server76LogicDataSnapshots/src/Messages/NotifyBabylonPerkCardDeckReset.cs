/*
 * Defines a message with no payload: the reader constructor reads nothing past the base, and
 * serialization yields an empty array.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.NotifyBabylonPerkCardDeckReset)]
    public class NotifyBabylonPerkCardDeckReset : BaseGameNetworkMessage
    {
        public NotifyBabylonPerkCardDeckReset(Logic.Common.BitStream.BitStream reader) : base(reader)
        {
        }

        public NotifyBabylonPerkCardDeckReset() { }

        public override byte[] GetBytes()
        {
            // Returns an empty array directly instead of building one through CreateStream, as the
            // messages with payloads do.
            return [];
        }
    }
}
