/*
 * Packs three player counts into a reduced bit width, followed by a 32-bit shutdown time and a
 * 3-bit bot value. The width for the counts comes from Exponents.GetBitSizeForMaxValue with the
 * same arguments on both paths, so read and write agree on the size.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayBabylonFacadeComponent, 0U)]
public class QuickPlayBabylonFacadeComponent : Component
{
    public uint connectedPlayerCount { get; set; }
    public uint totalPlayersInMatch { get; set; }
    public uint alivePlayers { get; set; }
    public uint shutdownTime { get; set; }
    public byte botVal { get; set; }

    public QuickPlayBabylonFacadeComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // All three counts use the same computed width; a count larger than that width can hold
        // will not round-trip.
        connectedPlayerCount = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(52f, 23));
        totalPlayersInMatch = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(52f, 23));
        alivePlayers = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(52f, 23));
        shutdownTime = reader.ReadUInt32();
        // The 3-bit field holds only values 0–7.
        botVal = reader.ReadByte(3);
    }

    public QuickPlayBabylonFacadeComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    /// <summary>
    /// A parameterless constructor leaves every field zero, like the action constructor.
    /// </summary>
    public QuickPlayBabylonFacadeComponent()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        // The widths are recomputed on each call with the constructor's arguments; changing one
        // side without the other misaligns every field after it.
        writer.WriteUInt(this.connectedPlayerCount, Exponents.GetBitSizeForMaxValue(52f, 23));
        writer.WriteUInt(this.totalPlayersInMatch, Exponents.GetBitSizeForMaxValue(52f, 23));
        writer.WriteUInt(this.alivePlayers, Exponents.GetBitSizeForMaxValue(52f, 23));
        writer.WriteUInt32(this.shutdownTime);
        // A botVal above 7 does not fit the 3 bits written here.
        writer.WriteByte(this.botVal, 3);
        return writer.GetBytes();
    }
}
