/*
 * Normalizes a raw invite code by trimming, uppercasing and removing spaces, then accepts it only
 * if its length is in range and it matches the hyphen-separated alphanumeric pattern.
 */
using System;
using System.Text.RegularExpressions;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Invite codes (slug) from welcome links: uppercase letters, digits, single hyphens (no leading/trailing).
/// </summary>
public static class InviteCode
{
    private const int MinLen = 3;
    internal const int MaxLen = 32;

    /// <summary>
    /// Rejects leading, trailing or doubled hyphens, so "AB--12" and "-AB" fail.
    /// </summary>
    private static readonly Regex Valid = new(
        @"^[A-Z0-9]+(?:-[A-Z0-9]+)*$",
        RegexOptions.Compiled);

    public static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        // Example: " ab-12 c " becomes "AB-12C".
        return raw.Trim().ToUpperInvariant().Replace(" ", "");
    }

    public static bool TryNormalize(string raw, out string normalized)
    {
        normalized = Normalize(raw);
        // Empty input normalizes to "", which fails here.
        if (normalized.Length < MinLen || normalized.Length > MaxLen)
            return false;
        return Valid.IsMatch(normalized);
    }

    public static bool IsValidFormat(string raw)
    {
        return TryNormalize(raw, out _);
    }
}
