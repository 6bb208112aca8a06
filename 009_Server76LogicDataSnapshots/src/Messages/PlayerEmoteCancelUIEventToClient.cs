/*
 * Tells the client to cancel an emote for the player named by one 32-bit id, which is the whole
 * payload.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerEmoteCancelUIEventToClient)]
public class PlayerEmoteCancelUIEventToClient : BaseGameNetworkMessage
{
    public uint EmotePlayerID { get; set; }

    public PlayerEmoteCancelUIEventToClient(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        EmotePlayerID = reader.ReadUInt32();
    }

    public PlayerEmoteCancelUIEventToClient() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(EmotePlayerID);
        return writer.GetBytes();
    }
}
