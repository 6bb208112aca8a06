/*
 * Marks an entry with no payload: reading consumes no bits and WriteBytes writes nothing, only the
 * type tag is kept.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataNone : ExtraDataBase
{
	public ExtraDataNone(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
	}

	public ExtraDataNone()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_None;
	}

	public override void WriteBytes(BitStream writer)
	{
	}
}
