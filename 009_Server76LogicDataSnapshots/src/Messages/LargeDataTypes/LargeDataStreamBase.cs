/*
 * Base for large-data payloads, each of which serializes itself through WriteBytes.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public abstract class LargeDataStreamBase
{
    public abstract void WriteBytes(BitStream bs);
    public override string ToString() => ObjectToString.ToString(this);
}
