/*
 * Wraps a ScriptRMIMsg for the server-bound message type, with the same layout as the client-bound
 * wrapper. The reading constructor parses it from the reader, and GetBytes has it append its
 * fields to the stream from CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ScriptRMIMsgToServer)]
    public class ScriptRMIMsgToServer: BaseGameNetworkMessage
    {
        public ScriptRMIMsg ScriptRMIMsg { get; set; } = new ScriptRMIMsg();

        public ScriptRMIMsgToServer(BitStream reader) : base(reader) => this.ScriptRMIMsg = new ScriptRMIMsg(reader);

        public ScriptRMIMsgToServer()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            this.ScriptRMIMsg.GetBytes(bs);
            return bs.GetBytes();
        }
    }
}
