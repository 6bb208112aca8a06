/*
 * Has no payload of its own. The reading constructor forwards the stream to the base, and GetBytes
 * returns a zero-length array.
 */
using System;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestQuickplayExitMsg)]
    public class RequestQuickplayExitMsg : BaseGameNetworkMessage
    {
        public RequestQuickplayExitMsg(BitStream reader) : base(reader) { }
        
        public RequestQuickplayExitMsg() { }
        
        public override byte[] GetBytes()
        {
            // No writer is built, so nothing is emitted.
            return Array.Empty<byte>();
        }
    }
}
