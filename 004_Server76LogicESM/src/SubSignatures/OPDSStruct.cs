using System.IO;

namespace Server76.Logic.ESM.SubSignatures
{
    /// <summary>
    /// A fixed 44-byte block of 4 flag bytes followed by 10 floats.
    /// </summary>
    public class OPDSStruct
    {
        public byte FlagsA { get; set; } //Bit1: Loop Size, Bit2: Snap to Navmesh, Bit3: Two paths forward, Bit4: Path Inverse, Bit5: One path forward, Bit6: Snap Start, Bit7: Snap End
        public byte FlagsB { get; set; } //Bit1: Up Transition, Bit2: Down Transition
        public byte FlagsC { get; set; } //Bit1: Dead End
        public byte FlagsD { get; set; }

        public float Sink { get; set; }
        public float SinkVar { get; set; }

        public float Scale { get; set; }
        public float ScaleVar { get; set; }

        public float AngleX { get; set; }
        public float AngleXVar { get; set; }
        public float AngleY { get; set; }
        public float AngleYVar { get; set; }
        public float AngleZ { get; set; }
        public float AngleZVar { get; set; }

        /// <summary>
        /// Leaves every field at zero.
        /// </summary>
        public OPDSStruct() { }

        /// <summary>
        /// Reads all 44 bytes in property order, so field order must match the stream.
        /// </summary>
        public OPDSStruct(BinaryReader reader)
        {
            FlagsA = reader.ReadByte();
            FlagsB = reader.ReadByte();
            FlagsC = reader.ReadByte();
            FlagsD = reader.ReadByte();
            Sink = reader.ReadSingle();
            SinkVar = reader.ReadSingle();
            Scale = reader.ReadSingle();
            ScaleVar = reader.ReadSingle();
            AngleX = reader.ReadSingle();
            AngleXVar = reader.ReadSingle();
            AngleY = reader.ReadSingle();
            AngleYVar = reader.ReadSingle();
            AngleZ = reader.ReadSingle();
            AngleZVar = reader.ReadSingle();
        }
    }
}
