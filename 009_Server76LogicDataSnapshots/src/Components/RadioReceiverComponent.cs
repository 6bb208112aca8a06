/*
 * Decodes a radio receiver's sound output index, chosen transmitter id, frequency, volume and
 * active flag, and writes them back in identical order. The output index goes through dedicated
 * BitStream helpers on both sides, so those helpers, not this class, decide its width.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.RadioReceiverComponent)]
public class RadioReceiverComponent : Component
{
    public uint SoundOutputModelIndex { get; set; } // unsigned int : 4
    public uint BestTransmitter { get; set; } // unsigned int : 32
    public float Frequency { get; set; } // float
    public float Volume { get; set; } // float
    public bool Active { get; set; } // bool

    public RadioReceiverComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        SoundOutputModelIndex = reader.ReadSoundOutputModelIndex();
        BestTransmitter = reader.ReadUInt32();
        Frequency = reader.ReadFloat();
        Volume = reader.ReadFloat();
        // Field order here and in GetBytes must match, since nothing but position identifies each
        // value.
        Active = reader.ReadBit();
    }

    public RadioReceiverComponent(ComponentActions action, uint entity, uint resource)
    {

    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteSoundOutputModelIndex(SoundOutputModelIndex);
        writer.WriteUInt32(BestTransmitter);
        writer.WriteFloat(Frequency);
        writer.WriteFloat(Volume);
        writer.WriteBit(Active);
        return writer.GetBytes();
    }
}
