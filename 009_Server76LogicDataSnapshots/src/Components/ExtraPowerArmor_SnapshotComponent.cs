/*
 * Reads and writes one snapshot component whose bit layout depends on the entity ID. For a single
 * fixed ID the payload is a timing record: elapsed ms, time scale, a paused bit and server ms. Any
 * other ID gets a presence bit, optionally followed by power-armor extra data. The reading
 * constructor and GetBytes must keep the same branch and field order so bytes round-trip.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ExtraPowerArmor_SnapshotComponent, 0U)]
public class ExtraPowerArmor_SnapshotComponent : Component
{
    public bool ExtraExists { get; set; }

    public ExtraDataPowerArmor Data { get; set; }

    public uint elapsedTimeMS { get; set; }

    public float TimeScale { get; set; }

    public bool Paused { get; set; }

    public uint serverTimeMS { get; set; }

    public uint entityID { get; set; }

    public ExtraPowerArmor_SnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        entityID = header.EntityId;
        // The layout is chosen from the header's entity ID, so GetBytes picks the same branch only
        // while entityID still matches that ID.
        if (entityID != 4267704610U)
        {
            ExtraExists = (bool)reader.ReadBit();
            if (ExtraExists)
            {
                Data = new ExtraDataPowerArmor(reader, ExtraData.Extra_Power_Armor);
            }
        }
        else
        {
            // This read order must match the write order in GetBytes.
            elapsedTimeMS = reader.ReadUInt32();
            TimeScale = reader.ReadFloat();
            Paused = (bool)reader.ReadBit();
            serverTimeMS = reader.ReadUInt32();
        }
    }

    /// <summary>
    /// Properties stay at their defaults, so for an ordinary ID GetBytes writes a single zero bit
    /// until ExtraExists is set.
    /// </summary>
    public ExtraPowerArmor_SnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
        Header.SetValues(action, entity, ComponentTransformer.GetIDOfType(GetType()), resource, this);
        entityID = entity;
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        if (entityID != 4267704610U)
        {
            bitStream.WriteBit((Bit)ExtraExists);
            // If ExtraExists is true but Data is null, a default instance is written so a reader
            // still finds a payload after the set bit.
            if (ExtraExists)
            {
                (Data ?? new ExtraDataPowerArmor()).WriteBytes(bitStream);
            }
        }
        else
        {
            bitStream.WriteUInt32(elapsedTimeMS);
            bitStream.WriteFloat(TimeScale);
            bitStream.WriteBit((Bit)Paused);
            bitStream.WriteUInt32(serverTimeMS);
        }

        return bitStream.GetBytes();
    }
    
    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }
}
