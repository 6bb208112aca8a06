/*
 * Creates a projectile from the server side. It sends a packed origin and angle, then shooter,
 * ammo and projectile ids, an equip index, a target limb and three flag bits. The constructor and
 * GetBytes walk the same sequence, so a new field must go in at the same position in both.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.CreateProjectileMessageServer)]
public class CreateProjectileMessageServer : BaseGameNetworkMessage
{
    public Vector3 Origin { get; set; }

    public Vector2 Angle { get; set; }

    public uint uiShooterId { get; set; }

    public uint uiAmmoId { get; set; }

    public uint uiProjectileId { get; set; }

    public ushort uiEquipIndex { get; set; }

    public sbyte iTargetLimb { get; set; }

    public bool bIntentionalMiss { get; set; }

    public bool bPenetratesGeometry { get; set; }

    public bool bIgnoreNearCollisions { get; set; }

    public CreateProjectileMessageServer(BitStream reader) : base(reader)
    {
        // Origin components use the read scale 0.14285715, which is 1/7 of the write factor 7, in
        // 24 bits each. The angle pairs 0.0034246575, which is 1/292, with 292 in 12 bits.
        Origin = new Vector3(reader.ReadPackedFloat(0.14285715f, 24), reader.ReadPackedFloat(0.14285715f, 24), reader.ReadPackedFloat(0.14285715f, 24));
        Angle = new Vector2(reader.ReadPackedFloat(0.0034246575f, 12), reader.ReadPackedFloat(0.0034246575f, 12));
        uiShooterId = reader.ReadUInt32();
        uiAmmoId = reader.ReadUInt32();
        uiProjectileId = reader.ReadUInt32();
        uiEquipIndex = reader.ReadUInt16();
        iTargetLimb = reader.ReadSByte();
        bIntentionalMiss = reader.ReadBit();
        bPenetratesGeometry = reader.ReadBit();
        bIgnoreNearCollisions = reader.ReadBit();
    }

    public CreateProjectileMessageServer() { }

    public override byte[] GetBytes()
    {
        BitStream stream = CreateStream();
        // The last two arguments here, -8388608 and 8388607, span the range of a signed 24-bit
        // integer, matching the 24-bit width. The angle's -2048 and 2047 do the same for 12 bits.
        stream.WritePackedFloat(Origin.X, 7f, 24, -8388608, 8388607);
        stream.WritePackedFloat(Origin.Y, 7f, 24, -8388608, 8388607);
        stream.WritePackedFloat(Origin.Z, 7f, 24, -8388608, 8388607);
        stream.WritePackedFloat(Angle.X, 292f, 12, -2048, 2047);
        stream.WritePackedFloat(Angle.Y, 292f, 12, -2048, 2047);
        stream.WriteUInt32(uiShooterId);
        stream.WriteUInt32(uiAmmoId);
        stream.WriteUInt32(uiProjectileId);
        stream.WriteUInt16(uiEquipIndex);
        stream.WriteSByte(iTargetLimb);
        stream.WriteBit(bIntentionalMiss);
        stream.WriteBit(bPenetratesGeometry);
        stream.WriteBit(bIgnoreNearCollisions);
        return stream.GetBytes();
    }
}
