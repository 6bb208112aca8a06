/*
 * Requests a short path build toward a goal: a goal location vector, then the goal cell id and the
 * world space id as 32-bit values. The vector goes through the stream's ReadVector3 and
 * WriteVector3 helpers, whereas InitialClientInfoMsg writes its position as three separate floats.
 */
using System.Numerics;

using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.NetworkPathManagerHelpers_RequestShortPathBuild)]
public class NetworkPathManagerHelpersRequestShortPathBuild : BaseGameNetworkMessage
{
    public Vector3 GoalLocation { get; set; }
    public uint GoalCellId { get; set; }
    public uint GoalWorldSpaceId { get; set; }

    public NetworkPathManagerHelpersRequestShortPathBuild(BitStream reader) : base(reader)
    {
        GoalLocation = reader.ReadVector3();
        GoalCellId = reader.ReadUInt32();
        GoalWorldSpaceId = reader.ReadUInt32();
    }

    public NetworkPathManagerHelpersRequestShortPathBuild()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteVector3(GoalLocation);
        writer.WriteUInt32(GoalCellId);
        writer.WriteUInt32(GoalWorldSpaceId);

        return writer.GetBytes();
    }
}
