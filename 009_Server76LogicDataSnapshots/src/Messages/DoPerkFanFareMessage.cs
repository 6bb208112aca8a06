/*
 * Triggers a perk fanfare for a perk index, with optional ricochet data. A flag bit decides
 * whether a projectile index and a hit position follow. The reading constructor and GetBytes
 * branch on it the same way, so the payload is shorter when IsRicochet is false.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DoPerkFanFareMessage)]
public class DoPerkFanFareMessage : BaseGameNetworkMessage
{
    // m_perkId
    public uint PerkId { get; set; }

    // m_isRicochet
    public bool IsRicochet { get; set; }

    // m_projectileId - only read when IsRicochet
    public uint ProjectileID { get; set; }

    // m_hitLocation - only read when IsRicochet
    public Vector3 HitLocation { get; set; }

    public DoPerkFanFareMessage(BitStream reader)
        : base(reader)
    {
        PerkId = reader.ReadPerkIndex();
        IsRicochet = (bool)reader.ReadBit();
        // When the flag is false, ProjectileID and HitLocation keep their defaults, 0 and
        // Vector3.Zero, because nothing more is read.
        if (IsRicochet)
        {
            ProjectileID = reader.ReadProjectileIndex();
            HitLocation = reader.ReadVector3();
        }
    }

    public DoPerkFanFareMessage() { }

    public DoPerkFanFareMessage(
        uint perkId,
        bool isRicochet,
        uint projectileID,
        Vector3 hitLocation
    )
    {
        PerkId = perkId;
        IsRicochet = isRicochet;
        ProjectileID = projectileID;
        HitLocation = hitLocation;
    }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WritePerkIndex(PerkId);
        writer.WriteBit(IsRicochet);
        // The projectile and location are left off the wire unless the flag is set, even if the
        // four-argument constructor was given values for them.
        if (IsRicochet)
        {
            writer.WriteProjectileIndex(ProjectileID);
            writer.WriteVector3(HitLocation);
        }
        return writer.GetBytes();
    }
}
