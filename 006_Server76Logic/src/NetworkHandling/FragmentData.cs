/*
 * Data holder: byte arrays keyed by a byte, a maximum fragment count and a one-byte sequence.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.NetworkHandling
{
    public class FragmentData
    {
        public Dictionary<byte, byte[]> PacketData { get; set; }
        public int MaxFragmentCount { get; set; }
        public byte Sequence {  get; set; }
    }
}
