using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CameraWeaponFireMsg)]
    public class CameraWeaponFireMsg : BaseGameNetworkMessage
    {
        public uint TargetCount {
            get; set;
        }
        public uint OriginalTargetCount {
            get; set;
        }
        public List<uint> TargetIDs {
            get; set;
        } = new();


        public CameraWeaponFireMsg(BitStream reader) : base(reader)
        {
            TargetCount = reader.ReadUInt32();
            for (uint i = 0; i < TargetCount; ++i)
            {
                TargetIDs.Add(reader.ReadUInt32());
            }
        }

        public CameraWeaponFireMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32((uint)TargetIDs.Count);
            foreach (uint targetID in TargetIDs)
            {
                writer.WriteUInt32(targetID);
            }
            return writer.GetBytes();
        }
    }
}
