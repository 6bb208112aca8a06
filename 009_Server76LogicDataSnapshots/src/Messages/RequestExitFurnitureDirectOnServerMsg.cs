/*
 * Defines a message with no fields; the reading constructor takes nothing after the base part, and
 * GetBytes returns only what CreateStream produces.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestExitFurnitureDirectOnServerMsg)]
    public class RequestExitFurnitureDirectOnServerMsg : BaseGameNetworkMessage {
        public RequestExitFurnitureDirectOnServerMsg(BitStream reader) : base(reader) {
        }

        /// <summary>
        /// There is nothing to set before sending, so an instance from this constructor is ready
        /// for GetBytes.
        /// </summary>
        public RequestExitFurnitureDirectOnServerMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            return w.GetBytes();
        }
    }
}
