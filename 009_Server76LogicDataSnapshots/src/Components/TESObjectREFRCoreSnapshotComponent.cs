/*
 * Decodes and encodes a fixed-layout snapshot of a reference's core state: IDs, count, scale,
 * lock, power, keyword flags, pack-in data, builder ID and several single-bit flags. The
 * constructor reads each field from the BitStream in wire order, and GetBytes writes them back in
 * exactly that order, so the two lists must change together. Booleans go out as single bits placed
 * between the wider fields.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TESObjectREFRCoreComponent)]
public class TESObjectREFRCoreSnapshotComponent : Component
{
    public uint BaseObjectID { get; set; }
    public uint uiProjectileShooterID { get; set; }
    public uint uiProjectileWeaponEquipIndex { get; set; }
    public short Count { get; set; }
    public float Scale { get; set; }
    public LockLevel LockLevel { get; set; }
    public bool Locked { get; set; }
    public bool Disabled { get; set; }
    public bool DisableFade { get; set; }
    public bool ReservedForEdit { get; set; }
    public float Remaining { get; set; }
    public float PowerGenerated { get; set; }
    public bool Powered { get; set; }
    public UInt128 UiKeyWordFlags { get; set; }
    public uint WorkshopPackInGroup { get; set; }
    public bool IsMarker { get; set; }
    public uint SourcePackInID { get; set; }
    public uint OriginalPackInRefFormID { get; set; }
    public bool FormFlagDestroyed { get; set; }
    public bool Deleted { get; set; }
    public bool NoHavok { get; set; }
    public bool Open { get; set; }
    public long BuiltByID { get; set; }
    public bool HasSimpleStateData { get; set; }
    public byte SimpleStateData { get; set; }
    public bool SnapOverride { get; set; }

    public TESObjectREFRCoreSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        BaseObjectID = reader.ReadUInt32();
        uiProjectileShooterID = reader.ReadUInt32();
        uiProjectileWeaponEquipIndex = reader.ReadUInt32();
        Count = reader.ReadInt16(16);
        Scale = reader.ReadFloat();
        // LockLevel travels as one byte and is cast to the enum without a range check, so any byte
        // value from 0 to 255 is accepted.
        LockLevel = (LockLevel)reader.ReadByte();
        Locked = reader.ReadBit();
        Disabled = reader.ReadBit();
        DisableFade = reader.ReadBit();
        ReservedForEdit = reader.ReadBit();
        Remaining = reader.ReadFloat();
        PowerGenerated = reader.ReadFloat();
        Powered = reader.ReadBit();
        // The keyword flags take up a full 128-bit value on the wire.
        UiKeyWordFlags = reader.ReadUInt128();
        WorkshopPackInGroup = reader.ReadUInt32();
        IsMarker = reader.ReadBit();
        SourcePackInID = reader.ReadUInt32();
        OriginalPackInRefFormID = reader.ReadUInt32();
        FormFlagDestroyed = reader.ReadBit();
        Deleted = reader.ReadBit();
        NoHavok = reader.ReadBit();
        Open = reader.ReadBit();
        BuiltByID = reader.ReadInt64();
        // SimpleStateData is read right after its flag whatever the flag's value, so that byte is
        // always present on the wire.
        HasSimpleStateData = reader.ReadBit();
        SimpleStateData = reader.ReadByte();
        SnapOverride = reader.ReadBit();
    }

    /// <summary>
    /// Leaves every field at its default (zero or false) for a component built in code rather than
    /// decoded.
    /// </summary>
    public TESObjectREFRCoreSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
    }

    /// <summary>
    /// Mirrors the decoding constructor: field order and widths must match it one for one, or a
    /// round trip shifts every later field.
    /// </summary>
    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        writer.WriteUInt32(BaseObjectID);
        writer.WriteUInt32(uiProjectileShooterID);
        writer.WriteUInt32(uiProjectileWeaponEquipIndex);
        writer.WriteInt16(Count);
        writer.WriteFloat(Scale);
        // The enum is narrowed to one byte to match the single byte the constructor reads.
        writer.WriteByte((byte)LockLevel);
        writer.WriteBit(Locked);
        writer.WriteBit(Disabled);
        writer.WriteBit(DisableFade);
        writer.WriteBit(ReservedForEdit);
        writer.WriteFloat(Remaining);
        writer.WriteFloat(PowerGenerated);
        writer.WriteBit(Powered);
        writer.WriteUInt128(UiKeyWordFlags);
        writer.WriteUInt32(WorkshopPackInGroup);
        writer.WriteBit(IsMarker);
        writer.WriteUInt32(SourcePackInID);
        writer.WriteUInt32(OriginalPackInRefFormID);
        writer.WriteBit(FormFlagDestroyed);
        writer.WriteBit(Deleted);
        writer.WriteBit(NoHavok);
        writer.WriteBit(Open);
        writer.WriteInt64(BuiltByID);
        writer.WriteBit(HasSimpleStateData);
        writer.WriteByte(SimpleStateData);
        writer.WriteBit(SnapOverride);
        return writer.GetBytes();
    }
}
