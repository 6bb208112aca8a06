/*
 * Holds one extra-data entry carrying a single message index. The index is read and written with
 * the stream's own message-index encoding, so the reading constructor and WriteBytes mirror each
 * other.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataActivateText : ExtraDataBase
{
    public uint ExtraActivateTextMessageIndex { get; set; }

    /// <summary>
    /// The type tag comes from the caller here. The parameterless constructor fixes it to
    /// Extra_Activate_Text for entries built in code.
    /// </summary>
    public ExtraDataActivateText(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
    {
        ExtraActivateTextMessageIndex = reader.ReadMessageIndex();
    }

    public ExtraDataActivateText()
    {
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Activate_Text;
    }

    public override string ToString() => ObjectToString.ToString(this);

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteMessageIndex(ExtraActivateTextMessageIndex);
    }
}
