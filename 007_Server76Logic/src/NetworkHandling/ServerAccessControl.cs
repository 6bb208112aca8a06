using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Server76.Logic.NetworkHandling;

/// <summary>
///     Gate in front of the login endpoint while a server password is configured.  A launcher authenticates once
///     (<see cref="TryAuthenticate" />) and then carries its session on every request (<c>X-S76-Launcher</c>).
///     Loopback requests are always trusted.
/// </summary>
public static class ServerAccessControl
{
    private const int MaxFailureDelaySeconds = 30;
    private static readonly TimeSpan UnclaimedLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ClaimedLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Both maps ignore key case, so session ids or origins differing only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Grant> grants = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, int> failureDelay = new(StringComparer.OrdinalIgnoreCase);

    public static int AuthorizedCount => grants.Count;

    /// <summary>
    ///     Admits <paramref name="launcherSessionId" /> and clears any failure penalty for <paramref name="origin" />.
    /// </summary>
    public static void Authorize(string launcherSessionId, string origin)
    {
        if (string.IsNullOrWhiteSpace(launcherSessionId)) return;

        // Expired grants are only swept here; IsAuthorized and AllowLogin drop just the one entry
        // they inspect.
        Prune();
        // Re-authorizing restarts the grant as unclaimed, with a fresh 30-minute lifetime.
        grants[launcherSessionId] = new Grant { GrantedUtc = DateTime.UtcNow, Claimed = false };
        // A null origin uses the empty key, matching PenaliseFailure.
        failureDelay.TryRemove(origin ?? string.Empty, out _);
        Logging.Write(LogLevel.Info, "Server password accepted for launcher session {0} from {1}",
            launcherSessionId, origin);
    }

    /// <summary>True when the launcher session was vouched for by an authentication that already passed.</summary>
    public static bool IsAuthorized(string launcherSessionId)
    {
        if (string.IsNullOrWhiteSpace(launcherSessionId)) return false;
        if (!grants.TryGetValue(launcherSessionId, out Grant grant)) return false;

        if (!Expired(grant)) return true;
        grants.TryRemove(launcherSessionId, out _);
        return false;
    }

    /// <summary>Deletes exactly one launcher session's authorization.</summary>
    public static void Revoke(string launcherSessionId)
    {
        if (string.IsNullOrWhiteSpace(launcherSessionId)) return;

        if (!grants.TryRemove(launcherSessionId, out _)) return;

        Logging.Write(LogLevel.Warn, "Revoked launcher session {0} - it must authenticate again.",
            launcherSessionId);
    }

    /// <summary>
    ///     Revokes every authorization - used when the server password changes, so a password that already
    ///     authenticated can no longer just keep working.
    /// </summary>
    public static void RevokeAll()
    {
        if (grants.IsEmpty) return;

        grants.Clear();
        Logging.Write(LogLevel.Info,
            "All launcher authorizations cleared - clients must authenticate again.");
    }

    /// <summary>True for loopback peers - the "same machine" exemption shared by <see cref="AllowLogin" />.</summary>
    private static bool IsLoopback(string origin)
    {
        if (string.IsNullOrEmpty(origin)) return false;

        // Plain string comparison: only these three exact values count as loopback.
        return origin == "127.0.0.1" || origin == "::1" || origin == "localhost";
    }

    private static void Prune()
    {
        foreach (KeyValuePair<string, Grant> entry in grants.ToArray())
            if (Expired(entry.Value))
                grants.TryRemove(entry.Key, out _);
    }

    private static bool Expired(Grant grant)
    {
        // Age always counts from authentication. Claiming raises the limit to 24 hours but does
        // not restart the clock, so a grant claimed at minute 20 still expires 24 hours after it
        // was granted.
        TimeSpan age = DateTime.UtcNow - grant.GrantedUtc;
        return grant.Claimed ? age > ClaimedLifetime : age > UnclaimedLifetime;
    }

    /// <summary>
    ///     Evaluates a request to <c>/api/login</c>.  Loopback callers are always trusted; other callers must carry a
    ///     live authorized launcher session, which is then returned in <paramref name="launcherSessionId" />.
    /// </summary>
    public static bool AllowLogin(HTTPRequestPacket request, out string launcherSessionId)
    {
        launcherSessionId = null;

        // No password configured: gating is off entirely.
        if (!ServerPassword.IsRequired) return true;

        string origin = request.Origin;

        if (IsLoopback(origin)) return true;

        string supplied = ReadLauncherSession(request.Headers);

        if (string.IsNullOrWhiteSpace(supplied))
        {
            Logging.Write(LogLevel.Debug,
                "Login from {0} rejected: this server is password protected and the request carries no launcher session.", origin);
            return false;
        }

        // Removing here also discards an expired grant; removing an absent id is harmless.
        if (!grants.TryGetValue(supplied, out Grant grant) || Expired(grant))
        {
            grants.TryRemove(supplied, out _);
            Logging.Write(LogLevel.Debug,
                "Login from {0} rejected: launcher session {1} has not passed the server password check.", origin, supplied);
            return false;
        }

        // The first login claims the grant, stretching its lifetime from 30 minutes to 24 hours.
        grant.Claimed = true;
        launcherSessionId = supplied;
        return true;
    }

    /// <summary>
    ///     Admits <paramref name="launcherSessionId" /> when it carries the correct server password.
    ///     On failure an exponential penalty is applied per origin before returning false.
    /// </summary>
    public static bool TryAuthenticate(string launcherSessionId, string password, string origin, out string error)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(launcherSessionId))
        {
            error = "Missing launcher session id.";
            return false;
        }

        // A session id is still required, and any failure penalty for the origin is cleared.
        if (!ServerPassword.IsRequired)
        {
            // No password configured: any launcher session is accepted.
            Authorize(launcherSessionId, origin);
            return true;
        }

        if (!ServerPassword.Validate(password))
        {
            // The delay is served before the error is returned, holding the calling thread.
            PenaliseFailure(origin);
            error = "Invalid server password.";
            Logging.Write(LogLevel.Debug, "Rejected server password attempt from {0}", origin);
            return false;
        }

        Authorize(launcherSessionId, origin);
        return true;
    }

    private static string ReadLauncherSession(Dictionary<string, string> headers)
    {
        if (headers == null || headers.Count == 0) return null;

        // Exact-case lookup first; the scan covers dictionaries built with a case-sensitive
        // comparer.
        if (headers.TryGetValue("X-S76-Launcher", out string value)) return value;

        foreach (KeyValuePair<string, string> header in headers)
            if (string.Equals(header.Key, "X-S76-Launcher", StringComparison.OrdinalIgnoreCase))
                return header.Value;

        return null;
    }

    private sealed class Grant
    {
        public DateTime GrantedUtc;
        public bool Claimed;
    }

    /// <summary>
    ///     Sleeps (capped at <see cref="MaxFailureDelaySeconds" />) after a server password failure, to make guessing expensive.
    /// </summary>
    private static void PenaliseFailure(string origin)
    {
        string key = origin ?? string.Empty;

        // Doubles per consecutive failure from the same origin: 1, 2, 4, 8, 16, then 30 seconds
        // for each further failure until Authorize clears it.
        int seconds = failureDelay.AddOrUpdate(key, 1, (_, current) => Math.Min(current * 2, MaxFailureDelaySeconds));
        System.Threading.Thread.Sleep(seconds * 1000);
    }
}
