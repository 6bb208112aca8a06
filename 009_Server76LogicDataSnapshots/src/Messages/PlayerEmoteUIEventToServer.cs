/*
 * Sends an emote choice to the server as a 32-bit form id followed by a modifier byte. Unlike the
 * client-bound message, it has no player id and no duration flag.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerEmoteUIEventToServer)]
public class PlayerEmoteUIEventToServer : BaseGameNetworkMessage
{
    public uint EmoteFormID { get; set; }
    public byte EmoteMod { get; set; }

    public PlayerEmoteUIEventToServer(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        EmoteFormID = reader.ReadUInt32();
        EmoteMod = reader.ReadByte();
    }

    public PlayerEmoteUIEventToServer() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(EmoteFormID);
        writer.WriteByte(EmoteMod);
        return writer.GetBytes();
    }
}
