/*
 * Holds an actor's movement snapshot (position within a cell, rotation, movement flags, cell
 * coordinates and a sequence number) and converts it to and from a BitStream. The BitStream
 * constructor and GetBytes walk the same fields in the same order, so they must change together.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes
{
    public class ActorMotionComponent
    {
        /// <summary>
        /// Offset that shifts a signed cell coordinate into its 16-bit field: writing subtracts it
        /// and reading adds it back, so X = −5 goes out as 32763 and returns as 32763 − 32768 = −5.
        /// </summary>
        const int min32k = -32768;

        public byte NetworkHealthCounter { get; set;}
        public uint Timestamp { get; set;}
        public Vector3 CellSpace { get; set;}
        public Vector3 Rotation { get; set;}
        public MovementState MovementState { get; set;}
        public bool IsMoving { get; set;}
        public bool IsSprinting { get; set;}
        public bool IsGraphSighted { get; set;}
        public bool IsMeleelingInVats { get; set;}
        public bool CanRun { get; set;}
        public CellGrid Cell { get; set;}
        public uint LocationId { get; set;}
        public uint MovementTypeFormID { get; set;}
        public uint SequenceNumber { get; set;}

        public ActorMotionComponent(BitStream bitstream)
        {
            NetworkHealthCounter = bitstream.ReadByte();
            Timestamp = bitstream.ReadUInt32();
            // CellSpace X and Y are read unsigned over 16 bits and Z signed over 20; the read
            // scales 1/15 and 1/7 pair with write scales 15 and 7.
            CellSpace = new Vector3(bitstream.ReadPackedFloatUnsigned(0.06666667F, 16), bitstream.ReadPackedFloatUnsigned(0.06666667F, 16), bitstream.ReadPackedFloat(0.14285715F, 20));
            // Rotation reads with 1/36 for X and Y over 9 bits and about 1/73 for Z over 10 bits,
            // matching write scales 36 and 73.
            Rotation = new Vector3(bitstream.ReadPackedFloat(0.027777778F, 9), bitstream.ReadPackedFloat(0.027777778F, 9), bitstream.ReadPackedFloat(0.0136986F, 10));
            // Three bits hold MovementState, so only values 0..7 survive the round trip.
            MovementState = (MovementState) bitstream.ReadUInt(3);
            IsMoving = bitstream.ReadBit();
            IsSprinting = bitstream.ReadBit();
            IsGraphSighted = bitstream.ReadBit();
            IsMeleelingInVats = bitstream.ReadBit();
            CanRun = bitstream.ReadBit();
            Cell = new CellGrid(bitstream.ReadInt(16)+min32k, bitstream.ReadInt(16)+min32k);
            LocationId = bitstream.ReadUInt32();
            MovementTypeFormID = bitstream.ReadUInt32();
            SequenceNumber = bitstream.ReadDynamicUIntReverseTerminated();
        }

        /// <summary>
        /// Sets CellSpace and Cell explicitly so a locally built component has a defined position
        /// before GetBytes reads them.
        /// </summary>
        public ActorMotionComponent()
        {
            CellSpace = Vector3.Zero;
            Cell = CellGrid.zero;
        }

        public void GetBytes(BitStream writer)
        {
            writer.WriteByte(NetworkHealthCounter);
            writer.WriteUInt32(Timestamp);
            // Bounds match the widths: 65535 = 2^16−1 for unsigned X and Y, and 524287 = 2^19−1
            // for the signed 20-bit Z.
            writer.WritePackedFloat(CellSpace.X, 15, 16, 0, 65535);
            writer.WritePackedFloat(CellSpace.Y, 15, 16, 0, 65535);
            writer.WritePackedFloat(CellSpace.Z, 7, 20, -524287, 524287);
            writer.WritePackedFloat(Rotation.X, 36, 9, -255, 255);
            writer.WritePackedFloat(Rotation.Y, 36, 9, -255, 255);
            writer.WritePackedFloat(Rotation.Z, 73, 10, -511, 511);
            writer.WriteUInt((uint) MovementState, 3);
            writer.WriteBit(IsMoving);
            writer.WriteBit(IsSprinting);
            writer.WriteBit(IsGraphSighted);
            writer.WriteBit(IsMeleelingInVats);
            writer.WriteBit(CanRun);
            writer.WriteInt(Cell.X - min32k, 16);
            writer.WriteInt(Cell.Y - min32k, 16);
            writer.WriteUInt32(LocationId);
            writer.WriteUInt32(MovementTypeFormID);
            writer.WriteDynamicUIntReverseTerminated(SequenceNumber);
        }

        public override string ToString()
        {
            return Logic.Common.ObjectToString.ToString(this);
        }
    }
}
