/*
 * Announces the lobby leader as one signed 64-bit value, read with ReadInt64 and written with
 * WriteInt64.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.UpdateLobbyLeaderMsg)]
public class UpdateLobbyLeaderMsg : BaseGameNetworkMessage
{
    public long LobbyLeader { get; set; }

    public UpdateLobbyLeaderMsg(BitStream reader) : base(reader)
    {
        LobbyLeader = reader.ReadInt64();
    }

    /// <summary>
    /// LobbyLeader stays at 0 until the sender sets it.
    /// </summary>
    public UpdateLobbyLeaderMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteInt64(LobbyLeader);

        return b.GetBytes();
    }
}
