using Server76.Logic.Common;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Server76.Logic.MultiNode;

/// <summary>
///     A node profile is accepted only when a configured Node ID and its key both match. Keys are compared as
///     SHA-256 hashes with <see cref="CryptographicOperations.FixedTimeEquals(ReadOnlySpan{byte},ReadOnlySpan{byte})"/>
///     so rejection timing does not reveal key prefixes; profiles without a configured key are rejected.
/// </summary>
public static class NodeAuthentication
{
    public static bool Matches(string expected, string supplied)
    {
        // A blank configured key never matches; the 1024-character cap bounds hashing work per
        // attempt.
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrEmpty(supplied) || supplied.Length > 1024)
            return false;

        // Hashing gives both sides 32 bytes, so FixedTimeEquals never returns early on a length
        // difference.
        byte[] expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
        byte[] suppliedHash = SHA256.HashData(Encoding.UTF8.GetBytes(supplied));

        return CryptographicOperations.FixedTimeEquals(expectedHash, suppliedHash);
    }

    /// <summary>A missing <paramref name="nodeId" /> or missing settings is never accepted.</summary>
    public static bool AcceptsProfile(SettingsContainer settings, string nodeId, string supplied)
    {
        // Ids compare case-insensitively; any one matching entry with a matching key accepts.
        return nodeId is not null
            && settings?.Nodes?.Any(n => n is not null
                && string.Equals(n.Id, nodeId, StringComparison.OrdinalIgnoreCase)
                && Matches(n.ServerKey, supplied)) == true;
    }
}
