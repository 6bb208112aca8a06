/*
 * Carries four string arguments for a UI event. The reader constructor fills each slot with
 * ReadNullTerminatedString, and GetBytes writes the four slots with WriteBitMsgStringAligned.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{

    [MessageTypeId(MessageType.PrototypeNetworkedUIEvent)]
    public class PrototypeNetworkedUIEvent : BaseGameNetworkMessage
    {
        /// <summary>
        /// Starts as four empty strings, so a message built with the parameterless constructor has
        /// no null slots. GetBytes indexes 0 to 3 directly, so a replacement array shorter than
        /// four throws and entries past the fourth are never written.
        /// </summary>
        public string[] EventArgs { get; set; } = { string.Empty, string.Empty, string.Empty, string.Empty };
        public PrototypeNetworkedUIEvent(BitStream reader) : base(reader)
        {
            EventArgs[0] = reader.ReadNullTerminatedString();
            EventArgs[1] = reader.ReadNullTerminatedString();
            EventArgs[2] = reader.ReadNullTerminatedString();
            EventArgs[3] = reader.ReadNullTerminatedString();
        }

        public PrototypeNetworkedUIEvent()
        {
        }

        public override byte[] GetBytes()
        {
            var stream = CreateStream();
            stream.WriteBitMsgStringAligned(EventArgs[0]);
            stream.WriteBitMsgStringAligned(EventArgs[1]);
            stream.WriteBitMsgStringAligned(EventArgs[2]);
            stream.WriteBitMsgStringAligned(EventArgs[3]);
            return stream.GetBytes();
        }
    }
}
