/*
 * Sets the Pipboy status with two bits, Enable then PlayOnOffSound, each read and written in that
 * order after the base part of the stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.UpdatePipboyStatus)]
public class UpdatePipboyStatus : BaseGameNetworkMessage
{
    public bool Enable { get; set; }
    public bool PlayOnOffSound { get; set; }

    public UpdatePipboyStatus(BitStream reader) : base(reader)
    {
        Enable = reader.ReadBit();
        PlayOnOffSound = reader.ReadBit();
    }

    public UpdatePipboyStatus() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // Order matters here: the reader takes Enable first, so swapping these lines would swap
        // the flags.
        b.WriteBit(Enable);
        b.WriteBit(PlayOnOffSound);

        return b.GetBytes();
    }
}
