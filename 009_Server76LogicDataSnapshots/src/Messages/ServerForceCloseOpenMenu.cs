/*
 * Carries the name of a menu to close as one string, read with ReadNullTerminatedString and
 * written with WriteBitMsgStringAligned. The parameterless constructor leaves the name null until
 * it is set.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ServerForceCloseOpenMenu)]
public class ServerForceCloseOpenMenu : BaseGameNetworkMessage
{
    public string MenuToCloseName { get; set; }
    
    public ServerForceCloseOpenMenu(BitStream reader) : base(reader)
    {
        MenuToCloseName = reader.ReadNullTerminatedString();
        
    }

	public ServerForceCloseOpenMenu(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteBitMsgStringAligned(MenuToCloseName);
        
        return bs.GetBytes();
    }
}
