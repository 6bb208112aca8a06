using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
  [ComponentTypeId(ComponentType.PlayerPrivateChallengeComponent, 315u)]
  public class PlayerPrivateChallengeComponent : Component
  {
    private Dictionary<int, uint> Data = new Dictionary<int, uint>();

    public PlayerPrivateChallengeComponent(ComponentHeader header, BitStream reader) : base(header)
    {
      for (int i = 0; i < 63; i++)
      {
        Data.Add(i, reader.ReadUInt32());
      }
    }

    public PlayerPrivateChallengeComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
      var writer = CreateStream();
      for (int i = 0; i < 63; i++)
      {
        if (Data.TryGetValue(i, out var value))
        {
          writer.WriteUInt32(value);
        }
        else
        {
          writer.WriteUInt32(0);
        }
      }
      return writer.GetBytes();
    }

    /// <summary>
    /// Returns the value of the specified challenge ID.
    /// </summary>
    /// <param name="id">The slot index.</param>
    /// <returns>The value of that challenge.</returns>
    public uint Get(int id)
    {
      if (this.Data.TryGetValue(id, out var val))
        return val;
      return 0;
    }

    public string DebugDumpSlots()
    {
      var list = this.Data
        .Where(kv => kv.Value != 0)
        .OrderBy(kv => kv.Key)
        .ToList();

      if (list.Count == 0)
        return "(empty)";

      return string.Join(" ", list.Select(kv => $"[{kv.Key}]={kv.Value}"));
    }

    /// <summary>
    /// Sets the value of the specified challenge ID.
    /// </summary>
    /// <param name="id">The slot index.</param>
    /// <param name="newValue">The new value of that slot</param>
    public void Set(int id, uint newValue)
    {
      if (Data.TryGetValue(id, out var value))
      {
        this.Data[id] = newValue;
        return;
      }
      this.Data.TryAdd(id, newValue);
    }
  }
}
