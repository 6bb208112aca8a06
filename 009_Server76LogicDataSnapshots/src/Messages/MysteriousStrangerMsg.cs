/*
 * Has no payload of its own. The reading constructor reads nothing past the base, and GetBytes
 * returns the bytes of a fresh stream from CreateStream with no fields written.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.MysteriousStrangerMsg)]
public class MysteriousStrangerMsg : BaseGameNetworkMessage
{
    public MysteriousStrangerMsg(BitStream reader) : base(reader)
    {
    }

    public MysteriousStrangerMsg()
    {
    }

    public override byte[] GetBytes() => CreateStream().GetBytes();
}
