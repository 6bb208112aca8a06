/*
 * Serializes a message index and the pressed button number, reading the index with
 * ReadMessageIndex and the button as a byte, in the same order GetBytes writes them.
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
    [MessageTypeId(MessageType.RequestButtonPressOnServer)]
    public class RequestButtonPressOnServer : BaseGameNetworkMessage {
        public uint MessageIndex { get; set; }
        /// <summary>
        /// A byte, so button numbers are limited to 0 through 255.
        /// </summary>
        public byte uiButtonPressed { get; set; }

        public RequestButtonPressOnServer(BitStream reader) : base(reader) {
            MessageIndex = reader.ReadMessageIndex();
            uiButtonPressed = reader.ReadByte();
        }

        public RequestButtonPressOnServer() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            // The index goes through WriteMessageIndex to mirror ReadMessageIndex, not through a
            // plain UInt32 write.
            w.WriteMessageIndex(MessageIndex);
            w.WriteByte(uiButtonPressed);
            return w.GetBytes();
        }
    }
}
