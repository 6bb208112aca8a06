/*
 * Reads a snap node form: bounds, model data, keywords, the adjacent snap node reference and a
 * snap angle. Keywords and model data are gathered across several subrecords into instances
 * created up front, while the remaining fields take the value of the subrecord read. Signatures
 * not handled here and not in MODL.Tags are reported and skipped.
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
    using Server76.Logic.ESM.ESMProcessor;
    using static Signatures.STAT;

    /// <summary>
    /// Snap
    /// </summary>
    public class STND : ESMProcessor.TESForm
    {
        public STND()
        {
        }

        public STND(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        public ObjectboundsStruct Objectbounds {get; set;}

        /// <summary>
        /// Created up front so that every model subrecord feeds the same instance; the same holds
        /// for Keywordslist.
        /// </summary>
        public MODL Modelgroup { get; set; } = new MODL();

        public KSIZ Keywordslist {get; set;} = new KSIZ();

        public uint Adjacentsnapnode {get; set;}

        public float Snapangle {get; set;}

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
                    case "OBND":
                    {
                        Objectbounds = subrecord.ReadObjectBounds();
                        break;
                    }
                    // Count and array come as separate subrecords and share one Load, which is
                    // told which one it has by the signature.
                    case "KSIZ":
                    {
                        Keywordslist.Load(subrecord.Reader, subrecord.Signature, this);
                        break;
                    }
                    case "KWDA":
                    {
                        Keywordslist.Load(subrecord.Reader, subrecord.Signature, this);
                        break;
                    }
                    case "NNAM":
                    {
                        Adjacentsnapnode = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "FLTV":
                    {
                        Snapangle = subrecord.Reader.ReadSingle();
                        break;
                    }
                    default:
                    {
                        // Model subrecords are recognised by tag set here, after the named cases
                        // have had their turn.
                        if (MODL.Tags.Contains(subrecord.Signature))
                        {
                            Modelgroup.Load(subrecord.Reader, subrecord.Signature, this);
                        }
                        else
                        {
                            ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                            subrecord.Reader.ReadBytes(subrecord.Length);
                        }
                        break;
                    }
                }
                // Runs after every subrecord, whichever branch read it.
                subrecord.Check();
            }
        }
    }
}
