/*
 * Decodes a radio file playback record and writes the same five 32-bit words back: three 32-bit
 * ids, an elapsed time and a server timestamp. The elapsed time travels as an integer but is held
 * as a float scaled by 0.001.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.RadioFileComponent)]
public class RadioFileComponent : Component
{
    public uint DirId { get; set; } // unsigned int : 32
    public uint FileId { get; set; } // unsigned int : 32
    public uint ExtId { get; set; } // unsigned int : 32
    public float ElapsedFileTime { get; set; } // unsigned int : 32
    public uint ServerTimeMS { get; set; } // unsigned int : 32

    public RadioFileComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        DirId = reader.ReadUInt32();
        FileId = reader.ReadUInt32();
        ExtId = reader.ReadUInt32();
        const float mul = 0.001f;
        // The raw integer is multiplied by 0.001; for example, 2500 becomes 2.5.
        ElapsedFileTime = reader.ReadUInt32() * mul;
        ServerTimeMS = reader.ReadUInt32();
    }

    public RadioFileComponent(ComponentActions action, uint entity, uint resource)
    {

    }

    public RadioFileComponent()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteUInt32(DirId);
        writer.WriteUInt32(FileId);
        writer.WriteUInt32(ExtId);
        // Dividing by 0.001 and casting to uint reverses the scaling and drops any fraction left
        // after the division.
        writer.WriteUInt32((uint)(ElapsedFileTime / 0.001f));
        writer.WriteUInt32(ServerTimeMS);

        return writer.GetBytes();
    }
}
