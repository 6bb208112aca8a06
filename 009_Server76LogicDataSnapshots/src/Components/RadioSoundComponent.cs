/*
 * Decodes three 32-bit values for a playing radio sound and writes them back in the same order:
 * the sound id, the elapsed sound time and the server time in milliseconds. No field has a
 * variable width or conditional presence, so the payload is always three 32-bit words, 96 bits in
 * all.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.RadioSoundComponent)]
public class RadioSoundComponent : Component
{
    public uint PlayingSound { get; set; } // unsigned int : 32
    public uint ElapsedSoundTime { get; set; } // unsigned int : 32
    public uint ServerTimeMS { get; set; } // unsigned int : 32

    public RadioSoundComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        PlayingSound = reader.ReadUInt32();
        ElapsedSoundTime = reader.ReadUInt32();
        ServerTimeMS = reader.ReadUInt32();
    }

    public RadioSoundComponent(ComponentActions action, uint entity, uint resource)
    {

    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteUInt32(PlayingSound);
        writer.WriteUInt32(ElapsedSoundTime);
        writer.WriteUInt32(ServerTimeMS);
        return writer.GetBytes();
    }
}
