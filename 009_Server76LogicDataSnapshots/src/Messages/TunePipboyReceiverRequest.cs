/*
 * Asks to tune the receiver to a frequency, sent as a single float after the base part of the
 * stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TunePipboyReceiverRequest)]
public class TunePipboyReceiverRequest : BaseGameNetworkMessage
{
    public float Frequency { get; set; }

    public TunePipboyReceiverRequest(BitStream reader) : base(reader)
    {
        Frequency = reader.ReadFloat();
    }

    /// <summary>
    /// Frequency starts at 0 until the sender sets it.
    /// </summary>
    public TunePipboyReceiverRequest() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteFloat(Frequency);

        return b.GetBytes();
    }
}
