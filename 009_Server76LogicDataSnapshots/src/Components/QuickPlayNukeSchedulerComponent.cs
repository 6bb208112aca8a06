/*
 * Holds a launch countdown as a 32-bit value followed by a single launch flag bit.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayNukeSchedulerComponent, 0U)]
public class QuickPlayNukeSchedulerComponent : Component
{
    public uint TimeToLaunch { get; set; }
    public bool LaunchingNuke { get; set; }

    public QuickPlayNukeSchedulerComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        TimeToLaunch = reader.ReadUInt32();
        LaunchingNuke = (bool)reader.ReadBit();
    }

    /// <summary>
    /// Both fields stay at their defaults, so a fresh component writes 0 and a cleared bit.
    /// </summary>
    public QuickPlayNukeSchedulerComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        // The output is 33 bits in total; the field order has to match the reader constructor.
        var writer = CreateStream();
        writer.WriteUInt32(TimeToLaunch);
        writer.WriteBit((Bit)LaunchingNuke);
        return writer.GetBytes();
    }
}
