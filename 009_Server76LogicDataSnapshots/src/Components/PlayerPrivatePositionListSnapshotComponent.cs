/*
 * Serializes a list of per-player map entries, each with position, bounty, hostility, level,
 * corpse position and world rank. The outer component writes a uint32 count followed by each
 * entry. The nested class reads and writes a single entry against a shared BitStream, so entries
 * are laid out back to back.
 */
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
  [ComponentTypeId(ComponentType.PlayerPrivatePositionListSnapshotComponent, 163)]
  public class PlayerPrivatePositionListSnapshotComponent : Component
  {
    /// <summary>
    /// Starts empty, so the action constructor yields a zero-count list that GetBytes can write.
    /// </summary>
    public List<PlayerPrivatePosition> PlayerPrivatePositions { get; set; } = new List<PlayerPrivatePosition>();

    public class PlayerPrivatePosition
    {
      public uint ID { get; set; }
      public bool PositionValid { get; set; }
      public bool HidePosition { get; set; }
      public Vector2 NormalizedMapCoords { get; set; }
      public bool Wanted { get; set; }
      public uint Bounty { get; set; }
      public bool Hostile { get; set; }
      public uint Level { get; set; }
      public bool CorpsePositionValid { get; set; }
      public Vector2 NormalizedCorpseMapCoords { get; set; }
      public byte WorldRank { get; set; }
      public long RankValue { get; set; }

      public PlayerPrivatePosition(BitStream reader)
      {
        ID = reader.ReadUInt32();
        PositionValid = reader.ReadBit();
        HidePosition = reader.ReadBit();
        NormalizedMapCoords = new Vector2(reader.ReadPackedFloat(1.5259022E-05f, 16), reader.ReadPackedFloat(1.5259022E-05f, 16));
        Wanted = reader.ReadBit();
        Bounty = reader.ReadUInt32();
        Hostile = reader.ReadBit();
        // Level travels as level minus one in 10 bits. A level of 50 is written as 49 and read
        // back as 49 + 1 = 50, so valid levels start at 1.
        Level = (uint)(reader.ReadInt(10) + 1);
        CorpsePositionValid = reader.ReadBit();
        NormalizedCorpseMapCoords = new Vector2(reader.ReadPackedFloat(1.5259022E-05f, 16), reader.ReadPackedFloat(1.5259022E-05f, 16));
        WorldRank = reader.ReadByte();
      }

      /// <summary>
      /// Parameterless constructor for building entries in code before they are written.
      /// </summary>
      public PlayerPrivatePosition() { }

      public override string ToString()
      {
        return ObjectToString.ToString(this);
      }

      /// <summary>
      /// Writes into the caller's stream rather than returning bytes, so the outer GetBytes can
      /// place entries one after another after the count.
      /// </summary>
      public void GetBytes(BitStream writer)
      {
        writer.WriteUInt32(ID);
        writer.WriteBit(PositionValid);
        writer.WriteBit(HidePosition);
        writer.WritePackedFloat(NormalizedMapCoords.X, ushort.MaxValue, 16, ushort.MinValue, ushort.MaxValue);
        writer.WritePackedFloat(NormalizedMapCoords.Y, ushort.MaxValue, 16, ushort.MinValue, ushort.MaxValue);
        writer.WriteBit(Wanted);
        writer.WriteUInt32(Bounty);
        writer.WriteBit(Hostile);
        writer.WriteUInt(Level - 1, 10);
        writer.WriteBit(CorpsePositionValid);
        writer.WritePackedFloat(NormalizedCorpseMapCoords.X, ushort.MaxValue, 16, ushort.MinValue, ushort.MaxValue);
        writer.WritePackedFloat(NormalizedCorpseMapCoords.Y, ushort.MaxValue, 16, ushort.MinValue, ushort.MaxValue);
        writer.WriteByte(WorldRank);
      }
    }

    public PlayerPrivatePositionListSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
      uint count = reader.ReadUInt32();
      // The count read from the stream bounds the loop, and each entry consumes all of its own
      // fields before the next one starts.
      for (int i = 0; i < count; i++)
      {
        PlayerPrivatePositions.Add(new PlayerPrivatePosition(reader));
      }
    }

    public PlayerPrivatePositionListSnapshotComponent(ComponentActions action, uint entity, uint resource) { }

    public override byte[] GetBytes()
    {
      BitStream stream = new BitStream(false);
      // The count is taken from the list at write time, so any additions or removals made before
      // GetBytes are included.
      stream.WriteUInt32((uint)PlayerPrivatePositions.Count);
      foreach (var pos in PlayerPrivatePositions)
      {
        pos.GetBytes(stream);
      }
      return stream.GetBytes();
    }
  }
}
