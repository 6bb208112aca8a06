/*
 * Sends an entitlements hash as one string. It is read with ReadBitMsgString and written with
 * WriteBitMsgString, so both sides use the same string encoding.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ValidateEntitlementsMsg)]
public class ValidateEntitlementsMsg : BaseGameNetworkMessage
{
    public string Hash { get; set; }

    public ValidateEntitlementsMsg(BitStream reader) : base(reader)
    {
        Hash = reader.ReadBitMsgString();
    }

    public ValidateEntitlementsMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteBitMsgString(Hash);

        return b.GetBytes();
    }
}
