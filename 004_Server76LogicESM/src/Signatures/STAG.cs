/*
 * Reads an animation sound tag set: editor id, a 64-bit flag value and a sound/action pair, with
 * unknown subrecords reported and skipped.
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

    /// <summary>
    /// Animation Sound Tag Set
    /// </summary>
    public class STAG : ESMProcessor.TESForm
    {
        public STAG()
        {
        }

        public STAG(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        /// <summary>
        /// Pairs a sound form id with the action name from TNAM; FormID is not set by Load.
        /// </summary>
        public class StagSoundsStruct
        {
            [Key]
            public uint FormID { get; set; }

            public uint Sound {get; set;}

            public string Action {get; set;}
        }

        public ATXFLAG Atxflags {get; set;}

        public StagSoundsStruct Sounds {get; set;}

        public override void Load()
        {
            var subrecords = GetFields();
            // A plain foreach suffices because no branch consumes more than its own subrecord.
            foreach (var subrecord in subrecords)
            {
                switch (subrecord.Signature)
                {
                    case "EDID":
                    {
                        EditorId = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    case "XALG":
                    {
                        // Reads a fixed 8 bytes and casts them straight to ATXFLAG, without
                        // looking at the subrecord length.
                        Atxflags = (ATXFLAG)subrecord.Reader.ReadUInt64();
                        break;
                    }
                    case "TNAM":
                    {
                        // Sound id first, then the null-terminated action text; each TNAM builds a
                        // new instance, so only the last one read stays in Sounds.
                        Sounds = new StagSoundsStruct();
                        Sounds.Sound = subrecord.Reader.ReadUInt32();
                        Sounds.Action = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    default:
                    {
                        ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                        subrecord.Reader.ReadBytes(subrecord.Length);
                        break;
                    }
                }
                subrecord.Check();
            }
        }
    }
}
