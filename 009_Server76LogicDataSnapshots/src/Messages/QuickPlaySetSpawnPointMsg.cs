/*
 * Sets a spawn point as a two-dimensional map point, the message's only field. It is read with
 * ReadVector2 and written back with WriteVector2 after the base part of the stream.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.QuickPlaySetSpawnPointMsg)]
public class QuickPlaySetSpawnPointMsg : BaseGameNetworkMessage
{
    public Vector2 MapPoint { get; set; }

    public QuickPlaySetSpawnPointMsg(BitStream reader) : base(reader)
    {
        MapPoint = reader.ReadVector2();
    }

    public QuickPlaySetSpawnPointMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteVector2(MapPoint);
        return stream.GetBytes();
    }
}
