/*
 * Carries a list of entity and handle request pairs. The reader constructor decodes a 32-bit count
 * and then that many pairs. GetBytes writes the list back in the same layout after the stream
 * started by CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestTextReplacementDataMsg)]
    public class RequestTextReplacementDataMsg: BaseGameNetworkMessage
    {
        public uint numRequests { get; set; }
        public List<RequestEntry> Requests { get; set; } = new();

        public RequestTextReplacementDataMsg(BitStream reader) : base(reader)
        {
            this.numRequests = reader.ReadUInt32();
            // At most 65535 entries are read, but numRequests keeps the raw count: with 70000 it
            // stays 70000 while Requests holds 65535.
            uint entryCount = this.numRequests > ushort.MaxValue ? ushort.MaxValue : this.numRequests;
            for (int i = 0; i < entryCount; ++i)
                this.Requests.Add(new RequestEntry(reader));
        }

        public RequestTextReplacementDataMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            // The count written comes from the Requests list, not from numRequests.
            bs.WriteUInt32((ushort)this.Requests.Count);
            foreach (RequestEntry textReplacementDatum in this.Requests)
            {
                bs.WriteUInt32(textReplacementDatum.EntityId);
                bs.WriteUInt32(textReplacementDatum.ServerHandleId);
            }
            return bs.GetBytes();
        }

        public class RequestEntry
        {
            public RequestEntry(BitStream reader)
            {
                this.EntityId = reader.ReadUInt32();
                this.ServerHandleId = reader.ReadUInt32();
            }

            public uint EntityId { get; set; }

            public uint ServerHandleId { get; set; }
        }
    }
}
