/*
 * Keypad entry holding a single digit-count byte, read and written as eight bits.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraKeypadData : ExtraDataBase
{
	public byte NumberOfDigits { get; set; }

	public ExtraKeypadData(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		NumberOfDigits = reader.ReadByte();
	}

	public ExtraKeypadData()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Keypad_Data;
	}

	public override void WriteBytes(BitStream writer)
	{
		writer.WriteByte(NumberOfDigits);
	}
}
