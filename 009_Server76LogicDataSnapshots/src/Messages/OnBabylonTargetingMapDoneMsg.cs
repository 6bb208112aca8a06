/*
 * Carries a 2D move point picked on a targeting map. Each coordinate is packed as a 16-bit
 * unsigned value.
 */
using System.Numerics;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.OnBabylonTargetingMapDoneMsg)]
public class OnBabylonTargetingMapDoneMsg : BaseGameNetworkMessage
{
    public Vector2 DesiredMovePt { get; set; }

    public OnBabylonTargetingMapDoneMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // X is read before Y. The factor passed here is paired with the constants passed to
        // WritePackedFloat in GetBytes, so changing one side alone shifts the decoded coordinates.
        DesiredMovePt = new Vector2(reader.ReadPackedFloatUnsigned(1.5259022e-05f, 16), reader.ReadPackedFloatUnsigned(1.5259022e-05f, 16));
    }

    public OnBabylonTargetingMapDoneMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WritePackedFloat(DesiredMovePt.X, 65535f, 16, 0, 65535);
        writer.WritePackedFloat(DesiredMovePt.Y, 65535f, 16, 0, 65535);
        return writer.GetBytes();
    }
}
