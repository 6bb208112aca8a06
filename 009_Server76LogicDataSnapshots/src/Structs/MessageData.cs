/*
 * Holds one message block's sizes, count and compressed bytes; the constructor zeroes the sizes
 * and count, marks the block uninitialized and leaves CompressedMessageData null.
 */
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Data.Snapshots.Structs;

public class MessageData
{
    public ushort BaseSize { get; set; }
    public ushort UnsignedSize { get; set; }
    public ushort Count { get; set; }
    public byte[] CompressedMessageData { get; set; }
    public bool Initialized { get; set; }

    public MessageData()
    {
        Initialized = false;
        BaseSize = 0;
        UnsignedSize = 0;
        Count = 0;
    }
}
