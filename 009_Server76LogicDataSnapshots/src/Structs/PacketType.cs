namespace Server76.Logic.Data.Snapshots.Structs
{
    /// <summary>
    /// Explicit byte codes. A zeroed byte reads as Token, and unnamed bytes cast without error.
    /// </summary>
    public enum PacketType : byte
    {
        Token = 0x00,
        InvalidPacket = 0x03,
        GameExitHard = 0x0A,
        ProperGameExit = 0x0B,
        PingRequest = 0x80,
        PingReply = 0x81,
        Message = 0x82
    }
}
