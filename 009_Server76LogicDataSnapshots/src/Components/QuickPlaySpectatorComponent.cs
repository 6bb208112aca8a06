/*
 * Pairs spectator state with an embedded PlayerViewData block. The stream holds a 32-bit target
 * id, a bit saying whether the target can be cycled, and then the view block, which parses and
 * writes itself from the same stream. The view block uses the same field order as
 * QuickPlayPlayerViewDataComponent.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlaySpectatorComponent, 0U)]
public class QuickPlaySpectatorComponent : Component
{
    public uint SpectatorData_Target { get; set; }
    public bool SpectatorData_CanCycleTarget { get; set; }
    public PlayerViewData PlayerData { get; set; }

    public QuickPlaySpectatorComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        SpectatorData_Target = reader.ReadUInt32();
        // This single bit puts the view block that follows off the byte boundary.
        SpectatorData_CanCycleTarget = (bool)reader.ReadBit();
        // PlayerViewData continues reading from the same position, consuming its five fields.
        PlayerData = new PlayerViewData(reader);
    }

    public QuickPlaySpectatorComponent(ComponentActions action, uint entity, uint resource)
    {
        // PlayerData is created here so that GetBytes can call WriteBytes on it without a null
        // value.
        PlayerData = new PlayerViewData();
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(SpectatorData_Target);
        writer.WriteBit((Bit)SpectatorData_CanCycleTarget);
        // The view block writes into the shared writer, so it follows the flag bit without
        // padding.
        PlayerData.WriteBytes(writer);
        return writer.GetBytes();
    }
}

/// <summary>
/// Encodes a timestamp, pitch, yaw, eye level and owner id in a fixed order, with no count or
/// prefix.
/// </summary>
public class PlayerViewData : ObjectToStringBase
{
    public uint TimeStamp { get; set; }
    public float Pitch { get; set; }
    public float Yaw { get; set; }
    public float EyeLevel { get; set; }
    public uint Owner { get; set; }

    public PlayerViewData(BitStream reader)
    {
        TimeStamp = reader.ReadUInt32();
        Pitch = reader.ReadFloat();
        Yaw = reader.ReadFloat();
        EyeLevel = reader.ReadFloat();
        Owner = reader.ReadUInt32();
    }

    /// <summary>
    /// The parameterless form leaves all five fields zero.
    /// </summary>
    public PlayerViewData()
    {
    }

    /// <summary>
    /// The write order mirrors the reader constructor; changing one without the other misaligns the
    /// owner id and everything after it.
    /// </summary>
    public void WriteBytes(BitStream writer)
    {
        writer.WriteUInt32(TimeStamp);
        writer.WriteFloat(Pitch);
        writer.WriteFloat(Yaw);
        writer.WriteFloat(EyeLevel);
        writer.WriteUInt32(Owner);
    }
}
