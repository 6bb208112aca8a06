/*
 * Carries seven signed byte deltas, one per array slot, read and written in index order.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestSpecialChanges)]
    public class RequestSpecialChanges : BaseGameNetworkMessage
    {
        /// <summary>
        /// The default array has seven slots, and the reader always fills exactly seven. GetBytes
        /// writes every element, so assigning an array of another length changes the payload size.
        /// </summary>
        public sbyte[] SpecialDeltas { get; set; } = new sbyte[7];

        public RequestSpecialChanges(BitStream reader) : base(reader)
        {
            for (int i = 0; i < 7; i++)
            {
                SpecialDeltas[i] = reader.ReadSByte();
            }
        }
        
        public RequestSpecialChanges() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            foreach (var delta in SpecialDeltas)
            {
                writer.WriteSByte(delta);
            }
            
            return writer.GetBytes();
        }
    }
}
