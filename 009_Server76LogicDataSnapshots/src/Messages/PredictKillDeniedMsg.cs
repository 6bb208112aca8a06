/*
 * Names the target whose predicted kill was denied, as one 32-bit id. It is read after the base
 * part of the stream and written back unchanged by GetBytes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PredictKillDeniedMsg)]
public class PredictKillDeniedMsg : BaseGameNetworkMessage
{
    public uint Target { get; set; }
    public PredictKillDeniedMsg(BitStream reader) : base(reader)
    {
        Target = reader.ReadUInt32();
    }

    public PredictKillDeniedMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(Target);
        return stream.GetBytes();
    }
}
