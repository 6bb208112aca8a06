/*
 * Reads a loadscreen record into typed properties by walking its subfields in order and
 * dispatching on each four-character signature. Load gets the field list from the base form
 * through GetFields. It writes each recognised payload into a property or a nested struct, and
 * appends parsed conditions to Conditions. Unrecognised signatures are reported to ESMImporter and
 * their bytes consumed, and every field, whatever its branch, then goes through Check.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Loadscreen
/// </summary>
public class LSCR : TESForm
{
    /// <summary>
    /// Structure representing the position of a loadscreen.
    /// </summary>
    public class PositionStruct
    {
        /// <summary>
        /// Key marks FormID as the key member for DataAnnotations consumers; Load never assigns it,
        /// so on a parsed record it stays 0.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Position Minimum
        /// </summary>
        public short Min { get; set; }

        /// <summary>
        /// Position Maximum
        /// </summary>
        public short Max { get; set; }
    }

    /// <summary>
    /// Structure representing the zoom of a loadscreen.
    /// </summary>
    public class ZoomStruct
    {
        /// <summary>
        /// Same key rule as PositionStruct; Load never sets FormID here either.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Zoom Minimum
        /// </summary>
        public float Min { get; set; }

        /// <summary>
        /// Zoom Maximum
        /// </summary>
        public float Max { get; set; }
    }

    /// <summary>
    /// Description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Conditions
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];

    /// <summary>
    /// Background Image
    /// </summary>
    public string Backgroundimage { get; set; }

    /// <summary>
    /// Loadscreen NIF
    /// </summary>
    public uint Loadscreennif { get; set; }

    /// <summary>
    /// Transform
    /// </summary>
    public uint Transform { get; set; }

    /// <summary>
    /// Rotation
    /// </summary>
    public PositionStruct Rotation { get; set; }

    /// <summary>
    /// Zoom
    /// </summary>
    public ZoomStruct Zoom { get; set; }

    /// <summary>
    /// Camera Path
    /// </summary>
    public string Camerapath { get; set; }

    /// <summary>
    /// Text
    /// </summary>
    public string Loadscreentext { get; set; }


    public LSCR()
    {
    }

    /// <summary>
    /// Hands signature, reader and offset to TESForm; nothing in this class reads the stream until
    /// Load runs.
    /// </summary>
    public LSCR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        List<FieldData> subSignatures = GetFields();

        // An index loop rather than foreach, because CTDA parsing takes i by ref and may move it
        // forward.
        for (int i = 0; i < subSignatures.Count; i++)
        {
            FieldData subSignature = subSignatures[i];
            switch (subSignature.Signature)
            {
                case "PNAM":
                    // The PNAM payload is discarded through Skip and never stored.
                    subSignature.Reader.Skip(); //*Unknown
                    break;
                case "EDID":
                    EditorId = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "DESC":
                    Description = subSignature.ReadDisplayString();
                    break;
                case "CTDA":
                    // When parsing fails, no condition is added, but the field still reaches Check
                    // below.
                    if (!CTDA.TryParseOneCondition(subSignatures, ref i, out CTDA.ConditionsStruct condition))
                    {
                        break;
                    }

                    Conditions.Add(condition);
                    break;
                case "BNAM":
                    Backgroundimage = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "NNAM":
                    Loadscreennif = subSignature.Reader.ReadUInt32();
                    break;
                case "TNAM":
                    Transform = subSignature.Reader.ReadUInt32();
                    break;
                case "ONAM":
                    // ONAM holds two Int16 values, read Min first and then Max, four bytes in all;
                    // a repeated ONAM replaces the earlier struct.
                    Rotation = new PositionStruct();
                    Rotation.Min = subSignature.Reader.ReadInt16();
                    Rotation.Max = subSignature.Reader.ReadInt16();
                    break;
                case "ZNAM":
                    // ZNAM holds two Single values in Min, Max order, eight bytes in all; a
                    // repeated ZNAM replaces the earlier struct.
                    Zoom = new ZoomStruct();
                    Zoom.Min = subSignature.Reader.ReadSingle();
                    Zoom.Max = subSignature.Reader.ReadSingle();
                    break;
                case "MOD2":
                    Camerapath = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "LSST":
                    Loadscreentext = subSignature.ReadDisplayString();
                    break;
                default:
                    // Unknown signatures are logged against this record's signature, then Length
                    // bytes are read so the payload is consumed.
                    ESMImporter.ReportMissingField(subSignature.Signature, Signature);
                    subSignature.Reader.ReadBytes(subSignature.Length);
                    break;
            }

            // Runs after every branch, including the skipped and unknown paths.
            subSignature.Check();
        }
    }
}
