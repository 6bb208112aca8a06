/*
 * Signals Pipboy activity with no fields. GetBytes returns the bytes of a fresh CreateStream
 * stream with nothing appended.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.UpdatePipboyActivityMsg)]
public class UpdatePipboyActivityMsg : BaseGameNetworkMessage
{
    public UpdatePipboyActivityMsg(BitStream reader) : base(reader) { }

    public UpdatePipboyActivityMsg() { }

    public override byte[] GetBytes()
    {
        return CreateStream().GetBytes();
    }
}
