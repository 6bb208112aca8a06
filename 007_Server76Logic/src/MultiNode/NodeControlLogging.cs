using System.Text;
using System.Text.RegularExpressions;
using Server76.Logic.Data.WebMessages.Messages;

namespace Server76.Logic.MultiNode;

/// <summary>
/// Keeps node-control secrets and peer-supplied text out of the log: the registration key header,
/// the bodies of /s76/nodes/ requests and responses (tickets, saves, transfers), and control
/// characters that could forge log lines.
/// </summary>
public static class NodeControlLogging
{
    private const string Prefix = "/s76/nodes/";
    private const int MaxLength = 256;
    private static readonly Regex KeyHeader = new($@"(?im)^({Regex.Escape(NodeControl.KeyHeader)}[ \t]*:)[^\r\n]*");

    /// <summary>A peer-supplied value as one printable log token, at most 256 characters.</summary>
    public static string Safe(string value)
    {
        if (value is null)
            return "(none)";
        var builder = new StringBuilder(Math.Min(value.Length, MaxLength));
        foreach (char c in value.Length > MaxLength ? value[..MaxLength] : value)
            builder.Append(char.IsControl(c) ? '?' : c);
        return value.Length > MaxLength ? builder.Append("...").ToString() : builder.ToString();
    }

    /// <summary>A raw HTTP request with the node key blanked and, for node routes, the body left out.</summary>
    public static string Redact(string request)
    {
        if (string.IsNullOrEmpty(request))
            return request;
        string redacted = KeyHeader.Replace(request, "$1 [redacted]");
        int lineEnd = redacted.IndexOf('\n');
        string requestLine = lineEnd < 0 ? redacted : redacted[..lineEnd];
        return requestLine.Contains(" " + Prefix, StringComparison.OrdinalIgnoreCase) ? WithoutBody(redacted) : redacted;
    }

    /// <summary>A raw HTTP response, without its body when it answers a node route.</summary>
    public static string RedactResponse(string resource, string response)
    {
        if (string.IsNullOrEmpty(response) || resource?.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) != true)
            return response;
        return WithoutBody(response);
    }

    private static string WithoutBody(string message)
    {
        int end = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        int separator = end < 0 ? 0 : 4;
        if (end < 0 && (end = message.IndexOf("\n\n", StringComparison.Ordinal)) >= 0)
            separator = 2;
        if (end < 0 || end + separator >= message.Length)
            return message;
        return message[..(end + separator)] + $"[node control body redacted, {message.Length - end - separator} characters]";
    }
}
