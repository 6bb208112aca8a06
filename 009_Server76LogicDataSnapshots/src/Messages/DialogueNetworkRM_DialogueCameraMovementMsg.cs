/*
 * Holds one 32-bit TargetEntityID. The reading constructor takes exactly that field and GetBytes
 * appends it to the stream from CreateStream, so the payload is fixed at 32 bits.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_DialogueCameraMovementMsg)]
public class DialogueNetworkRM_DialogueCameraMovementMsg : BaseGameNetworkMessage
{
    public uint TargetEntityID { get; set; }

    public DialogueNetworkRM_DialogueCameraMovementMsg(BitStream reader) : base(reader)
    {
        TargetEntityID = reader.ReadUInt32();
    }
    public DialogueNetworkRM_DialogueCameraMovementMsg(){}

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(TargetEntityID);
        return b.GetBytes();
    }
}
