/*
 * Common base for extra-data entries. It keeps the type tag, while each subclass's WriteBytes
 * writes only its own payload, not the tag.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public abstract class ExtraDataBase
{
    public abstract void WriteBytes(BitStream bs);
    public Logic.Data.Snapshots.Structs.ExtraData ExtraDataType { get; set; }

    public ExtraDataBase(Logic.Data.Snapshots.Structs.ExtraData extraDataType)
    {
        ExtraDataType = extraDataType;
    }

    public ExtraDataBase()
    {

    }

    public override string ToString() => ObjectToString.ToString(this);

    /// <summary>
    /// MemberwiseClone is shallow, so a clone shares reference members with its source, such as the
    /// faction list of ExtraDataFactionChanges.
    /// </summary>
    public virtual ExtraDataBase Clone() => (ExtraDataBase)MemberwiseClone();
}
