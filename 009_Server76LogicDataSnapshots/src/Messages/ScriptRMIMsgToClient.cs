/*
 * Wraps a ScriptRMIMsg for the client-bound message type. The reading constructor parses it from
 * the same reader, and GetBytes has it append its fields to the stream from CreateStream. A
 * message built with the parameterless constructor starts from an empty ScriptRMIMsg.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ScriptRMIMsgToClient)]
    public class ScriptRMIMsgToClient: BaseGameNetworkMessage
    {
        public ScriptRMIMsg ScriptRMIMsg { get; set; } = new ScriptRMIMsg();

        public ScriptRMIMsgToClient(BitStream reader) : base(reader) => this.ScriptRMIMsg = new ScriptRMIMsg(reader);

        public ScriptRMIMsgToClient()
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
