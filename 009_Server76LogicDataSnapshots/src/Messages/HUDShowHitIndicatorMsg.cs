/*
 * Sends a hit indicator as a target id followed by a damage amount, both plain 32-bit unsigned
 * values read and written in the same order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HUDShowHitIndicatorMsg)]
public class HUDShowHitIndicatorMsg : BaseGameNetworkMessage
{
    public uint TargetID { get; set; }
    /// <summary>
    /// Damage is unsigned, so it cannot be negative.
    /// </summary>
    public uint HealthDamage { get; set; }

    public HUDShowHitIndicatorMsg(BitStream reader) : base(reader)
    {
        TargetID = reader.ReadUInt32();
        HealthDamage = reader.ReadUInt32();
    }

    public HUDShowHitIndicatorMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(TargetID);
        writer.WriteUInt32(HealthDamage);

        return writer.GetBytes();
    }
}
