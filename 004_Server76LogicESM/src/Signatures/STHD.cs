/*
 * Parses one STHD record from an ESM file into an editor ID, two 32-bit values and a list of stage
 * entries. Load walks the subrecords returned by the base class's GetFields and reads each known
 * signature into a property. Unknown signatures are reported and skipped, and every subrecord then
 * goes through Check. How many bytes each stage entry takes depends on the record's FormVersion.
 */
namespace Server76.Logic.ESM.Signatures
{
    using Common;
    using ESM;
    using Newtonsoft.Json;
    using Server76.Logic.ESM;
    using Services.ServiceClasses;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection.Metadata;
    using Server76.Common;

    public class STHD : ESMProcessor.TESForm
    {
        public STHD()
        {
        }

        public STHD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        /// <summary>
        /// Holds one NAM0 entry; Load fills every property except FormID.
        /// </summary>
        public class StageStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Unknownfloat {get; set;}
            
            public uint Message {get; set;}

            public uint Secondarymessage {get; set;}

            public uint Global {get; set;}
        }

        public uint Spellitem {get; set;}

        public uint Spellmagiceffect {get; set;}

        public List<StageStruct> Stages {get; set;}

        public override void Load()
        {
            var subrecords = GetFields();
            foreach (var subrecord in subrecords)
            {
                switch (subrecord.Signature)
                {
                    case "EDID":
                    {
                        EditorId = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    case "SPIT":
                    {
                        Spellitem = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "SPLO":
                    {
                        Spellmagiceffect = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "NAM0":
                    {
                        // The list is replaced rather than appended to, so if a record has several
                        // NAM0 subrecords, only the last one's stages remain.
                        Stages = [];
                        // The loop reads whole entries until the stream reaches this absolute
                        // position. An entry is 8 bytes below version 160, 12 bytes from 160 to
                        // 164, and 16 bytes from 165 on; for example, a 48-byte NAM0 at version
                        // 165 yields three stages.
                        var end = subrecord.Reader.BaseStream.Position + subrecord.Length;

                        while (subrecord.Reader.BaseStream.Position < end)
                        {
                            var stage = new StageStruct();
                            stage.Unknownfloat = subrecord.Reader.ReadSingle();
                            stage.Message = subrecord.Reader.ReadUInt32();
                            // Fields missing for older versions stay 0; when both are present, the
                            // secondary message comes before the global.
                            if (FormVersion >= 165)
                            {
                                stage.Secondarymessage = subrecord.Reader.ReadUInt32();
                            }
                            if (FormVersion >= 160)
                            {
                                stage.Global = subrecord.Reader.ReadUInt32();
                            }
                            Stages.Add(stage);
                        }
                        break;
                    }
                    default:
                    {
                        ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                        // The payload is read and discarded so the reader ends past this subrecord
                        // before Check.
                        subrecord.Reader.ReadBytes(subrecord.Length);
                        break;
                    }
                }
                subrecord.Check();
            }
        }
    }
}
