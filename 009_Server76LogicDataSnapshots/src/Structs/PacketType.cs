/*
 * Assigns one-byte codes to packet kinds, and adds upper-case aliases that reuse those same byte
 * values.
 */
namespace Server76.Logic.Data.Snapshots.Structs
{
    public enum PacketType : byte
    {
        Token = 0x00,
        InvalidPacket = 0x03,
        GameExitHard = 0x0A,
        ProperGameExit = 0x0B,
        PingRequest = 0x80,
        PingReply = 0x81,
        Message = 0x82,
        /// <summary>
        /// The names the transport code uses for the same codes.
        /// </summary>
        TOKEN = Token,
        CONNECT = Token,
        CONNECTION_CLOSED = InvalidPacket,
        CONNECTION_CLOSED_SILENT_FLUSHED = GameExitHard,
        CONNECTION_CLOSED_SILENT = ProperGameExit,
        PING_REQUEST = PingRequest,
        PING_REPLY = PingReply,
        MESSAGE = Message,
        /// <summary>
        /// Message, MESSAGE, DTLS_RELIABLE_HEADER and MessageFragment all equal 0x82, so turning
        /// that value back into a name may return any of them; compare values, not names.
        /// </summary>
        DTLS_RELIABLE_HEADER = Message,
        MessageFragment = Message
    }
}
