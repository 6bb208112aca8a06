/*
 * Parses a MOVT record. A name, a movement-speed block and two single floats are read from their
 * subrecords. The SPED block has a layout chosen by FormVersion: exactly 28, exactly 60, 104 or
 * higher, or any other value. Every rotation value is multiplied by 57.29578, which is 180/π, so
 * angles are stored in degrees, while the four directional speeds are kept as read.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
    public class MOVT : TESForm
    {
        /// <summary>
        /// Stays null when no MNAM subrecord is present.
        /// </summary>
        public string? Name { get; set; } // MNAM
        public Movementdatatruct Movementdata { get; set; } // SPED
        public float Floatheight { get; set; } // JNAM
        public float Flightanglegain { get; set; } // LNAM

        /// <summary>
        /// Reused for every direction and rotation axis. Standing and Sprint are set only by the
        /// layout for version 104 or higher, and otherwise stay 0.
        /// </summary>
        public class LeftStruct
        {
            [Key]
            public uint FormID { get; set; }
            public float Walk { get; set; }
            public float Run { get; set; }
            public float Standing { get; internal set; }
            public float Sprint { get; internal set; }
        }

        /// <summary>
        /// Which members get set depends on the form version. Version 28 sets Pitchrollyaw and
        /// Unknown, and version 60 sets Pitch, Roll, Yaw and all three Unknown values. Version 104
        /// or higher sets Pitch, Roll and Yaw with four speeds each. Any other version sets only
        /// Left, Right, Forward and Back, and every member not set stays null or 0.
        /// </summary>
        public class Movementdatatruct
        {
            [Key]
            public uint FormID { get; set; }
            public LeftStruct Left { get; set; }
            public LeftStruct Right { get; set; }
            public LeftStruct Forward { get; set; }
            public LeftStruct Back { get; set; }
            public LeftStruct Pitch { get; set; }
            public LeftStruct Roll { get; set; }
            public LeftStruct Yaw { get; set; }
            public float Unknown { get; set; }
            public float Unknown1 { get; set; }
            public float Unknown2 { get; set; }

            public LeftStruct Pitchrollyaw { get; internal set; }
        }

        public class LeftStruct1
        {
            [Key]
            public uint FormID { get; set; }
            public float Standing { get; set; }
            public float Walk { get; set; }
            public float Run { get; set; }
            public float Sprint { get; set; }
        }

        public MOVT()
        {
        }
        
        public MOVT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}
        
        /// <summary>
        /// A plain foreach is enough here because no group helper needs to move the loop index.
        /// </summary>
        public override void Load()
        {
            var fields = GetFields();

            foreach (var field in fields)
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "MNAM":
                        Name = field.Reader.ReadNullTerminatedString();
                        break;
                    case "SPED":
                        // Each SPED subrecord replaces any speed block read before it.
                        Movementdata = new Movementdatatruct();

                        // Version 28 reads 11 floats (44 bytes): four direction pairs, one shared
                        // rotation pair and one extra value.
                        if (FormVersion == 28)
                        {
                            Movementdata.Left = new LeftStruct();
                            Movementdata.Left.Walk = field.Reader.ReadSingle();
                            Movementdata.Left.Run = field.Reader.ReadSingle();

                            Movementdata.Right = new LeftStruct();
                            Movementdata.Right.Walk = field.Reader.ReadSingle();
                            Movementdata.Right.Run = field.Reader.ReadSingle();

                            Movementdata.Forward = new LeftStruct();
                            Movementdata.Forward.Walk = field.Reader.ReadSingle();
                            Movementdata.Forward.Run = field.Reader.ReadSingle();

                            Movementdata.Back = new LeftStruct();
                            Movementdata.Back.Walk = field.Reader.ReadSingle();
                            Movementdata.Back.Run = field.Reader.ReadSingle();

                            // One Walk/Run pair covers all rotation axes in this layout; each raw
                            // value times 57.29578 turns radians into degrees, so 1.0 becomes
                            // 57.29578 and 0.5 becomes about 28.65.
                            Movementdata.Pitchrollyaw = new LeftStruct();
                            Movementdata.Pitchrollyaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Pitchrollyaw.Run = field.Reader.ReadSingle() * 57.29578f;

                            // The trailing value is converted to degrees like the rotation pair.
                            Movementdata.Unknown = field.Reader.ReadSingle() * 57.29578f;
                        }
                        else if (FormVersion == 60)
                        {
                            // Version 60 reads 17 floats (68 bytes): four direction pairs,
                            // separate Pitch, Roll and Yaw pairs, and three trailing values.
                            Movementdata.Left = new LeftStruct();
                            Movementdata.Left.Walk = field.Reader.ReadSingle();
                            Movementdata.Left.Run = field.Reader.ReadSingle();

                            Movementdata.Right = new LeftStruct();
                            Movementdata.Right.Walk = field.Reader.ReadSingle();
                            Movementdata.Right.Run = field.Reader.ReadSingle();

                            Movementdata.Forward = new LeftStruct();
                            Movementdata.Forward.Walk = field.Reader.ReadSingle();
                            Movementdata.Forward.Run = field.Reader.ReadSingle();

                            Movementdata.Back = new LeftStruct();
                            Movementdata.Back.Walk = field.Reader.ReadSingle();
                            Movementdata.Back.Run = field.Reader.ReadSingle();

                            // Unlike version 28, each rotation axis here gets its own Walk/Run
                            // pair, all converted to degrees.
                            Movementdata.Pitch = new LeftStruct();
                            Movementdata.Pitch.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Pitch.Run = field.Reader.ReadSingle() * 57.29578f;

                            Movementdata.Roll = new LeftStruct();
                            Movementdata.Roll.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Roll.Run = field.Reader.ReadSingle() * 57.29578f;

                            Movementdata.Yaw = new LeftStruct();
                            Movementdata.Yaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Yaw.Run = field.Reader.ReadSingle() * 57.29578f;

                            // All three trailing values are converted to degrees as well.
                            Movementdata.Unknown = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Unknown1 = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Unknown2 = field.Reader.ReadSingle() * 57.29578f;
                        }
                        else if (FormVersion >= 104)
                        {
                            // Version 104 and above reads 28 floats (112 bytes): seven groups of
                            // Standing, Walk, Run and Sprint, with no trailing values.
                            Movementdata.Left = new LeftStruct();
                            Movementdata.Left.Standing = field.Reader.ReadSingle();
                            Movementdata.Left.Walk = field.Reader.ReadSingle();
                            Movementdata.Left.Run = field.Reader.ReadSingle();
                            Movementdata.Left.Sprint = field.Reader.ReadSingle();

                            Movementdata.Right = new LeftStruct();
                            Movementdata.Right.Standing = field.Reader.ReadSingle();
                            Movementdata.Right.Walk = field.Reader.ReadSingle();
                            Movementdata.Right.Run = field.Reader.ReadSingle();
                            Movementdata.Right.Sprint = field.Reader.ReadSingle();

                            Movementdata.Forward = new LeftStruct();
                            Movementdata.Forward.Standing = field.Reader.ReadSingle();
                            Movementdata.Forward.Walk = field.Reader.ReadSingle();
                            Movementdata.Forward.Run = field.Reader.ReadSingle();
                            Movementdata.Forward.Sprint = field.Reader.ReadSingle();

                            Movementdata.Back = new LeftStruct();
                            Movementdata.Back.Standing = field.Reader.ReadSingle();
                            Movementdata.Back.Walk = field.Reader.ReadSingle();
                            Movementdata.Back.Run = field.Reader.ReadSingle();
                            Movementdata.Back.Sprint = field.Reader.ReadSingle();

                            // The rotation groups use the same four-speed order as the directions,
                            // with every value converted to degrees.
                            Movementdata.Pitch = new LeftStruct();
                            Movementdata.Pitch.Standing = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Pitch.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Pitch.Run = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Pitch.Sprint = field.Reader.ReadSingle() * 57.29578f;

                            Movementdata.Roll = new LeftStruct();
                            Movementdata.Roll.Standing = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Roll.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Roll.Run = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Roll.Sprint = field.Reader.ReadSingle() * 57.29578f;

                            Movementdata.Yaw = new LeftStruct();
                            Movementdata.Yaw.Standing = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Yaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Yaw.Run = field.Reader.ReadSingle() * 57.29578f;
                            Movementdata.Yaw.Sprint = field.Reader.ReadSingle() * 57.29578f;
                        }
                        else
                        {
                            // Every other version, for example 40 or 100, reads only 8 floats (32
                            // bytes) of Walk/Run direction pairs and leaves all rotation members
                            // null.
                            Movementdata.Left = new LeftStruct();
                            Movementdata.Left.Walk = field.Reader.ReadSingle();
                            Movementdata.Left.Run = field.Reader.ReadSingle();

                            Movementdata.Right = new LeftStruct();
                            Movementdata.Right.Walk = field.Reader.ReadSingle();
                            Movementdata.Right.Run = field.Reader.ReadSingle();

                            Movementdata.Forward = new LeftStruct();
                            Movementdata.Forward.Walk = field.Reader.ReadSingle();
                            Movementdata.Forward.Run = field.Reader.ReadSingle();

                            Movementdata.Back = new LeftStruct();
                            Movementdata.Back.Walk = field.Reader.ReadSingle();
                            Movementdata.Back.Run = field.Reader.ReadSingle();
                        }
                        break;
                    case "JNAM":
                        Floatheight = field.Reader.ReadSingle();
                        break;
                    case "LNAM":
                        Flightanglegain = field.Reader.ReadSingle();
                        break;
                    default:
                        // Unknown subrecords are reported and their whole length is read off.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                // Runs after every subrecord whichever case handled it.
                field.Check();
            }
        }
    }
}
