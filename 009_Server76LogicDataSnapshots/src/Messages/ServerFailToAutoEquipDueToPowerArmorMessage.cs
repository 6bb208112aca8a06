/*
 * Signals a failed auto-equip with no payload of its own. The reading constructor consumes nothing
 * beyond what the base class reads, and GetBytes returns only what CreateStream produced.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ServerFailToAutoEquipDueToPowerArmorMessage)]
public class ServerFailToAutoEquipDueToPowerArmorMessage : BaseGameNetworkMessage
{
    
    public ServerFailToAutoEquipDueToPowerArmorMessage(BitStream reader) : base(reader)
    {
    }

	public ServerFailToAutoEquipDueToPowerArmorMessage(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        
        return bs.GetBytes();
    }
}
