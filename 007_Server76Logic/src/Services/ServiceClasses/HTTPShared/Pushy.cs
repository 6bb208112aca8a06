/*
 * Reads HTTP requests off a client stream, upgrades them to WebSocket connections, and serves each
 * upgraded socket on its own background thread. HttpRequestReader.Read pulls one complete request,
 * or raw bytes when the data is not HTTP. HandleWSSMessage resolves the account session from a
 * token header, sends the 101 handshake, and attaches the socket to the session as a BPS, pushy or
 * chat socket according to the request path before starting WSSLoop. WSSLoop reassembles frames
 * with GetFrameData and GetDataFromFrame and routes each one through OnWebsocketMessage, either to
 * HandleBinaryMessage or to the chat service. Outbound replies and pushes are framed by
 * GetFrameFromBytes and written through SafeWrite, which holds a per-stream lock so writers on
 * different threads never interleave frames.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Server76.Logic.Common;
using Server76.Common;
using Server76.Logic.Data.WebMessages.Packets;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;

namespace Server76.Logic.Services.ServiceClasses.HTTPShared
{
    /// <summary>
    /// Canned JSON bodies used as replies on BPS sockets; both carry code 2000 and differ only in
    /// the message text.
    /// </summary>
    internal class BasicMessages
    {
        // support for basic ok,fail responses
        public static readonly string EmptyOkResponse = "{\"platform\": {\"message\": \"success\", \"code\": 2000, \"response\": \"\" } }";
        public static readonly string EmptyFailResponse = "{\"platform\": {\"message\": \"failed\", \"code\": 2000, \"response\": \"\" } }";
    }

    internal static class HttpRequestReader
    {
        /// <summary>
        /// Each entry ends in a space, so a full match needs the whole method token; the read loop
        /// also accepts a buffer that is still the start of one of these, e.g. "PO" after a 2-byte
        /// read.
        /// </summary>
        static readonly string[] Methods = new[] { "GET ", "POST ", "PUT ", "DELETE ", "PATCH ", "HEAD ", "OPTIONS ", "CONNECT " };

        // Reads exactly one HTTP request (headers + Content-Length body). Over a keep-alive
        // connection several sequential requests share one stream, so an unconditional single
        // Read() would return the first packet and drop the rest. Handles partial TCP delivery.
        internal static string Read(System.IO.Stream stream)
        {
            // The read timeout is raised to 15 s for this request only and restored in the finally
            // block, so a stalled read fails instead of waiting indefinitely.
            int savedTimeout = stream.CanTimeout ? stream.ReadTimeout : 0;
            if (stream.CanTimeout) stream.ReadTimeout = 15000;
            try
            {
                using MemoryStream buffer = new MemoryStream();
                byte[] chunk = new byte[8192];
                int headerEnd = -1;
                // total stays -1 until the headers are parsed; after that it is the full request
                // size (headers plus body) and caps each read. scanned is where the next
                // terminator search resumes.
                int total = -1;
                int scanned = 0;
                while (true)
                {
                    // Once total is known, each read asks only for the bytes still missing, so
                    // bytes of a following keep-alive request stay in the stream. Example: total
                    // 500 with 300 buffered gives want = 200.
                    int want = total < 0 ? chunk.Length : Math.Min(chunk.Length, total - (int)buffer.Length);
                    int read = stream.Read(chunk, 0, want);

                    if (read == 0)
                    {
                        // A close before any byte arrived yields an empty string; a close partway
                        // through a request throws.
                        if (buffer.Length == 0) return "";
                        throw new EndOfStreamException("Incomplete HTTP request.");
                    }
                    buffer.Write(chunk, 0, read);

                    // GetBuffer returns the backing array, which can be longer than the data
                    // written, so len bounds every use of raw.
                    byte[] raw = buffer.GetBuffer();
                    int len = (int)buffer.Length;

                    string prefix = Encoding.ASCII.GetString(raw, 0, Math.Min(len, 8));
                    // This test runs after every read. While fewer than 8 bytes are buffered it
                    // also accepts a buffer that is still the start of a method name. Anything
                    // else is returned at once as UTF-8, without waiting for more bytes.
                    bool isHttp = Methods.Any(method =>
                        prefix.StartsWith(method, StringComparison.Ordinal) ||
                        method.StartsWith(prefix, StringComparison.Ordinal));
                    if (!isHttp) return Encoding.UTF8.GetString(raw, 0, len);

                    if (headerEnd < 0)
                    {
                        // Looks for the blank line (CR LF CR LF) that ends the headers, starting
                        // where the previous pass stopped.
                        for (int i = scanned; i <= len - 4; i++)
                        {
                            if (raw[i] == 13 && raw[i + 1] == 10 && raw[i + 2] == 13 && raw[i + 3] == 10)
                            {
                                headerEnd = i + 4;
                                break;
                            }
                        }
                        // Resuming 3 bytes back finds a terminator split across two reads, e.g. CR
                        // LF at the end of one chunk and CR LF at the start of the next.
                        scanned = Math.Max(0, len - 3);

                        // The 64 KiB cap applies to the header block once it is found, or to
                        // everything buffered while the terminator is still missing.
                        if ((headerEnd < 0 ? len : headerEnd) > 64 * 1024)
                            throw new InvalidDataException("HTTP headers exceed limit.");

                        if (headerEnd >= 0)
                        {
                            int? contentLength = null;
                            string headerBlock = Encoding.ASCII.GetString(raw, 0, headerEnd);
                            // Skip(1) drops the request line; lines without a colon, such as the
                            // empty ones left by the split, are ignored.
                            foreach (string headerLine in headerBlock.Split("\r\n").Skip(1))
                            {
                                int colon = headerLine.IndexOf(':');
                                if (colon < 0) continue;
                                string name = headerLine.Substring(0, colon).Trim();
                                string value = headerLine.Substring(colon + 1).Trim();

                                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException("Transfer-Encoding is not supported; send Content-Length.");
                                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A second Content-Length, a non-numeric or negative value, or
                                    // a value over 16 MiB is rejected.
                                    if (contentLength.HasValue || !int.TryParse(value, out int parsedLength) ||
                                        parsedLength < 0 || parsedLength > 16 * 1024 * 1024)
                                    {
                                        throw new InvalidDataException("Invalid HTTP Content-Length.");
                                    }
                                    contentLength = parsedLength;
                                }
                            }
                            // Without a Content-Length the body length is 0, so the request ends
                            // at the header terminator.
                            total = headerEnd + contentLength.GetValueOrDefault();
                        }
                    }

                    // Once the buffer holds total bytes, exactly those bytes are decoded as UTF-8
                    // and returned.
                    if (total >= 0 && len >= total)
                        return Encoding.UTF8.GetString(raw, 0, total);
                }
            }
            finally
            {
                if (stream.CanTimeout) stream.ReadTimeout = savedTimeout;
            }
        }
    }

    /// <summary>
    /// Instances keep no fields; the only shared state is the static per-stream lock table.
    /// </summary>
    public class Pushy
    {
        /// <summary>
        /// Maps each stream to its own lock object. Entries hold the stream weakly, so they go away
        /// once the stream is collected, and GetOrCreateValue creates the entry for the first
        /// caller.
        /// </summary>
        private static readonly ConditionalWeakTable<Stream, object> socketWriteLocks = new();

        /// <summary>
        /// The fixed GUID that the WebSocket handshake appends to the client key before hashing to
        /// form Sec-WebSocket-Accept.
        /// </summary>
        public const string WSSStaticKey = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        public const string WebSocketKeyHeader = "Sec-WebSocket-Key";

        // binary frames can hit more than one socket writer (game command replies and outbound pushes);
        // serialise the whole frame per socket.
        public static void SafeWrite(Stream socket, byte[] data)
        {
            // A null stream, null data or an empty array is ignored, so callers need no guards.
            if (socket == null || data == null || data.Length == 0)
                return;

            // Write and Flush run under the same lock, so one whole frame reaches the stream
            // before another thread's frame starts.
            lock (socketWriteLocks.GetOrCreateValue(socket))
            {
                socket.Write(data, 0, data.Length);
                socket.Flush();
            }
        }

        /// <summary>
        /// Runs on the caller's thread up to the handshake, then hands the socket to a background
        /// thread and returns at once. incomingData is the full upgrade request text.
        /// </summary>
        public void HandleWSSMessage(string incomingData, Stream client, NetworkStream networkStream)
        {
            // pass down to client,do not dispose.
            Dictionary<string, string> headers = Server76.Logic.Common.HTMLHelpers.GetHeaders(incomingData);
            AccountSession sessionData = null;
            // the session token arrives either as x-bps-session or as x-session-token.
            if (headers.ContainsKey("x-bps-session")) sessionData = ServiceHost.GetService<AccountService>(true,false).GetSessionByToken(headers["x-bps-session"]);
            else if (headers.ContainsKey("x-session-token")) sessionData = ServiceHost.GetService<AccountService>(true,false).GetSessionByToken(headers["x-session-token"]);

            // Without a session nothing is written and no thread starts, so the client never
            // receives a 101 reply.
            if(sessionData == null)
            {
                Logging.Write(LogLevel.ERROR, "No session data for WSS message");
                return;
            }

            // prepare the opcode reply frame;
            string WebSocketSecurityKey = headers[WebSocketKeyHeader] + WSSStaticKey;

            // block sha1 hashing;
            string encode = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(WebSocketSecurityKey)));

            // The headers end with an empty line; after this write the stream carries only
            // WebSocket frames. The client checks the accept value against its own key.
            string wssSwitchFrame = 
                        "HTTP/1.1 101 Switching Protocols\r\n" +
                        "Upgrade: websocket\r\n" +
                        "Connection: Upgrade\r\n" +
                        "Sec-WebSocket-Accept: " + encode + "\r\n\r\n";

            byte[] wssReplyBytes = Encoding.UTF8.GetBytes(wssSwitchFrame);
            client.Write(wssReplyBytes, 0, wssReplyBytes.Length);
            client.Flush();

            // typeOfWss chooses the dispatch in OnWebsocketMessage and the cleanup in WSSLoop. The
            // path checks run in order, so a request that matches several paths takes the first
            // one.
            string typeOfWss = "";
            // the data to pass down.
            if(incomingData.Contains("bps/pub/wsa"))
            {
                Logging.Write(LogLevel.DEBUG,"Websocket BPS/WSA creation for session {0}, account {1}, data {2}", sessionData.SessionId, sessionData.AccountInfo.Id, incomingData);
                sessionData.AddBethesdaSocket(client);
                typeOfWss = "BPS";
            }
            else if(incomingData.Contains("/v1/connect"))
            {
                Logging.Write(LogLevel.DEBUG, "Websocket Pushy Notification creation for session {0}, account {1}", sessionData.SessionId, sessionData.AccountInfo.Id);
                sessionData.PushySocket = client;
                typeOfWss = "PUSHY";
            }
            else if(incomingData.Contains("/chatv2"))
            {
                Logging.Write(LogLevel.DEBUG, "ChatModV2 websocket for session {0}, account {1}", sessionData.SessionId, sessionData.AccountInfo.Id);
                ServiceHost.GetService<ChatService>(true,false).OnChatConnected(sessionData, client);
                typeOfWss = "CHAT";
            }
            else
                Logging.Write(LogLevel.ERROR, "Websocket creation for unknown service(!) for session {0}, account {1}, incoming {2}", sessionData.SessionId, sessionData.AccountInfo.Id, incomingData);

            // From here the thread owns the socket: whenever WSSLoop returns, the finally block
            // closes both the WebSocket stream and the underlying NetworkStream. Unknown paths
            // also get here, with an empty type, so their frames are read but nothing is attached
            // to the session.
            Thread thr = new Thread(() => {
                try
                {
                    WSSLoop(client, sessionData, typeOfWss);
                }
                finally
                {
                    // Always release the socket and its TCP stream.
                    try { client.Close(); } catch { }
                    try { networkStream?.Close(); } catch { }
                }
            }) { IsBackground = true, Name = "WSS-" + typeOfWss + "-" + sessionData.SessionId };
            thr.Start();
        }

        // Serve an attached WSS socket; the caller closes it once this returns.
        private void WSSLoop(Stream stream, AccountSession sessionData, string Id)
        {
            // buffer receives each raw read. pending collects bytes until they form whole frames,
            // because one read may carry part of a frame or several frames.
            byte[] buffer = new byte[8192];
            byte[] pending = new byte[8192];
            int pendingLength = 0;
            bool connectionActive = true;

            while (connectionActive)
            {
                try
                {
                    //Read bytes from the client using the NetworkStream.
                    int amountRead = stream.Read(buffer, 0, buffer.Length);
                    if (amountRead > 0)
                    {
                        // pending grows to at least double its size. Example: 6000 bytes held in
                        // 8192 plus a 4000-byte read gives 16384.
                        if (pendingLength + amountRead > pending.Length)
                            Array.Resize(ref pending, Math.Max(pending.Length * 2, pendingLength + amountRead));
                        Buffer.BlockCopy(buffer, 0, pending, pendingLength, amountRead);
                        pendingLength += amountRead;

                        int offset = 0;
                        // Consumes complete frames from the front and stops at a frame whose
                        // header or body has not fully arrived, leaving it for the next read.
                        while (offset < pendingLength)
                        {
                            int available = pendingLength - offset;
                            SFrameMaskData fdata = GetFrameData(pending.AsSpan(offset, available));
                            // A TotalLenght of 0 means the header could not be parsed. With at
                            // least 10 bytes buffered, the whole remainder is then consumed as one
                            // frame, which decodes to an empty Fragment message, so those bytes
                            // are dropped; with fewer, the loop waits for more data.
                            int frameLength = fdata.TotalLenght > 0 ? fdata.TotalLenght : (available >= 10 ? available : 0);
                            if (frameLength == 0 || frameLength > available)
                                break;

                            Span<byte> frame = pending.AsSpan(offset, frameLength);
                            // GetDataFromFrame unmasks the frame inside pending, so the payload
                            // slice taken below reads plain bytes.
                            string data = GetDataFromFrame(frame);

                            byte[] payload = null;
                            // GetDataFromFrame has already unmasked the buffer in place, so this copy
                            // holds plain payload bytes. The copy is only taken for a non-empty
                            // payload; otherwise rawPayload stays null.
                            int keyIndex = fdata.KeyIndex + 4;
                            if (fdata.DataLength > 0 && keyIndex + fdata.DataLength <= frameLength)
                                payload = frame.Slice(keyIndex, fdata.DataLength).ToArray();

                            // offset advances before dispatch, so a close frame still counts as
                            // consumed when the loop exits.
                            offset += frameLength;

                            if (!OnWebsocketMessage(data, stream, fdata.Opcode, sessionData, Id, payload))
                            {
                                connectionActive = false;
                                break;
                            }
                        }

                        // Moves any partial frame to the start of pending. Example: 100 bytes held
                        // with 64 consumed keeps the last 36 at index 0.
                        Buffer.BlockCopy(pending, offset, pending, 0, pendingLength - offset);
                        pendingLength -= offset;
                    }
                    else
                        connectionActive = false;
                }
                catch (System.IO.IOException ex) when (ex.InnerException is System.Net.Sockets.SocketException
                    && (ex.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset)
                {
                    // connection reset by the peer; stop serving.
                    break;
                }
                catch (Exception exer)
                {
                    // Any other exception is logged and ends the loop; the session cleanup below
                    // still runs.
                    Logging.Write(LogLevel.ERROR,"Error during WSS Socket loop {1} - error: {0}", exer, Id);
                    connectionActive = false;
                }
            }

            // Cleanup runs on every exit from the loop, including the reset break, and detaches
            // this stream from the session according to its type.
            if (Id == "BPS")
            {
                sessionData.RemoveBethesdaSocket(stream);
                // announce offline only when no other bps socket remains for this account.
                if (sessionData.BethesdaSocket == null)
                {
                    try { Server76.Logic.Data.WebMessages.Messages.PresenceBroadcaster.BroadcastOffline(sessionData); }
                    catch { }
                }
            }
            // The pushy slot is cleared only if it still holds this stream, so a newer pushy
            // socket attached in the meantime is kept.
            if (Id == "PUSHY" && ReferenceEquals(sessionData.PushySocket, stream)) sessionData.PushySocket = null;
            if (Id == "CHAT") ServiceHost.GetService<ChatService>(true, false).OnChatDisconnected(sessionData, stream);
            Logging.Write(LogLevel.DEBUG, "WSS Socket has closed");
        }

        /// <summary>
        /// Returns false only for a close frame, which ends WSSLoop; every other opcode keeps the
        /// connection open. rawPayload is the unmasked payload, or null when the payload is empty.
        /// </summary>
        bool OnWebsocketMessage(string message, Stream socket, EOpcodeType opcode, AccountSession session, string Id, byte[] rawPayload = null)
        {
            switch (opcode)
            {
                case EOpcodeType.Ping:
                    // The pong has no payload, so the frame is two bytes: 0x8A (FIN plus opcode
                    // 10) and length 0.
                    SafeWrite(socket, GetFrameFromString("",EOpcodeType.Pong));
                    break;
                case EOpcodeType.Text:
                    if (Id == "CHAT") ServiceHost.GetService<ChatService>(true,false).HandleIncoming(session, message);
                    else Logging.Write(LogLevel.DEBUG, "WebSocket {1} - Text received - Unsupported at the moment - {0}", message, Id);
                    break;
                case EOpcodeType.Binary:
                    // chat frames arrive as binary as well.
                    if (Id == "CHAT")
                    {
                        ServiceHost.GetService<ChatService>(true, false).HandleIncoming(session, message);
                        break;
                    }
                    // Non-chat binary frames go to HandleBinaryMessage; the fallback replies below
                    // use the BPS success body or the pushy ack body.
                    if (HandleBinaryMessage(socket, message, session, Id, rawPayload)) break;
                    Logging.Write(LogLevel.DEBUG, "WSS Fail in {0}", Id);
                    if (Id == "BPS") SendReply(socket, Id, rawPayload, BasicMessages.EmptyOkResponse);
                    else if (Id == "PUSHY") SendReply(socket, Id, rawPayload, "{\"ack\":1,\"event\":\"pushy.ack\"}");
                    break;
                case EOpcodeType.Fragment:
                    Logging.Write(LogLevel.DEBUG, "WebSocket {0} - Fragment received - Unsupported at the moment", Id);
                    break;
                case EOpcodeType.ClosedConnection:
                    Logging.Write(LogLevel.DEBUG, "WebSocket {0} - Closed Connection", Id);
                    // Closes the stream before returning false; WSSLoop then stops reading.
                    socket.Close();
                    return false;
                case EOpcodeType.Pong:
                    // heartbeat replies; nothing to do.
                    break;
                default:
                    // Reserved opcodes land here. A frame whose header failed to parse arrives as
                    // Fragment instead, because GetFrameData reports failure with opcode 0.
                    Logging.Write(LogLevel.DEBUG, "WebSocket {1} - Unknown opcode: " + opcode + " / Msg = " + message, Id);
                    if (Id == "BPS") SendReply(socket, Id, rawPayload, BasicMessages.EmptyOkResponse);
                    else if (Id == "PUSHY") SendReply(socket, Id, rawPayload, "{\"ack\":1,\"event\":\"pushy.ack\"}");
                    break;
            }
            return true;
        }

        /// <summary>
        /// Dispatches on keywords in the JSON part of the payload, in a fixed order: language,
        /// pushy.ack, extended_game_status, system_id, then the heartbeat check and a catch-all. A
        /// payload that contains several keywords takes the first match.
        /// </summary>
        private bool HandleBinaryMessage(Stream socket, string message, AccountSession session, string Id, byte[] rawPayload = null)
        {
            message = message.Trim();
            // json stays empty when the trimmed text ends in neither bracket, as with the
            // heartbeat, so no keyword branch matches it. Otherwise the text from the first
            // opening bracket of that kind onward is kept, dropping any binary prefix such as the
            // 5-byte notification header.
            string json = "";

            // starting brace, e.g "{", or an array "[" start char;
            if(message.EndsWith("]"))
            {
                // Array
                json = message.Substring(message.IndexOf("["));
            }
            else if(message.EndsWith("}"))
            {
                // Object
                json = message.Substring(message.IndexOf("{"));
            }

            // handle language detection.
            if(json.Contains("language"))
            {
                // set our language of choice.
                string languageChoice = Json.Deserialize<LanguageObjectModel>(json).language ?? "en";
                // A null language field falls back to "en" before it is stored on the session.
                session.SetLanguage(languageChoice);
                Logging.Write(LogLevel.DEBUG, "WebSocket {0} - Client language set to {1}", Id, languageChoice);

                try
                {
                    // The reply is skipped when the stream can no longer be written, and write
                    // failures are logged instead of ending the loop.
                    if (socket.CanWrite)
                    {
                        SendReply(socket, Id, rawPayload, BasicMessages.EmptyOkResponse);
                    }
                }
                catch (ObjectDisposedException) { Logging.Write(LogLevel.ERROR, "BSP Socket has gone away. Client might have quit."); }
                catch (Exception exer) { Logging.Write(LogLevel.ERROR, "BSP Socket has gone away. Client might have quit but diff. exception than expected. Error = {0}", exer); }
            }
            else if (json.Contains("pushy.ack"))
            {
                // client acknowledging one of our websocket replies — nothing to send back.
                Logging.Write(LogLevel.DEBUG, "WebSocket {0} - Pushy ACK: {1}", Id, json);
            }
            else if (json.Contains("extended_game_status"))
            {
                // presence blob: store it on the session, broadcast it to friends,
                // and replay the already-online friends to this socket.
                Logging.Write(LogLevel.DEBUG, "WebSocket {0} - Presence Packet Update for session {1}, account {2}", Id, session.SessionId, session.AccountInfo.Id);
                // The presence blob is stored on the session before the two broadcaster calls,
                // which receive only the session.
                session.Presence = Json.Deserialize<PresencePacket>(json);
                Server76.Logic.Data.WebMessages.Messages.PresenceBroadcaster.BroadcastPresence(session);
                Server76.Logic.Data.WebMessages.Messages.PresenceBroadcaster.SyncExistingTo(session);
            }
            else if(json.Contains("system_id"))
            {
                Server76.Logic.Data.WebMessages.Messages.SystemNotificationPacket[] notifications = Json.Deserialize<Server76.Logic.Data.WebMessages.Messages.SystemNotificationPacket[]>(json);
                // Only the first notification is logged. An empty array throws here, and WSSLoop
                // catches the exception and ends the connection.
                Logging.Write(LogLevel.DEBUG, "Received notification, SystemId: {0}, Add: {1}, Remove: {2}", notifications[0].system_id, string.Join(",", notifications[0].add), string.Join(",", notifications[0].remove));
                SendReply(socket, Id, rawPayload, BasicMessages.EmptyOkResponse);
            }
            else if (IsPushyHeartbeat(rawPayload))
            {
                // the client's periodic 14-byte wss keepalive (01 + 00*4 + ff*7 + fd + 01); ignore.
                Logging.Write(LogLevel.DEBUG, "WebSocket {0} - Pushy heartbeat", Id);
            }
            else
            {
                // Prefers the exact bytes. Without them, the decoded string is re-encoded as
                // ASCII, which turns any non-ASCII character into '?'.
                string display = rawPayload != null ? TypeHelpers.ToHex(rawPayload) : TypeHelpers.ToHex(Encoding.ASCII.GetBytes(message)) + " (lossy ascii)";
                Logging.Write(LogLevel.ERROR, "WebSocket {0} - Unhandled binary message received ({1} bytes): {2}", Id, rawPayload?.Length ?? message.Length, display);
                // Unrecognised frames still get the pushy ack body, so BPS clients receive a
                // reply; SendReply sends nothing on PUSHY sockets.
                SendReply(socket, Id, rawPayload, "{\"ack\":1,\"event\":\"pushy.ack\"}");
            }

            return true;
        }

        // the client's periodic 14-byte wss keepalive: 01 00 00 00 00 ff*7 fd 01
        static bool IsPushyHeartbeat(byte[] payload)
        {
            if (payload == null || payload.Length != 14) return false;
            if (payload[0] != 0x01 || payload[13] != 0x01) return false;
            for (int i = 1; i <= 4; i++) if (payload[i] != 0x00) return false;
            for (int i = 5; i <= 11; i++) if (payload[i] != 0xFF) return false;
            return payload[12] == 0xFD;
        }
        /// <summary>
        /// Reads until the stream reports end of data, so it blocks until the peer closes its side.
        /// An IOException is rethrown only when its message mentions an aborted connection; any
        /// other failure is swallowed or logged and yields an empty array.
        /// </summary>
        private byte[] ReadBytes(Stream stream)
        {
            // short reads total across frames.
            byte[] buffer=new byte[65535];
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int numBytesRead;
                    while ((numBytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, numBytesRead);
                    }
                    return ms.ToArray();
                }
            }
            catch (System.IO.IOException ex)
            {
                if (ex.Message.Contains("connection was aborted"))
                {
                    throw;
                }
            }
            catch (Exception exer)
            {
                Logging.Write(LogLevel.ERROR, "Error during Pushy WSS Loop ReadBytes: {0}", exer);
            }

            return System.Array.Empty<byte>();
        }
        /// <summary>
        /// Parsed frame header. DataLength is the payload size and KeyIndex the offset of the
        /// 4-byte mask key, with the payload starting 4 bytes later. TotalLenght is the whole frame
        /// size, and 0 means the header could not be parsed.
        /// </summary>
        internal struct SFrameMaskData
        {
            public int DataLength, KeyIndex, TotalLenght;
            public EOpcodeType Opcode;

            public SFrameMaskData(int DataLength, int KeyIndex, int TotalLenght, EOpcodeType Opcode)
            {
                this.DataLength = DataLength;
                this.KeyIndex = KeyIndex;
                this.TotalLenght = TotalLenght;
                this.Opcode = Opcode;
            }
        }

        /// <summary>
        /// List of all known op-codes.
        /// </summary>
        public enum EOpcodeType
        {
            /// <summary>
            /// Values follow the WebSocket opcode numbers: 0 continuation, 1 text, 2 binary, 8
            /// close, 9 ping, 10 pong. Other opcodes cast to values outside the named members.
            /// </summary>
            Fragment = 0, Text, Binary, ClosedConnection = 8, Ping, Pong
        }

        /// <summary>
        /// Reads only the header and never the payload, so it works on a partial buffer and reports
        /// "need more bytes" with an all-zero result.
        /// </summary>
        SFrameMaskData GetFrameData(System.Span<byte> Data)
        {
            if (Data.Length < 2)
                return new SFrameMaskData(0, 0, 0, EOpcodeType.Fragment);

            // Subtracting 128 strips the FIN bit from the first byte and the mask bit from the
            // second. A frame without the mask bit gives a negative length code and falls through
            // to the failure result.
            int Opcode = Data[0] - 128;
            int lengthCode = Data[1] - 128;
            if (lengthCode >= 0 && lengthCode <= 125) // small payload
            {
                int DataLength = lengthCode;
                // Total is 2 header bytes plus 4 mask bytes plus the payload; e.g. a 5-byte
                // payload gives 11.
                return new SFrameMaskData(DataLength, 2, DataLength + 6, (EOpcodeType)Opcode);
            }
            else if (lengthCode == 126 && Data.Length >= 4) // extended payload 2byte
            {
                int DataLength = BinaryPrimitives.ReadUInt16BigEndian(Data.Slice(2, 2));
                // Example: length bytes 01 00 give a 256-byte payload and a 264-byte frame (4
                // header bytes plus 4 mask bytes).
                return new SFrameMaskData(DataLength, 4, DataLength + 8, (EOpcodeType)Opcode);
            }
            else if (lengthCode == 127 && Data.Length >= 10) // extended payload 8byte
            {
                ulong extendedLength = BinaryPrimitives.ReadUInt64BigEndian(Data.Slice(2, 8));
                // The cap keeps DataLength + 14 within int; larger lengths fall through to the
                // failure result.
                if (extendedLength <= int.MaxValue - 14)
                {
                    int DataLength = (int)extendedLength;
                    return new SFrameMaskData(DataLength, 10, DataLength + 14, (EOpcodeType)Opcode);
                }
            }

            // fail on bad data, will retry later.
            return new SFrameMaskData(0, 0, 0, EOpcodeType.Fragment);
        }

        // basic message data :
        string GetDataFromFrame(System.Span<byte> data)
        {
            // Parses the header again from this span, so data must begin at a frame boundary.
            // Encoding.Default used below is UTF-8 on the .NET versions whose APIs this file uses.
            SFrameMaskData fdata = GetFrameData(data); ;

            // Rejects a span too short for the mask plus the payload before any byte is changed.
            if (fdata.KeyIndex + 4 > data.Length || fdata.DataLength > data.Length - (fdata.KeyIndex + 4))
                throw new InvalidDataException("WebSocket frame length exceeds the received data.");

            byte[] mask = new byte[4];
            // store the 4 mask bytes
            for (int i = 0; i < 4; ++i)
            {
                mask[i] = data[fdata.KeyIndex + i];
            }

            int index = fdata.KeyIndex + 4; // payload starts right after the mask bytes.
            int k = 0; // position within the 4-byte mask.

            // unmask the payload in place.
            for (int i = index; i < fdata.TotalLenght; i++)
            {
                // XORs each byte with mask byte k mod 4. The loop stops at TotalLenght, which is
                // exactly DataLength bytes after index, and changes the caller's span in place.
                data[i] = (byte)(data[i] ^ mask[k % 4]);
                k++;
            }

            // get the Data we started with before this func.
            return System.Text.Encoding.Default.GetString(data.ToArray(), index, fdata.DataLength);
        }

        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?'.
        /// </summary>
        public byte[] GetFrameFromString(string Message, EOpcodeType Opcode = EOpcodeType.Text)
        {
            return GetFrameFromBytes(Encoding.ASCII.GetBytes(Message), Opcode);
        }

        // Prefixes the reply json with the bytes preceding the json in the inbound
        // request (its service/message header), or with a single 0x01 byte when the
        // request carries no usable header.
        public static byte[] WrapNotificationReply(byte[] rawPayload, string json)
        {
            byte[] jsonBytes = Encoding.ASCII.GetBytes(json);

            int jsonStart = -1;
            if (rawPayload != null)
            {
                for (int k = 0; k < rawPayload.Length; k++)
                {
                    if (rawPayload[k] == (byte)'{' || rawPayload[k] == (byte)'[') { jsonStart = k; break; }
                }
            }

            // Example: an inbound 01 00 05 00 02 followed by {...} gives a 5-byte header copied in
            // front of the reply JSON. A payload that starts with a bracket (jsonStart 0), has no
            // bracket, or is null gets 0x01 instead.
            byte[] header = jsonStart > 0 ? rawPayload.AsSpan(0, jsonStart).ToArray()
                                          : new byte[] { 0x01 };

            byte[] framePayload = new byte[header.Length + jsonBytes.Length];
            Buffer.BlockCopy(header, 0, framePayload, 0, header.Length);
            Buffer.BlockCopy(jsonBytes, 0, framePayload, header.Length, jsonBytes.Length);
            return framePayload;
        }

        // Replies go out as binary frames; pushy sockets get no reply.
        public void SendReply(Stream socket, string Id, byte[] rawPayload, string json)
        {
            if (Id == "PUSHY") return;
            // The reply goes out as an unmasked binary frame, written under the stream's lock.
            SafeWrite(socket, GetFrameFromBytes(WrapNotificationReply(rawPayload, json), EOpcodeType.Binary));
        }

        // pushy binary notification payload:
        // 0x01, [system:2][message:2] big-endian, then json.
        public static byte[] BuildNotificationPayload(ushort system, ushort message, string json)
        {
            // Example: system 0x0102 and message 3 give 01 01 02 00 03, followed by the JSON
            // bytes.
            byte[] body = Encoding.ASCII.GetBytes(json);
            byte[] payload = new byte[5 + body.Length];
            payload[0] = 0x01;
            payload[1] = (byte)(system >> 8);
            payload[2] = (byte)(system & 0xFF);
            payload[3] = (byte)(message >> 8);
            payload[4] = (byte)(message & 0xFF);
            Buffer.BlockCopy(body, 0, payload, 5, body.Length);
            return payload;
        }

        // Service -> player pushes ride the attached pushy socket.
        public void SendNotification(Stream pushySocket, ushort system, ushort message, string json)
        {
            // A player with no attached pushy socket gets nothing, and no error is raised.
            if (pushySocket == null) return;
            SafeWrite(pushySocket, GetFrameFromBytes(BuildNotificationPayload(system, message, json), EOpcodeType.Binary));
        }

        /// <summary>
        /// Builds one final, unmasked frame using the shortest length encoding; the default opcode
        /// is Text.
        /// </summary>
        public byte[] GetFrameFromBytes(byte[] bytesRaw, EOpcodeType Opcode = EOpcodeType.Text)
        {
            // beginning &end for the frame path.
            byte[] frame;

            #region WebSocket Data Frame
            // header: FIN + opcode, then the payload length.
            byte[] stream = new byte[10];
            int iBytesUsed;
            int bytesRawLength = bytesRaw.Length;

            stream[0] = (byte)(128 + (int)Opcode);

            if (bytesRawLength <= 125)
            {
                stream[1] = (byte)bytesRawLength;
                iBytesUsed = 2;
            }
            else if (bytesRawLength >= 126 && bytesRawLength <= 65535)
            {
                // Example: a 300-byte payload gives the header 82 7E 01 2C for a binary frame, a
                // 304-byte frame in all.
                stream[1] = 126;
                stream[2] = (byte)((bytesRawLength >> 8) & 255);
                stream[3] = (byte)((bytesRawLength) & 255);
                iBytesUsed = 4;
            }
            else
            {
                // The top four bytes of the 8-byte length are zero because the payload length is
                // an int.
                stream[1] = 127;
                stream[2] = 0;
                stream[3] = 0;
                stream[4] = 0;
                stream[5] = 0;
                stream[6] = (byte)((bytesRawLength >> 24) & 255);
                stream[7] = (byte)((bytesRawLength >> 16) & 255);
                stream[8] = (byte)((bytesRawLength >> 8) & 255);
                stream[9] = (byte)((bytesRawLength) & 255);
                iBytesUsed = 10;
            }
            #endregion

            // Header and payload are copied back to back; for short headers only part of the
            // 10-byte scratch array is used.
            frame = new byte[iBytesUsed + bytesRawLength];
            int i, iIndx = 0;
            // copy our header data.
            for (i = 0; i < iBytesUsed; i++)
            {
                frame[iIndx] = stream[i];
                iIndx++;
            }

            // copy the data we're sending, right after the websocket header.
            for (i = 0; i < bytesRawLength; i++)
            {
                frame[iIndx] = bytesRaw[i];
                iIndx++;
            }
            return frame;
        }

        /// <summary>
        /// Treats the UTF-8 bytes of body as one masked client frame, unmasks it and dispatches it
        /// as a binary message with no session and an empty Id. body must hold a complete frame, or
        /// GetDataFromFrame throws.
        /// </summary>
        internal void Message(string body, NetworkStream networkStream, NetworkStream networkStream1)
        {
            OnWebsocketMessage(GetDataFromFrame(Encoding.UTF8.GetBytes(body)), networkStream, EOpcodeType.Binary, null, "");
        }
    }

    /// <summary>
    /// Deserialisation target for the language-selection message; only the language field is read.
    /// </summary>
    internal class LanguageObjectModel
    {
        public string language { get; set; }
    }
}
