/*
 * Parses a legendary mod group record. Load walks the subfields from GetFields in order and routes
 * each one by signature. Scalar subfields overwrite their property, and model tags go to the MODL
 * group. BNAM, CNAM and DNAM each rebuild a list of fixed-size LegendarymodStruct entries, reading
 * up to the subfield's end offset. These three lists start null and stay null when their subfield
 * is absent. Unknown signatures are reported and skipped, and Check runs after every subfield.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using System.Runtime.CompilerServices;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// LEGENDARY_MOD_GROUP
/// Fallout 76 Legendary Mod Group
/// </summary>
public class LGDI : TESForm
{
    /// <summary>
    /// End offset for the current BNAM, CNAM or DNAM loop. It is recomputed at the start of each of
    /// those cases, so they never use a stale value.
    /// </summary>
    private long endpos;

    public LGDI ()
    {
    }

    public LGDI (string signature, BinaryReader reader, long baseOffset) : base (signature, reader, baseOffset)
    {
    }

    public uint Previewtransform { get; set; }

    public ColorStruct? Color { get; set; }

    public float Enlightenscale { get; set; }

    public string? Name { get; set; }

    public uint Virtualcurrency { get; set; }

    public uint Scripcost { get; set; }

    public uint Applicableitemlist { get; set; }

    /// <summary>
    /// Null until a BNAM subfield arrives, because this property has no initializer.
    /// </summary>
    public List<LegendarymodStruct> Legendarymods { get; set; }

    /// <summary>
    /// Null until CNAM arrives. It shares the struct type with BNAM but fills Starslot,
    /// Themodatposxinlegendarymods and Keyword instead of Legendarymodifier.
    /// </summary>
    public List<LegendarymodStruct> Includefilters { get; set; }

    public List<LegendarymodStruct> Excludefilters { get; set; }

    public uint Legendarytemplatelist { get; set; }

    public ObjectboundsStruct? Objectbounds { get; set; }

    public MODL Modelgroup { get; set; } = new ();

    public override void Load ()
    {
        foreach (var subfield in GetFields ()) {
            switch (subfield.Signature) {
                case "EDID":
                    {
                        EditorId = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "OBND":
                    {
                        Objectbounds = subfield.ReadObjectBounds ();
                        break;
                    }
                case "PTRN":
                    {
                        Previewtransform = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                // Cases are tried in textual order, so a signature listed in MODL.Tags is taken by
                // the model group before the constant cases below it. The group also receives the
                // signature and this record.
                case string subFieldSignature when MODL.Tags.Contains (subFieldSignature):
                    {
                        Modelgroup.Load (subfield.Reader, subfield.Signature, this);
                        break;
                    }
                case "ENLT":
                    {
                        Color = subfield.ReadColor ();
                        break;
                    }
                case "ENLS":
                    {
                        Enlightenscale = subfield.Reader.ReadSingle ();
                        break;
                    }
                case "FULL":
                    {
                        Name = subfield.ReadDisplayString ();
                        break;
                    }
                case "VCRY":
                    {
                        Virtualcurrency = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                // In this record DATA is a single 4-byte value, stored as Scripcost.
                case "DATA":
                    {
                        Scripcost = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "ANAM":
                    {
                        Applicableitemlist = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "BNAM":
                    {
                        // Each BNAM entry is 8 bytes: a signed star slot, then a modifier ID. A
                        // 24-byte payload yields three entries, and a new list replaces any from
                        // an earlier BNAM.
                        Legendarymods = new List<LegendarymodStruct> ();
                        endpos = subfield.Reader.BaseStream.Position + subfield.Length;
                        while (subfield.Reader.BaseStream.Position < endpos) {
                            var svalue = new LegendarymodStruct ();
                            svalue.Starslot = subfield.Reader.ReadInt32 ();
                            svalue.Legendarymodifier = subfield.Reader.ReadUInt32 ();
                            Legendarymods.Add (svalue);
                        }
                        break;
                    }
                case "CNAM":
                    {
                        // Each CNAM entry is 12 bytes: star slot, position value, keyword ID.
                        // Legendarymodifier stays 0, and a 36-byte payload gives three filters.
                        Includefilters = new List<LegendarymodStruct> ();
                        endpos = subfield.Reader.BaseStream.Position + subfield.Length;
                        while (subfield.Reader.BaseStream.Position < endpos) {
                            var svalue = new LegendarymodStruct ();
                            svalue.Starslot = subfield.Reader.ReadInt32 ();
                            svalue.Themodatposxinlegendarymods = subfield.Reader.ReadUInt32 ();
                            svalue.Keyword = subfield.Reader.ReadUInt32 ();
                            Includefilters.Add (svalue);
                        }
                        break;
                    }
                case "DNAM":
                    {
                        // DNAM uses the same 12-byte layout as CNAM but fills the exclude list.
                        Excludefilters = new List<LegendarymodStruct> ();
                        endpos = subfield.Reader.BaseStream.Position + subfield.Length;
                        while (subfield.Reader.BaseStream.Position < endpos) {
                            var svalue = new LegendarymodStruct ();
                            svalue.Starslot = subfield.Reader.ReadInt32 ();
                            svalue.Themodatposxinlegendarymods = subfield.Reader.ReadUInt32 ();
                            svalue.Keyword = subfield.Reader.ReadUInt32 ();
                            Excludefilters.Add (svalue);
                        }
                        break;
                    }
                case "ENAM":
                    {
                        Legendarytemplatelist = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                default:
                    {
                        // The unknown subfield is reported, then skipped by reading exactly Length
                        // bytes.
                        ESMImporter.ReportMissingField (subfield.Signature, Signature);
                        subfield.Reader.ReadBytes (subfield.Length);
                        break;
                    }
            }
            subfield.Check ();
        }
    }

    /// <summary>BNAM, CNAM, DNAM</summary>
    public class LegendarymodStruct
    {
        /// <summary>
        /// Key attribute only. Load leaves it 0.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Read as a signed 32-bit value in all three layouts.
        /// </summary>
        public int Starslot { get; set; }

        /// <summary>BNAM</summary>
        public uint Legendarymodifier { get; set; }

        /// <summary>CNAM, DNAM</summary>
        public uint Themodatposxinlegendarymods { get; set; }

        /// <summary>CNAM, DNAM</summary>
        public uint Keyword { get; set; }
    }
}
