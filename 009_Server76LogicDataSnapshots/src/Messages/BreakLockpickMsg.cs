using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.BreakLockpickMsg)]
    public class BreakLockpickMsg : BaseGameNetworkMessage
    {
        public uint LockTargetEntityID {
            get;
            set;
        }

        public BreakLockpickMsg(BitStream reader) : base(reader)
        {
            LockTargetEntityID = reader.ReadUInt32();
        }

        public BreakLockpickMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(LockTargetEntityID);
            return writer.GetBytes();
        }
    }
}
