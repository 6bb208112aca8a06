/*
 * Carries a fixed block of 63 unsigned 32-bit stats, read and written in array order with no count
 * prefix. The receiver therefore has to know the length.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.PlayerPrivateStatsComponent, 182)]
public class PlayerPrivateStatsComponent : Component
{
    /// <summary>
    /// The length is fixed by this initializer and is not sent on the wire, so the reader
    /// constructor always consumes exactly 63 values.
    /// </summary>
    public uint[] Data { get; set; } = new uint[63];

    public PlayerPrivateStatsComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        for (var i = 0; i < Data.Length; i++)
        {
            Data[i] = reader.ReadUInt32();
        }
    }

    public PlayerPrivateStatsComponent(ComponentActions action, uint entity, uint resource)
    {
        // A component built this way holds 63 values that are all 1, not zeros.
        for (var i = 0; i < Data.Length; i++)
        {
            Data[i] = 1;
        }
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        // GetBytes writes Data.Length values; assigning an array of another length through the
        // setter changes the size of the output away from the 63 values the reader expects.
        foreach (var value in Data)
        {
            writer.WriteUInt32(value);
        }

        return writer.GetBytes();
    }
}
