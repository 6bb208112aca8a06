/*
 * Holds the same placement fields as WorkshopObjectLocationData but serializes the rotation before
 * the position. The order on the wire is the two form IDs, then ZRotation, then the position
 * vector.
 */
using Server76.Common;
using Server76.Logic.Common.BitStream;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages.Models
{
    public class WorkshopPackinObjectLocationData : Common.ObjectToStringBase
    {
        public uint ParentCellFormID { get; set; }
        public uint WorldSpaceFormID { get; set; }
        public Vector3 Position { get; set; }
        public float ZRotation { get; set; }

        public WorkshopPackinObjectLocationData(BitStream reader)
        {
            ParentCellFormID = reader.ReadUInt32();
            WorldSpaceFormID = reader.ReadUInt32();
            // ZRotation must be read before Position to match WriteBytes. Reading them in the
            // other class's order would assign the rotation's bits to the vector.
            ZRotation = reader.ReadFloat();
            Position = reader.ReadVector3();
        }

        public WorkshopPackinObjectLocationData() { }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(ParentCellFormID);
            bs.WriteUInt32(WorldSpaceFormID);
            bs.WriteFloat(ZRotation);
            bs.WriteVector3(Position);
        }
    }
}
