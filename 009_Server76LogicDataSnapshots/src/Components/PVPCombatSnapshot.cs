/*
 * Reads and writes the PVP combat snapshot. The layout is a 32-bit target count, then that many
 * targets (a 32-bit entity id plus a 2-bit flag field each), then one component-wide flag field
 * whose bit width comes from Exponents.GetBitSizeForMaxValue. The reader constructor and GetBytes
 * walk the same field order, so a change to one has to be mirrored in the other.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.PVPCombatSnapshot, 0U)]
public class PVPCombatSnapshot : Component
{
    public List<PVPCombatTarget> CombatTargets { get; set; }
    public byte PVP_FLAGS { get; set; }

    public PVPCombatSnapshot(ComponentHeader header, BitStream reader) : base(header)
    {
        // The count is used as read; a zero count leaves the list empty and no target bits are
        // consumed.
        var count = reader.ReadUInt32();
        CombatTargets = new List<PVPCombatTarget>();

        for (var i = 0u; i < count; i++)
        {
            CombatTargets.Add(new PVPCombatTarget
            {
                EntityID = reader.ReadUInt32(),
                PVP_FLAGS = reader.ReadByte(2),
            });
        }
        // GetBytes computes the width with the same arguments, so the trailing flag field has the
        // same size on both paths.
        var maxValue = 3.0f;
        var sizeInBits = Exponents.GetBitSizeForMaxValue(maxValue, 23);
        PVP_FLAGS = reader.ReadByte(sizeInBits);
    }

    public PVPCombatSnapshot(ComponentActions action, uint entity, uint resource)
    {
        // With no targets and PVP_FLAGS left at 0, GetBytes writes a zero count followed by the
        // trailing flag field.
        CombatTargets = new List<PVPCombatTarget>();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();

        // The count written comes from the list itself, so targets can be added or removed without
        // updating any other field.
        writer.WriteUInt32((uint)CombatTargets.Count);
        foreach (var entry in CombatTargets)
        {
            writer.WriteUInt32(entry.EntityID);
            // Only values 0–3 fit this 2-bit field.
            writer.WriteByte(entry.PVP_FLAGS, 2);
        }

        var maxValue = 3.0f;
        var sizeInBits = Exponents.GetBitSizeForMaxValue(maxValue, 23);
        writer.WriteByte(PVP_FLAGS, sizeInBits);

        return writer.GetBytes();
    }
    
    public class PVPCombatTarget
    {
        public uint EntityID { get; set; }
        public byte PVP_FLAGS { get; set; }
        public PVPCombatTarget()
        {
        }
    }
}
