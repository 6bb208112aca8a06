/*
 * Carries a waypoint placement result as an enum packed into a bit width computed from a 3f
 * argument.
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlaceMapWaypointResultMsg)]
public class PlaceMapWaypointResultMsg : BaseGameNetworkMessage
{
    public PlaceWaypointResult PlaceWaypointResult { get; set; }

    public PlaceMapWaypointResultMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // ReadEnum and WriteEnum must pass identical width arguments, since the field's bit size
        // comes only from that call.
        PlaceWaypointResult = reader.ReadEnum<PlaceWaypointResult>(Exponents.GetBitSizeForMaxValue(3f, 23));
    }

    public PlaceMapWaypointResultMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteEnum(PlaceWaypointResult, Exponents.GetBitSizeForMaxValue(3f, 23));
        return writer.GetBytes();
    }
}
