using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Server76.Logic.Common
{
    /// <summary>
    /// Reads the parts of a raw HTTP request and writes raw HTTP responses for the socket listeners.
    /// </summary>
    public static class HTMLHelpers
    {
        /// <summary>
        /// Builds a complete response: status line, headers and the content of the stream (none
        /// when it is null).
        /// </summary>
        public static byte[] GetHttpResponse(int statusCode, string mimeType, Stream content, bool keepAlive,
            Dictionary<string, string> headers = null)
        {
            byte[] body = Array.Empty<byte>();
            if (content != null)
            {
                using var copy = new MemoryStream();
                content.CopyTo(copy);
                body = copy.ToArray();
            }

            var head = new StringBuilder();
            head.Append($"HTTP/1.1 {statusCode} {ReasonPhrases.GetReasonPhrase(statusCode)}\r\n");
            head.Append($"Content-Type: {mimeType}\r\n");
            head.Append($"Content-Length: {body.Length}\r\n");
            head.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
            if (headers != null)
                foreach (var header in headers)
                    head.Append($"{header.Key}: {header.Value}\r\n");
            head.Append("\r\n");

            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            var response = new byte[headBytes.Length + body.Length];
            headBytes.CopyTo(response, 0);
            body.CopyTo(response, headBytes.Length);
            return response;
        }

        /// <summary>
        /// The header lines of a request. Names match in any case; a repeated name keeps its last
        /// value.
        /// </summary>
        public static Dictionary<string, string> GetHeaders(string message)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var end = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = (end < 0 ? message : message.Substring(0, end)).Split("\r\n");
            // The first line is the request line.
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            return headers;
        }

        /// <summary>The text after the blank line that ends the headers, or empty.</summary>
        public static string GetBody(string message)
        {
            var end = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return end < 0 ? string.Empty : message.Substring(end + 4);
        }
    }
}
