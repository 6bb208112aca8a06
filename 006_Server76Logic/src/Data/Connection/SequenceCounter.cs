/*
 * Holds one connection's sequence counters for packets, fragments and reliable messages, plus a
 * client-side flag; ToString prints every property through the shared formatter.
 */
using Server76.Logic.Common;

namespace Server76.Logic.Data.Connection
{
    public class SequenceCounter
    {
        public bool IsClient { get; set; }
        public uint ClientReliableMessageSequence { get; set; }
        /// <summary>
        /// Starts at uint.MaxValue, unlike the other counters, which start at zero.
        /// </summary>
        public uint ClientServerFrame { get; set; } = uint.MaxValue;
        public byte CurrentFragmentSequence { get; set; }
        public byte PacketSequence { get; set; }
        public uint ReliableMessageSequence { get; set; }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }
    }
}
