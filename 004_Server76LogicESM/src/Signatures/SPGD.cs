/*
 * Reads a shader particle geometry form: the editor id, a DATA block of particle motion, size,
 * subtexture and density values, and the particle texture path from MNAM. Each subrecord is
 * handled independently in a single pass, and any other signature is reported and its bytes
 * skipped so later subrecords stay aligned.
 */
namespace Server76.Logic.ESM.Signatures
{
    using Common;
    using ESM;
    using ESM.SubSignatures;
    using Newtonsoft.Json;
    using Server76.Logic.ESM;
    using Services.ServiceClasses;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection.Metadata;
    using Server76.Common;

    /// <summary>
    /// Shader Particle Geometry Data
    /// </summary>
    public class SPGD : ESMProcessor.TESForm
    {
        public SPGD()
        {
        }

        public SPGD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        /// <summary>
        /// Target of the DATA subrecord; FormID is not filled by Load.
        /// </summary>
        public class SpgdDataStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Gravityvelocity {get; set;}
            
            public float Rotationvelocity {get; set;}
            
            public float Particlesizex {get; set;}
            
            public float Centeroffsetmin {get; set;}
            
            public float Particlesizey {get; set;}
            
            public float Centeroffsetmax {get; set;}
            
            public float Initialrotation {get; set;}
            
            public uint Numsubtexturesx {get; set;}
            
            public uint Numsubtexturesy {get; set;}
            
            public int Type {get; set;}
            
            public uint Boxsize {get; set;}
            
            public float Particledensity {get; set;}
        }

        public SpgdDataStruct Data {get; set;}

        public string Particletexture {get; set;}

        public override void Load()
        {
            var subrecords = GetFields();
            // Indexed loop, though no branch here changes i.
            for (var i = 0; i < subrecords.Count; i++)
            {
                var subrecord = subrecords[i];
                switch (subrecord.Signature)
                {
                    case "EDID":
                    {
                        EditorId = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    // Each value is followed by a 4-byte gap that ReadBytes(4) discards, except
                    // that Particlesizex, the first Centeroffsetmin and Particlesizey are packed
                    // back to back and nothing follows Particledensity. Counting the reads, the
                    // block consumes 13 values and 10 gaps, 4 bytes each, for 92 bytes.
                    case "DATA":
                    {
                        // A new instance each time, so a later DATA replaces all earlier values.
                        Data = new SpgdDataStruct();
                        Data.Gravityvelocity = subrecord.Reader.ReadSingle();
                        subrecord.Reader.ReadBytes(4);
                        Data.Rotationvelocity = subrecord.Reader.ReadSingle();
                        subrecord.Reader.ReadBytes(4);
                        Data.Particlesizex = subrecord.Reader.ReadSingle();
                        Data.Centeroffsetmin = subrecord.Reader.ReadSingle();
                        Data.Particlesizey = subrecord.Reader.ReadSingle();
                        subrecord.Reader.ReadBytes(4);
                        Data.Centeroffsetmin = subrecord.Reader.ReadSingle();
                        subrecord.Reader.ReadBytes(4);
                        Data.Centeroffsetmax = subrecord.Reader.ReadSingle();
                        subrecord.Reader.ReadBytes(4);
                        Data.Initialrotation = subrecord.Reader.ReadSingle();
                        subrecord.Reader.ReadBytes(4);
                        // The two subtexture counts and Boxsize are read as unsigned, Type as
                        // signed, the rest as floats.
                        Data.Numsubtexturesx = subrecord.Reader.ReadUInt32();
                        subrecord.Reader.ReadBytes(4);
                        Data.Numsubtexturesy = subrecord.Reader.ReadUInt32();
                        subrecord.Reader.ReadBytes(4);
                        Data.Type = subrecord.Reader.ReadInt32();
                        subrecord.Reader.ReadBytes(4);
                        Data.Boxsize = subrecord.Reader.ReadUInt32();
                        subrecord.Reader.ReadBytes(4);
                        Data.Particledensity = subrecord.Reader.ReadSingle();
                        break;
                    }
                    case "MNAM":
                    {
                        Particletexture = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    default:
                    {
                        // Unknown signatures are reported against this form's signature and their
                        // full Length is read so the stream lines up with the next subrecord.
                        ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                        subrecord.Reader.ReadBytes(subrecord.Length);
                        break;
                    }
                }
                // Called after every branch, including the skip path.
                subrecord.Check();
            }
        }
    }
}
