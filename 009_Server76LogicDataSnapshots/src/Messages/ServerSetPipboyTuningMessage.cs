/*
 * Carries one float, the tuned frequency, read with ReadFloat and written with WriteFloat at the
 * same position. No range check is applied to the value here.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ServerSetPipboyTuningMessage)]
public class ServerSetPipboyTuningMessage : BaseGameNetworkMessage
{
    public float PipboyTunedFrequency { get; set; }
    
    public ServerSetPipboyTuningMessage(BitStream reader) : base(reader)
    {
        PipboyTunedFrequency = reader.ReadFloat();
        
    }

	public ServerSetPipboyTuningMessage(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteFloat(PipboyTunedFrequency);
        
        return bs.GetBytes();
    }
}
