/*
 * Tells the client to show an emote: the player id, the emote form id, an emote modifier byte, and
 * a flag to ignore duration.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerEmoteUIEventToClient)]
public class PlayerEmoteUIEventToClient : BaseGameNetworkMessage
{
    public uint EmotePlayerID { get; set; }
    public uint EmoteFormID { get; set; }
    public byte EmoteMod { get; set; }
    public bool IgnoreDuration { get; set; }

    public PlayerEmoteUIEventToClient(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        EmotePlayerID = reader.ReadUInt32();
        EmoteFormID = reader.ReadUInt32();
        EmoteMod = reader.ReadByte();
        // IgnoreDuration is a single bit after the byte. The server-bound emote message carries
        // neither this flag nor the player id.
        IgnoreDuration = reader.ReadBit();
    }

    public PlayerEmoteUIEventToClient() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(EmotePlayerID);
        writer.WriteUInt32(EmoteFormID);
        writer.WriteByte(EmoteMod);
        writer.WriteBit(IgnoreDuration);
        return writer.GetBytes();
    }
}
