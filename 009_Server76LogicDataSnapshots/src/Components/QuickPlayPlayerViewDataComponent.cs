/*
 * Holds a player's view as five fixed-size fields: timestamp, pitch, yaw, eye level and owner id.
 * The reader constructor and GetBytes use the same order. PlayerViewData in the spectator
 * component encodes the same fields in the same order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayPlayerViewDataComponent, 0U)]
public class QuickPlayPlayerViewDataComponent : Component
{
    public uint TimeStamp { get; set; }
    public float Pitch { get; set; }
    public float Yaw { get; set; }
    public float EyeLevel { get; set; }
    public uint Owner { get; set; }

    public QuickPlayPlayerViewDataComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The two 32-bit integers bracket the three floats, so reordering any field shifts all
        // that follow.
        TimeStamp = reader.ReadUInt32();
        Pitch = reader.ReadFloat();
        Yaw = reader.ReadFloat();
        EyeLevel = reader.ReadFloat();
        Owner = reader.ReadUInt32();
    }

    /// <summary>
    /// All fields stay zero, so a fresh component serializes as five zero values.
    /// </summary>
    public QuickPlayPlayerViewDataComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        writer.WriteUInt32(TimeStamp);
        writer.WriteFloat(Pitch);
        writer.WriteFloat(Yaw);
        writer.WriteFloat(EyeLevel);
        writer.WriteUInt32(Owner);
        return writer.GetBytes();
    }
}
