namespace GaldaZa.FO76Launcher;

/// <summary>
/// The game exe patch that points the client at the local HTTP relay and lets it load loose
/// files. The patch itself is applied by the official play helper; the launcher only records what
/// its log reported.
/// </summary>
public static class Fo76ExePatch
{
    public record PatchResult(bool LooseFilesPatched, bool HttpPortPatched, ushort HttpPort, string Source);
}
