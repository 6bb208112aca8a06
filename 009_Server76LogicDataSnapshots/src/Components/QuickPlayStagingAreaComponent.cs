/*
 * Decodes and re-encodes the quick-play staging area state as a fixed bit layout: a 32-bit elapsed
 * time, a 3-bit state value and one flag bit. The reading constructor and GetBytes walk the fields
 * in the same order, so the two must change together.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayStagingAreaComponent)]
public class QuickPlayStagingAreaComponent : Component
{
    public uint elapsedTimeMS { get; set; }
    public QPStagingAreaState QPStagingAreaState { get; set; }
    public bool AllPlayersHaveLoadedTheGame { get; set; }

    public QuickPlayStagingAreaComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        elapsedTimeMS = reader.ReadUInt32();
        // Only three bits are read, which gives the state a range of 0 to 7.
        QPStagingAreaState = (QPStagingAreaState)reader.ReadUInt(3);
        AllPlayersHaveLoadedTheGame = reader.ReadBit();
    }

    public QuickPlayStagingAreaComponent(ComponentActions action, uint entity, uint resource)
    {

    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteUInt32(elapsedTimeMS);
        writer.WriteUInt((uint)QPStagingAreaState, 3);
        writer.WriteBit(AllPlayersHaveLoadedTheGame);
        return writer.GetBytes();
    }
}
