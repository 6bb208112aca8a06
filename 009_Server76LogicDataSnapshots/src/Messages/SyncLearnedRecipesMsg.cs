/*
 * Sends a learned recipe as a 32-bit ID, followed by one bit that says whether to show a
 * notification.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SyncLearnedRecipesMsg)]
public class SyncLearnedRecipesMsg : BaseGameNetworkMessage
{
    public uint LearnedRecipeID { get; set; }

    public bool ShowNotification { get; set; }

    public SyncLearnedRecipesMsg(BitStream reader)
        : base(reader)
    {
        LearnedRecipeID = reader.ReadUInt32();
        // The flag is a single bit right after the ID, and GetBytes writes the two fields in the
        // same order.
        ShowNotification = reader.ReadBit();
    }

    public SyncLearnedRecipesMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt32(LearnedRecipeID);
        message.WriteBit(ShowNotification);
        return message.GetBytes();
    }
}
