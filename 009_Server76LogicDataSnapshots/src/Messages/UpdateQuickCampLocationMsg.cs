/*
 * Updates a quick camp location with an owner reference id, a Vector3 position and a removal bit,
 * read and written in that order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.UpdateQuickCampLocationMsg)]
public class UpdateQuickCampLocationMsg : BaseGameNetworkMessage
{
    public uint QuickCampOwnerRefID { get; set; }
    /// <summary>
    /// It starts at Vector3.Zero, so a message built with the parameterless constructor sends the
    /// origin unless a position is set.
    /// </summary>
    public Vector3 QuickCampPosition { get; set; } = Vector3.Zero;
    public bool bRemoveQuickCamp { get; set; }

    public UpdateQuickCampLocationMsg(BitStream reader) : base(reader)
    {
        QuickCampOwnerRefID = reader.ReadUInt32();
        QuickCampPosition = reader.ReadVector3();
        bRemoveQuickCamp = reader.ReadBit();
    }

    public UpdateQuickCampLocationMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(QuickCampOwnerRefID);
        b.WriteVector3(QuickCampPosition);
        b.WriteBit(bRemoveQuickCamp);

        return b.GetBytes();
    }
}
