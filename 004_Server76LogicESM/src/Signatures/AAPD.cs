/*
 * Decodes one AAPD record into a count and two sets of attach-point values. Load walks the fields
 * from GetFields in stored order. It routes the shared ANAM, BNAM, RADR and WTMX signatures by the
 * inAAAP flag. Fields that arrive after an AAAP marker fill Attachpoint, and fields that arrive
 * before it or after AAPS fill Connections. Because AAPS stores the count and clears the flag, the
 * field order in the record decides which struct each value lands in.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures;

public class AAPD : TESForm
{
    public ulong Count { get; set; }         //AAPS
    public AttachpointStruct Attachpoint { get; set; } = new AttachpointStruct();
    public AttachpointStruct Connections { get; set; } = new AttachpointStruct();

    /// <summary>
    /// Starts false, so any ANAM, BNAM, RADR or WTMX seen before the first AAAP goes to
    /// Connections.
    /// </summary>
    private bool inAAAP;

    public AAPD()
    {
        
    }
    public AAPD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }
    public override void Load()
    {
        foreach (var fieldData in GetFields())
        {
            switch (fieldData.Signature)
            {
                case "EDID":
                    EditorId = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "AAAP":
                    // Nothing is read from AAAP; it only switches the fields that follow to
                    // Attachpoint.
                    inAAAP = true;
                    break;
                case "ANAM":
                    if (inAAAP)
                        Attachpoint.Partone = fieldData.Reader.ReadNullTerminatedString();
                    else
                        Connections.Partone = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "BNAM":
                    if (inAAAP)
                        Attachpoint.Parttwo = fieldData.Reader.ReadNullTerminatedString();
                    else
                        Connections.Parttwo = fieldData.Reader.ReadNullTerminatedString();
                    break;
                case "RADR":
                    if (inAAAP)
                        Attachpoint.Unknownradr = fieldData.Reader.ReadSingle();
                    else
                        Connections.Unknownradr = fieldData.Reader.ReadSingle();
                    break;
                case "WTMX":
                    if (inAAAP)
                        Attachpoint.Unknownwtmx = fieldData.Reader.ReadSingle();
                    else
                        Connections.Unknownwtmx = fieldData.Reader.ReadSingle();
                    break;
                case "AAPS":
                    // Reads eight bytes as an unsigned 64-bit count, then sends any later ANAM,
                    // BNAM, RADR or WTMX back to Connections.
                    Count = fieldData.Reader.ReadUInt64();
                    inAAAP = false;
                    break;
                default:
                    // Unhandled signatures are reported against this record type, and their Length
                    // bytes are read so the field's data is consumed.
                    ESMImporter.ReportMissingField(fieldData.Signature, Signature);
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
            }
        }
    }

    public class AttachpointStruct
    {
        /// <summary>
        /// [Key] marks FormID as the identifying key for data-annotation-aware tooling; Load does
        /// not assign it.
        /// </summary>
        [Key]
        public uint FormID { get; set; }
        public string? Partone { get; set; }      //ANAM
        public string? Parttwo { get; set; }      //BNAM
        public float Unknownradr { get; set; }    //RADR
        public float Unknownwtmx { get; set; }    //WTMX
        
        public byte[] Startmarker { get; internal set; }
    }
}
