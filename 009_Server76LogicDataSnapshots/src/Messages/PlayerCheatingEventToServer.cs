/*
 * Defines a cheating event sent to the server with no payload.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.PlayerCheatingEventToServer)]
    public class PlayerCheatingEventToServer : BaseGameNetworkMessage
    {
        public PlayerCheatingEventToServer(Logic.Common.BitStream.BitStream reader) : base(reader)
        {
        }

        public PlayerCheatingEventToServer()
        {
        }

        public override byte[] GetBytes()
        {
            // Returns an empty array directly instead of building one through CreateStream.
            return [];
        }
    }
}
