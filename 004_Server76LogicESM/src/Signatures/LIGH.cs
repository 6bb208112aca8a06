/*
 * Parses a light record into the properties below. Load walks the subfield list by index, not
 * foreach, because the destructible handler gets the list and the index by ref and can move the
 * index forward over the subfields that follow. The loop's x++ then continues from wherever that
 * index was left. Model and destructible signatures are matched through tag-set guards. DATA is a
 * fixed layout that fills LighDataStruct, including nested color and flicker objects.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using System.Runtime.CompilerServices;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// LIGHT
/// Fallout 76 LIGH
/// </summary>
public class LIGH : TESForm
{
    /// <summary>
    /// Casts FormFlags again on every read, so it always reflects the current FormFlags.
    /// </summary>
    public LIGHFlags LighFlags => (LIGHFlags)FormFlags;

    public LIGH ()
    {
    }

    public LIGH (string signature, BinaryReader reader, long baseOffset) : base (signature, reader, baseOffset)
    {
    }

    public VMAD? Virtualmachineadapter { get; set; }

    public MODL Modelgroup { get; set; } = new ();

    public KSIZ Keywordslist { get; set; } = new ();

    public DEST Destructible { get; set; } = new ();

    public ObjectboundsStruct? Objectbounds { get; set; }

    public OPDSStruct? Objectplacementdefaults { get; set; }

    public uint Previewtransform { get; set; }

    public uint Snaptemplate { get; set; }

    /// <summary>
    /// Null until a PRPS subfield arrives. Each PRPS replaces the list.
    /// </summary>
    public List<ActorCurveStruct>? Properties { get; set; }

    public string? Name { get; set; }

    public string? Inventoryimage { get; set; }

    public string? Messageicon { get; set; }

    public uint Virtualcurrency { get; set; }

    public LighDataStruct? Data { get; set; }

    public float Lils { get; set; }

    public string? Gobo { get; set; }

    public uint Lens { get; set; }

    public uint Godrays { get; set; }

    public uint Sound { get; set; }

    public override void Load ()
    {
        var fields = GetFields ();
        // Uses an index so DEST.Load can change x through its ref parameter.
        for (int x = 0; x < fields.Count; x++) {
            var subfield = fields[x];
            switch (subfield.Signature) {
                case "EDID":
                    {
                        EditorId = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "KSIZ":
                case "KWDA":
                    {
                        Keywordslist.Load (subfield.Reader, subfield.Signature, this);
                        break;
                    }
                case "VMAD":
                    {
                        Virtualmachineadapter = subfield.ReadVMAD ();
                        break;
                    }
                // Pattern cases are tried in textual order, so a signature in both MODL.Tags and
                // DEST.Tags goes to the model group.
                case string subfieldSignature when MODL.Tags.Contains (subfieldSignature):
                    {
                        Modelgroup.Load (subfield.Reader, subfield.Signature, this);
                        break;
                    }
                case string subfieldSignature when DEST.Tags.Contains (subfieldSignature):
                    {
                        // Receives the whole list and ref x so it can read the subfields that
                        // follow. Check below still runs on the subfield this pass started with.
                        Destructible.Load (subfield.Reader, subfield.Signature, this, fields, ref x);
                        break;
                    }
                case "OBND":
                    {
                        Objectbounds = subfield.ReadObjectBounds ();
                        break;
                    }
                case "OPDS":
                    {
                        Objectplacementdefaults = new OPDSStruct (subfield.Reader);
                        break;
                    }
                case "PTRN":
                    {
                        Previewtransform = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "SNTP":
                    {
                        Snaptemplate = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "PRPS":
                    {
                        Properties = new List<ActorCurveStruct> ();
                        // Local end offset: current position plus payload length. Entries are 12
                        // bytes, so a 36-byte payload gives three.
                        var endpos = subfield.Reader.BaseStream.Position + subfield.Length;
                        while (subfield.Reader.BaseStream.Position < endpos) {
                            var svalue = new ActorCurveStruct ();
                            svalue.Actorvalue = subfield.Reader.ReadUInt32 ();
                            svalue.Value = subfield.Reader.ReadSingle ();
                            svalue.Curvetable = subfield.Reader.ReadUInt32 ();
                            Properties.Add (svalue);
                        }
                        break;
                    }
                case "FULL":
                    {
                        Name = subfield.ReadDisplayString ();
                        break;
                    }
                case "ICON":
                    {
                        Inventoryimage = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "MICO":
                    {
                        Messageicon = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "VCRY":
                    {
                        Virtualcurrency = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "DATA":
                    {
                        // DATA is read as a fixed 64-byte sequence: time, radius, four color bytes
                        // in RGBA order, flags, falloff exponent, FOV, near clip, three flicker
                        // floats, constant, scalar, exponent, near god rays, value, weight.
                        // Changing the order of any read shifts every later field.
                        Data = new LighDataStruct ();
                        Data.Time = subfield.Reader.ReadInt32 ();
                        Data.Radius = subfield.Reader.ReadUInt32 ();
                        Data.Color = new ColorStruct ();
                        Data.Color.Red = subfield.Reader.ReadByte ();
                        Data.Color.Green = subfield.Reader.ReadByte ();
                        Data.Color.Blue = subfield.Reader.ReadByte ();
                        Data.Color.Alpha = subfield.Reader.ReadByte ();
                        Data.Flags = subfield.Reader.ReadUInt32 ();
                        Data.Falloffexponent = subfield.Reader.ReadSingle ();
                        Data.Fov = subfield.Reader.ReadSingle ();
                        Data.Nearclip = subfield.Reader.ReadSingle ();
                        // The flicker values are three consecutive floats placed in their own
                        // object.
                        Data.Flickereffect = new FlickereffectStruct ();
                        Data.Flickereffect.Period = subfield.Reader.ReadSingle ();
                        Data.Flickereffect.Intensityamp = subfield.Reader.ReadSingle ();
                        Data.Flickereffect.Movementamp = subfield.Reader.ReadSingle ();
                        Data.Constant = subfield.Reader.ReadSingle ();
                        Data.Scalar = subfield.Reader.ReadSingle ();
                        Data.Exponent = subfield.Reader.ReadSingle ();
                        Data.Godraysnear = subfield.Reader.ReadSingle ();
                        Data.Value = subfield.Reader.ReadUInt32 ();
                        Data.Weight = subfield.Reader.ReadSingle ();
                        break;
                    }
                case "LILS":
                    {
                        Lils = subfield.Reader.ReadSingle ();
                        break;
                    }
                case "NAM0":
                    {
                        Gobo = subfield.Reader.ReadNullTerminatedString ();
                        break;
                    }
                case "LNAM":
                    {
                        Lens = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "WGDR":
                    {
                        Godrays = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                case "SNAM":
                    {
                        Sound = subfield.Reader.ReadUInt32 ();
                        break;
                    }
                default:
                    {
                        ESMImporter.ReportMissingField (subfield.Signature, Signature);
                        // Reports the unknown signature, then consumes exactly Length bytes.
                        subfield.Reader.ReadBytes (subfield.Length);
                        break;
                    }
            }
            subfield.Check ();
        }
    }

    /// <summary>
    /// Filled only from DATA, by three consecutive floats.
    /// </summary>
    public class FlickereffectStruct
    {
        [Key]
        public uint FormID { get; set; }

        public float Period { get; set; }

        public float Intensityamp { get; set; }

        public float Movementamp { get; set; }
    }

    /// <summary>
    /// Members follow the order of the DATA reads. Load never sets FormID.
    /// </summary>
    public class LighDataStruct
    {
        [Key]
        public uint FormID { get; set; }

        public int Time { get; set; }

        public uint Radius { get; set; }

        public ColorStruct? Color { get; set; }

        public uint Flags { get; set; }

        public float Falloffexponent { get; set; }

        public float Fov { get; set; }

        public float Nearclip { get; set; }

        public FlickereffectStruct? Flickereffect { get; set; }

        public float Constant { get; set; }

        public float Scalar { get; set; }

        public float Exponent { get; set; }

        public float Godraysnear { get; set; }

        public uint Value { get; set; }

        public float Weight { get; set; }
    }
}
