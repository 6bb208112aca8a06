/*
 * Carries one command string: the constructor reads it with ReadNullTerminatedString and GetBytes
 * writes it with WriteBitMsgStringAligned.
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
    [MessageTypeId(MessageType.RequestConsoleCommandMsg)]
    public class RequestConsoleCommandMsg : BaseGameNetworkMessage {
        /// <summary>
        /// Is null after the parameterless constructor until assigned, and GetBytes passes it to
        /// the writer as is.
        /// </summary>
        public string m_command { get; set; }

        public RequestConsoleCommandMsg(BitStream reader) : base(reader) {
            m_command = reader.ReadNullTerminatedString();
        }

        public RequestConsoleCommandMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteBitMsgStringAligned(m_command);
            return w.GetBytes();
        }
    }
}
