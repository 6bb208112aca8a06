/*
 * Shows a HUD message chosen by a MessagesForms value. The value is read with ReadMessage and
 * written with WriteMessage, and its wire encoding is left to those two calls.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ShowHUDMessageMsg)]
public class ShowHUDMessageMsg : BaseGameNetworkMessage
{
    public MessagesForms MessageFormID { get; set; }
    
    public ShowHUDMessageMsg(BitStream reader) : base(reader)
    {
        MessageFormID = reader.ReadMessage();
        
    }

	public ShowHUDMessageMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteMessage(MessageFormID);
        
        return bs.GetBytes();
    }
    /// <summary>
    /// Formats the message through GetDescription on MessageFormID instead of printing the raw
    /// value.
    /// </summary>
    public override string ToString()
    {
        return $"MessageFormID: {MessageFormID.GetDescription()}";
    }
}
