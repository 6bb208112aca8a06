/*
 * Decodes a list of team member health entries and writes them back. Each entry holds a 32-bit id
 * and three bytes for health percentage, rads percentage and life state.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TeamHealthSnapshotComponent)]
public class TeamHealthSnapshotComponent : Component
{
    public class HealthData : ObjectToStringBase
    {
        public uint Id { get; set; }
        public byte HealthPercentage { get; set; }
        public byte RadsPercentage { get; set; }
        public byte LifeState { get; set; }
        /// <summary>
        /// Each entry takes 32 + 3×8 = 56 bits, so a count of 4 is followed by 224 bits of entries.
        /// </summary>
        public HealthData(BitStream reader)
        {
            Id = reader.ReadUInt32();
            HealthPercentage = reader.ReadByte();
            RadsPercentage = reader.ReadByte();
            LifeState = reader.ReadByte();
        }

        public HealthData()
        {
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(Id);
            writer.WriteByte(HealthPercentage);
            writer.WriteByte(RadsPercentage);
            writer.WriteByte(LifeState);
        }
    }
    public ushort HealthDataCount { get; set; }
    public List<HealthData> Data { get; set; }

    public TeamHealthSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        HealthDataCount = reader.ReadUInt16();
        Data = new List<HealthData>();
        for (int i = 0; i < HealthDataCount; i++)
            Data.Add(new HealthData(reader));
    }

    /// <summary>
    /// The action constructor only creates the empty list, so a fresh instance writes a zero count
    /// and no entries.
    /// </summary>
    public TeamHealthSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
        Data = new List<HealthData>();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        // The count written is Data.Count cast to ushort rather than HealthDataCount, so only the
        // list decides what is sent.
        writer.WriteUInt16((ushort)Data.Count);
        foreach (var val in Data)
            val.WriteBytes(writer);
        return writer.GetBytes();
    }
}
