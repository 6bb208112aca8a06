/*
 * Carries a request id and a token string. The stream holds the request id, then a 32-bit length,
 * then the token. Only the reading constructor exists.
 */
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataVivox : LargeDataStreamBase
{
    public uint RequestID { get; set; }
    public uint BufferLen { get; set; }
    public string TokenBuffer { get; set; }

    public LargeDataVivox(BitStream reader)
    {
        RequestID = reader.ReadUInt32();
        BufferLen = reader.ReadUInt32();
        TokenBuffer = reader.ReadString(BufferLen);
    }

    public override void WriteBytes(BitStream bs)
    {
        bs.WriteUInt32(RequestID);
        bs.WriteUInt32((uint)TokenBuffer.Length);
        bs.WriteCString(TokenBuffer, TokenBuffer.Length);
    }
}
