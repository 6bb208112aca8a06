/*
 * Creates projectiles on the client side. It packs an origin and per-projectile angles into fixed
 * bit widths, then sends targeting and weapon fields, then two per-projectile element arrays.
 * Reading is driven by numBatchedProjectiles, which sizes the angle list and both element lists.
 * Writing derives that count from ProjectileAngles alone. ProjectileAngles, ProjectileElements1
 * and ProjectileElements2 must therefore hold the same number of entries, or the other side will
 * split the stream at the wrong places.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.CreateProjectileMessageClient)]
public class CreateProjectileMessageClient : BaseGameNetworkMessage
{
    public bool NeverMiss { get; set; }

    public Vector3 Origin { get; set; }

    public byte numBatchedProjectiles { get; set; }

    public List<Vector2> ProjectileAngles { get; set; } = new List<Vector2>();

    public List<byte> ProjectileElements1 { get; set; } = new List<byte>();

    public List<ushort> ProjectileElements2 { get; set; } = new List<ushort>();

    public uint uiVatsTargetId { get; set; }

    public uint uiHomingTargetId { get; set; }

    public uint uiWeaponServerID { get; set; }

    public float fVATSChanceToHit { get; set; }

    public bool bVATSCritical { get; set; }

    public float fVATSProjectilePower { get; set; }

    public sbyte iTargetLimb { get; set; }



    public CreateProjectileMessageClient(BitStream reader) : base(reader)
    {
        NeverMiss = reader.ReadBit();
        // The read scale 0.14285715 is 1/7, the reciprocal of the factor 7 passed in GetBytes.
        // Both sides use 24 bits per component, so change these together.
        Origin = new Vector3(reader.ReadPackedFloat(0.14285715f, 24), reader.ReadPackedFloat(0.14285715f, 24), reader.ReadPackedFloat(0.14285715f, 24));
        numBatchedProjectiles = reader.ReadByte();
        for (int i = 0; i < numBatchedProjectiles; i++)
        {
            // Angles pair the read scale 0.0034246575, which is 1/292, with the write factor 292,
            // at 12 bits per component.
            ProjectileAngles.Add(new Vector2(reader.ReadPackedFloat(0.0034246575f, 12), reader.ReadPackedFloat(0.0034246575f, 12)));
        }
        uiVatsTargetId = reader.ReadUInt32();
        uiHomingTargetId = reader.ReadUInt32();
        uiWeaponServerID = reader.ReadUInt32();
        fVATSChanceToHit = reader.ReadFloat();
        bVATSCritical = reader.ReadBit();
        fVATSProjectilePower = reader.ReadFloat();
        iTargetLimb = reader.ReadSByte();
        // The element arrays come only after all the scalar fields, and each is sized by the same
        // count as the angles.
        for (int j = 0; j < numBatchedProjectiles; j++)
        {
            ProjectileElements1.Add(reader.ReadByte());
        }
        for (int k = 0; k < numBatchedProjectiles; k++)
        {
            ProjectileElements2.Add(reader.ReadUInt16());
        }
    }

    public CreateProjectileMessageClient()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream stream = CreateStream();
        stream.WriteBit(NeverMiss);
        stream.WritePackedFloat(Origin.X, 7f, 24, -8388607, 8388607);
        stream.WritePackedFloat(Origin.Y, 7f, 24, -8388607, 8388607);
        stream.WritePackedFloat(Origin.Z, 7f, 24, -8388607, 8388607);
        // The count is cast to byte, so keep each list at 255 entries or fewer.
        stream.WriteByte((byte) ProjectileAngles.Count);
        foreach (Vector2 projectileAngle in ProjectileAngles)
        {
            stream.WritePackedFloat(projectileAngle.X, 292f, 12, -2047, 2047);
            stream.WritePackedFloat(projectileAngle.Y, 292f, 12, -2047, 2047);
        }
        stream.WriteUInt32(uiVatsTargetId);
        stream.WriteUInt32(uiHomingTargetId);
        stream.WriteUInt32(uiWeaponServerID);
        stream.WriteFloat(fVATSChanceToHit);
        stream.WriteBit(bVATSCritical);
        stream.WriteFloat(fVATSProjectilePower);
        stream.WriteSByte(iTargetLimb);
        foreach (byte el1 in ProjectileElements1)
        {
            stream.WriteByte(el1);
        }
        foreach (ushort el2 in ProjectileElements2)
        {
            stream.WriteUInt16(el2);
        }
        return stream.GetBytes();
    }
}
