/*
 * Announces a message form together with a sound descriptor. They are read and written in that
 * order through ReadMessage, ReadSoundDescriptor and their matching writers.
 */
using System.Text;
using Server76.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.QuickplayAnnounceMsg)]
public class QuickplayAnnounceMsg : BaseGameNetworkMessage
{
    public MessagesForms MessageFormID { get; set; }
    public SoundDescriptors SoundDescriptorIndex { get; set; }

    public QuickplayAnnounceMsg(BitStream reader) : base(reader)
    {
        MessageFormID = reader.ReadMessage();
        SoundDescriptorIndex = reader.ReadSoundDescriptor();
    }

    public QuickplayAnnounceMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteMessage(MessageFormID);
        stream.WriteSoundDescriptor(SoundDescriptorIndex);
        return stream.GetBytes();
    }

    /// <summary>
    /// Produces one line per field, each ending in a newline. The message form is shown through
    /// GetDescription, while the sound descriptor uses its default string formatting.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"MessageFormID: {MessageFormID.GetDescription()}");
        sb.AppendLine($"SoundDescriptorIndex: {SoundDescriptorIndex}");
        return sb.ToString();
    }
}
