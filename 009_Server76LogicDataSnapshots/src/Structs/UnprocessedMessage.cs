/*
 * Holds one message's type, size, channel, flags and raw bytes as a struct; copies are independent
 * except Bytes, whose array is shared.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Data.Snapshots.Structs;

public struct UnprocessedMessage()
{
    public MessageType Type { get; set; }
    public uint Size { get; set; }
    public byte[] Bytes { get; set; }
    public byte Channel { get; set; }
    public byte Flags { get; set; }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }
}
