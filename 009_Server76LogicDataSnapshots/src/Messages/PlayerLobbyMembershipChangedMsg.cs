/*
 * Reports a change in a player's lobby membership. The lobby id and lobby leader id come as 64-bit
 * signed values, then a reason and a team type, each packed into a computed bit width.
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerLobbyMembershipChangedMsg)]
public class PlayerLobbyMembershipChangedMsg : BaseGameNetworkMessage
{
    public long LobbyId { get; set; }
    public long LobbyLeaderId { get; set; }
    public uint PlayerTeamChangeReason { get; set; }
    public TeamType PlayerTeamType { get; set; }

    public PlayerLobbyMembershipChangedMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        LobbyId = reader.ReadInt64();
        LobbyLeaderId = reader.ReadInt64();
        // The reason and the team type use different width arguments, 15f and 13f. Each read must
        // use the same argument as its write in GetBytes, or the team type is read from the wrong
        // bits.
        PlayerTeamChangeReason = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(15f, 23));
        PlayerTeamType = reader.ReadEnum<TeamType>(Exponents.GetBitSizeForMaxValue(13f, 23));
    }

    public PlayerLobbyMembershipChangedMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteInt64(LobbyId);
        writer.WriteInt64(LobbyLeaderId);
        writer.WriteUInt(PlayerTeamChangeReason, Exponents.GetBitSizeForMaxValue(15f, 23));
        writer.WriteEnum(PlayerTeamType, Exponents.GetBitSizeForMaxValue(13f, 23));
        return writer.GetBytes();
    }
}
