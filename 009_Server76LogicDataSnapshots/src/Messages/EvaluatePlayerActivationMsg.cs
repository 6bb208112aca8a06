/*
 * Asks for a player's activation of a target object to be evaluated, naming the object by a 32-bit
 * entity ID that is the only field read and written after the base header.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.EvaluatePlayerActivationMsg)]
public class EvaluatePlayerActivationMsg : BaseGameNetworkMessage
{
    // m_targetObjectEID
    public uint TargetObjectEID { get; set; }

    public EvaluatePlayerActivationMsg(BitStream reader)
        : base(reader)
    {
        TargetObjectEID = reader.ReadUInt32();
    }

    public EvaluatePlayerActivationMsg() { }
    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(TargetObjectEID);
        return writer.GetBytes();
    }
}
