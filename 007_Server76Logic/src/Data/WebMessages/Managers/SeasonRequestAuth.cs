namespace Server76.Logic.Data.WebMessages.Managers;

public static class SeasonRequestAuth
{
    /// <summary>
    /// Names match case-insensitively. X-Session-Token wins, an empty value falls through to the
    /// next name, and null headers give null.
    /// </summary>
    public static string? Token(IDictionary<string, string> headers)
    {
        if (headers == null) return null;
        foreach (var name in new[] { "X-Session-Token", "x-bps-session" })
        {
            var entry = headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(entry.Value)) return entry.Value;
        }
        return null;
    }
}
