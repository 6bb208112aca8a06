/*
 * Signals a character save failure with no fields of its own. GetBytes returns the stream from
 * CreateStream with nothing written after it.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.NotifyPlayerOnCharacterSaveFailureMsg)]
public class NotifyPlayerOnCharacterSaveFailureMsg : BaseGameNetworkMessage
{
    public NotifyPlayerOnCharacterSaveFailureMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
    }

    public NotifyPlayerOnCharacterSaveFailureMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        return writer.GetBytes();
    }
}
