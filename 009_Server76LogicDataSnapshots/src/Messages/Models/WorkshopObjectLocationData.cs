/*
 * Holds a workshop object's placement: parent cell and worldspace form IDs, a position vector and
 * a rotation about Z. The reading constructor and WriteBytes both serialize these in that order.
 */
using Server76.Common;
using Server76.Logic.Common.BitStream;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages.Models
{
    public class WorkshopObjectLocationData : Common.ObjectToStringBase
    {
        public uint ParentCellFormID { get; set; }
        public uint WorldSpaceFormID { get; set; }
        public Vector3 Position { get; set; }
        public float ZRotation { get; set; }

        public WorkshopObjectLocationData(BitStream reader)
        {
            ParentCellFormID = reader.ReadUInt32();
            WorldSpaceFormID = reader.ReadUInt32();
            // Position comes before ZRotation here. The packin variant uses the opposite order, so
            // the two classes cannot read each other's data.
            Position = reader.ReadVector3();
            ZRotation = reader.ReadFloat();
        }

        public WorkshopObjectLocationData() { }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(ParentCellFormID);
            bs.WriteUInt32(WorldSpaceFormID);
            bs.WriteVector3(Position);
            bs.WriteFloat(ZRotation);
        }
    }
}
