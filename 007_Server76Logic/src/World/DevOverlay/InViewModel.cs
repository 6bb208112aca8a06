namespace Server76.Logic.World.DevOverlay;

/// <summary>
/// What one viewer character sees, for the Dev-UI world labels (<see cref="DevUIInView.Gather"/>):
/// the eye position and facing, and one entry per labelled object or actor in view.
/// </summary>
public sealed class InViewModel
{
    /// <summary>True when the viewer stands in an instanced location (id 0xFC000000..0xFEFFFFFF).</summary>
    public bool Instanced { get; set; }
    public float EyeX { get; set; }
    public float EyeY { get; set; }
    public float EyeZ { get; set; }
    /// <summary>Radians; yaw 0 faces +Y, π/2 faces +X.</summary>
    public float Yaw { get; set; }
    /// <summary>Radians, sign as sent to the consumer.</summary>
    public float Pitch { get; set; }
    /// <summary>Nearest first.</summary>
    public List<InViewEntry> Entries { get; set; } = new();
}

/// <summary>One label of <see cref="InViewModel"/>.</summary>
public sealed class InViewEntry
{
    public uint EntityId { get; set; }
    /// <summary>The form used for the name.</summary>
    public uint FormId { get; set; }
    /// <summary>The reference id the client resolves.</summary>
    public uint RefId { get; set; }
    public string Name { get; set; }
    /// <summary>Label position: the entity position lifted above it.</summary>
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    /// <summary>0 object, 1 AI actor, 2 player actor.</summary>
    public byte Kind { get; set; }
}
