/*
 * Works out which world, and which running instance of it, an HTTP request is aimed at. Headers
 * are matched case-insensitively, and when a header is missing, a request from a loopback origin
 * falls back to the values held in LauncherSession. Read and ReadInstance produce the selection,
 * while Resolve and ValidateInstance throw when a later request or a matched node disagrees with
 * it.
 */
using System.Net;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;

namespace Server76.Logic.MultiNode;

public static class SessionWorldSelection
{
    /// <summary>
    /// Returns the decoded x-s76-installed-worlds header when present. Without it, only a loopback
    /// origin that sends no x-s76-world-id header gets LauncherSession.InstalledWorlds. Every other
    /// request gets null, which Select treats as no content filter.
    /// </summary>
    public static IReadOnlyDictionary<int, Guid>? ReadInstalledWorlds(HTTPRequestPacket request)
    {
        string? encoded = request.Headers?.FirstOrDefault(h =>
            string.Equals(h.Key, "x-s76-installed-worlds", StringComparison.OrdinalIgnoreCase)).Value;
        if (encoded != null) return WorldContentSelection.Decode(encoded);
        return IPAddress.TryParse(request.Origin, out IPAddress? origin)
            && IPAddress.IsLoopback(origin)
            && request.Headers?.Any(h => string.Equals(h.Key, "x-s76-world-id", StringComparison.OrdinalIgnoreCase)) != true
            ? LauncherSession.InstalledWorlds
            : null;
    }

    public static Guid ReadInstance(HTTPRequestPacket request)
    {
        string? header = request.Headers?.FirstOrDefault(h =>
            string.Equals(h.Key, "x-s76-world-instance", StringComparison.OrdinalIgnoreCase)).Value;
        // A header that is present but unparsable, or that holds Guid.Empty, is rejected rather
        // than ignored.
        if (header != null)
            return Guid.TryParse(header, out Guid id) && id != Guid.Empty
                ? id
                : throw new ArgumentException("Invalid world instance.");

        // An explicit world id without an instance pins no instance, and the launcher fallback is
        // skipped.
        if (request.Headers?.Any(h =>
                string.Equals(h.Key, "x-s76-world-id", StringComparison.OrdinalIgnoreCase)) == true)
            return Guid.Empty;
        return IPAddress.TryParse(request.Origin, out IPAddress? origin) && IPAddress.IsLoopback(origin)
            ? LauncherSession.SelectedWorldInstanceId
            : Guid.Empty;
    }

    public static void ValidateInstance(Guid selected, Guid current)
    {
        // A selected value of Guid.Empty disables the check.
        if (selected != Guid.Empty && selected != current)
            throw new InvalidOperationException("Selected world restarted. Restart the client to synchronize its current content.");
    }

    public static int Read(HTTPRequestPacket request)
    {
        // A request that carries an installed-worlds map selects no single world, so it returns 0,
        // which Select treats as any world.
        if (ReadInstalledWorlds(request) != null) return 0;
        string? header = request.Headers?.FirstOrDefault(h =>
            string.Equals(h.Key, "x-s76-world-id", StringComparison.OrdinalIgnoreCase)).Value;
        if (header != null)
            return int.TryParse(header, out int id) && id > 0
                ? id
                : throw new ArgumentException("Invalid selected world.");

        return IPAddress.TryParse(request.Origin, out IPAddress? origin) &&
               IPAddress.IsLoopback(origin) &&
               LauncherSession.SelectedWorldId > 0
            ? LauncherSession.SelectedWorldId
            : 1;
    }

    public static int Resolve(int selectedWorldId, int requestedWorldId)
    {
        // Non-positive selections count as world 1, and a requested value of 0 accepts the
        // selection. Resolve(0, 0) gives 1 and Resolve(2, 0) gives 2. Resolve(0, 3) throws because
        // 3 differs from 1.
        int selected = selectedWorldId > 0 ? selectedWorldId : 1;
        if (requestedWorldId != 0 && requestedWorldId != selected)
            throw new InvalidOperationException("Restart the client with the destination world selected to synchronize its content.");
        return selected;
    }
}
