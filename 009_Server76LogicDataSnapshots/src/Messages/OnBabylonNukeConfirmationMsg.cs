/*
 * Carries a nuke launch request result as a byte packed into a computed bit width, not into a full
 * 8 bits.
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.OnBabylonNukeConfirmationMsg)]
public class OnBabylonNukeConfirmationMsg : BaseGameNetworkMessage
{
    public byte NukeRequestLaunchResult { get; set; }

    public OnBabylonNukeConfirmationMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // The width argument here must match the one passed in GetBytes, because both sides
        // compute the field size from the same call.
        NukeRequestLaunchResult = reader.ReadByte(Exponents.GetBitSizeForMaxValue(4f, 23));
    }

    public OnBabylonNukeConfirmationMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteByte(NukeRequestLaunchResult, Exponents.GetBitSizeForMaxValue(4f, 23));
        return writer.GetBytes();
    }
}
