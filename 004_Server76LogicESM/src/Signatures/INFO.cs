/*
 * Parses a dialog-response record from an ESM stream. It fills record-level properties, a list of
 * responses and a list of conditions. A TRDA subrecord opens a new response, and the
 * response-level subrecords that follow write into it through the activeResponse field, so their
 * order in the file decides which response they belong to. The loop walks subrecords by index
 * because condition parsing receives the index by reference and can move it forward. Several
 * layouts vary with FormVersion.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Dialog response (INFO)
/// </summary>
public class INFO : TESForm
{
    /// <summary>
    /// The response most recently opened by TRDA. It has already been added to Responses, so later
    /// writes through this field show up in the list.
    /// </summary>
    private ResponsesStruct activeResponse;

    public VMAD Virtualmachineadapter { get; set; }
    public ResponseflagsStruct Responseflags { get; set; }
    public uint Topic { get; set; }
    public uint Previousinfo { get; set; }
    public uint Sharedinfo { get; set; }
    public uint Infogroup { get; set; }
    public string Overridefilename { get; set; }
    public List<ResponsesStruct> Responses { get; set; } = new List<ResponsesStruct>();
    /// <summary>
    /// Condition entries parsed by CTDA.TryParseOneCondition; only those it reports as parsed are
    /// added.
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
    public string Prompt { get; set; }
    public uint Speaker { get; set; }
    public uint Startscene { get; set; }
    public int Forcedalias { get; set; }
    public uint Audiooutputoverride { get; set; }
    public uint Greetdistance { get; set; }
    public InfoSetparentqueststageStruct Setparentqueststage { get; set; }
    public string Startscenephase { get; set; }
    /// <summary>
    /// Stays -1 when no INTV subrecord is present.
    /// </summary>
    public int Startscenephaseindex { get; set; } = -1;
    public int Challenge { get; set; }
    public uint Resetglobal { get; set; }
    public int Subtitlepriority { get; set; }

    public INFO() { }
    public INFO(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        var fields = GetFields();

        // Uses an index rather than foreach because the CTDA branch passes i by reference. The
        // field variable is taken before the switch, so Check below applies to the subrecord this
        // iteration started on.
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];

            switch (field.Signature)
            {
                // These are consumed with Skip and kept nowhere.
                case "NAM8":
                case "ALFT":
                case "NAM6":
                    field.Reader.Skip();
                    break;
                case "INTV":
                    // Read as unsigned 32 bits and cast to int.
                    Startscenephaseindex = (int)field.Reader.ReadUInt32();
                    break;

                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;

                case "VMAD":
                    Virtualmachineadapter = field.ReadVMAD();
                    break;

                case "ENAM":
                    // When FormVersion is non-negative, flags come from a 16-bit read. Then the
                    // 16-bit Divideby2730 value is read. From version 153 on, two more bytes are
                    // consumed and discarded.
                    Responseflags = new ResponseflagsStruct();
                    if (FormVersion >= 0)
                        Responseflags.Flags = field.Reader.ReadUInt16();
                    else if (FormVersion == 153)
                        Responseflags.Flags = field.Reader.ReadUInt32();

                    Responseflags.Divideby2730 = field.Reader.ReadUInt16();
                    if (FormVersion >= 153)
                        field.Reader.ReadBytes(2);
                    break;

                case "TPIC":
                    Topic = field.Reader.ReadUInt32();
                    break;

                case "PNAM":
                    Previousinfo = field.Reader.ReadUInt32();
                    break;

                case "DNAM":
                    Sharedinfo = field.Reader.ReadUInt32();
                    break;

                case "GNAM":
                    Infogroup = field.Reader.ReadUInt32();
                    break;

                case "IOVR":
                    Overridefilename = field.Reader.ReadNullTerminatedString();
                    break;

                case "TRDA":
                    // Each TRDA starts a new response and adds it to Responses right away; all
                    // later response-level subrecords target it.
                    activeResponse = new ResponsesStruct();
                    Responses.Add(activeResponse);
                    activeResponse.Responsedata = new ResponsedataStruct();

                    // Layout by version: version 100 reads emotion, 4 skipped bytes, response
                    // number, sound and interrupt (16 bytes). Version 120 reads emotion, number,
                    // sound, one skipped byte, interrupt and two aliases (20 bytes). Version 117
                    // reads all of these (24 bytes).
                    if (FormVersion >= 86)
                        activeResponse.Responsedata.Emotion = field.Reader.ReadUInt32();
                    if (FormVersion <= 119)
                        field.Reader.ReadBytes(4);

                    activeResponse.Responsedata.Responsenumber = field.Reader.ReadByte();
                    activeResponse.Responsedata.Soundfile = field.Reader.ReadUInt32();
                    // One byte between the sound file and the interrupt percentage is read and
                    // discarded.
                    field.Reader.ReadBytes(1);
                    // Stored on the response itself, not on Responsedata.
                    activeResponse.Interruptpercentage = field.Reader.ReadUInt16();

                    if (FormVersion >= 116)
                        activeResponse.Responsedata.Cameratargetalias = field.Reader.ReadInt32();
                    if (FormVersion >= 116)
                        activeResponse.Responsedata.Cameralocationalias = field.Reader.ReadInt32();
                    break;

                case "BNAM":
                    // BNAM through SRAF write into activeResponse and assume a TRDA came before
                    // them in this record.
                    activeResponse.Comment = field.ReadDisplayString();
                    break;

                case "NAM1":
                    activeResponse.Responsetext = field.ReadDisplayString();
                    break;

                case "NAM2":
                    activeResponse.Scriptnotes = field.Reader.ReadNullTerminatedString();
                    break;

                case "NAM3":
                    activeResponse.Edits = field.Reader.ReadNullTerminatedString();
                    break;

                case "NAM4":
                    activeResponse.Alternateliptext = field.Reader.ReadNullTerminatedString();
                    break;

                case "SNAM":
                    activeResponse.Speakeridleanim = field.Reader.ReadUInt32();
                    break;

                case "LNAM":
                    activeResponse.Listeneridleanim = field.Reader.ReadUInt32();
                    break;

                case "TNAM":
                    // Overwrites the interrupt percentage TRDA set on the same response; the last
                    // value read wins.
                    activeResponse.Interruptpercentage = field.Reader.ReadUInt16();
                    break;

                case "SRAF":
                    activeResponse.Camerapath = field.Reader.ReadUInt32();
                    break;

                case "CTDA":
                    // TryParseOneCondition gets the whole list and the index by reference, so one
                    // condition can span several subrecords.
                    if (CTDA.TryParseOneCondition(fields, ref i, out var condition))
                        Conditions.Add(condition);
                    break;

                case "RNAM":
                    Prompt = field.ReadDisplayString();
                    break;

                case "ANAM":
                    Speaker = field.Reader.ReadUInt32();
                    break;

                case "TSCE":
                    Startscene = field.Reader.ReadUInt32();
                    break;

                case "ALFA":
                    Forcedalias = field.Reader.ReadInt32();
                    break;

                case "ONAM":
                    Audiooutputoverride = field.Reader.ReadUInt32();
                    break;

                case "GREE":
                    Greetdistance = field.Reader.ReadUInt32();
                    break;

                case "TIQS":
                    Setparentqueststage = new InfoSetparentqueststageStruct
                    {
                        Onstart = field.Reader.ReadInt16(),
                        Oncompletion = field.Reader.ReadInt16()
                    };
                    break;

                case "NAM0":
                    Startscenephase = field.Reader.ReadNullTerminatedString();
                    break;

                case "INCC":
                    Challenge = field.Reader.ReadInt32();
                    break;

                case "MODQ":
                    Resetglobal = field.Reader.ReadUInt32();
                    break;

                case "INAM":
                    Subtitlepriority = field.Reader.ReadInt32();
                    break;

                // Accepted without reading anything and without a missing-field report; Check
                // still runs on them.
                case "TRAE":
                case "NAM9":
                case "WZMD":
                    break;
                default:
                    // Unhandled signatures are reported, then their full Length is read so the
                    // payload is consumed.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }

            field.Check();
        }
    }

    #region Nested Types

    /// <summary>
    /// Flags is 32 bits wide, so either the 16-bit or the 32-bit read in Load fits.
    /// </summary>
    public class ResponseflagsStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Flags { get; set; }
        public ushort Divideby2730 { get; set; }
    }

    /// <summary>
    /// Filled from TRDA; the camera aliases are only read from FormVersion 116.
    /// </summary>
    public class ResponsedataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Emotion { get; set; }
        public byte Responsenumber { get; set; }
        public uint Soundfile { get; set; }
        public ushort Interruptpercentage { get; set; }
        public int Cameratargetalias { get; set; }
        public int Cameralocationalias { get; set; }
    }

    /// <summary>
    /// One spoken response: TRDA data plus the text, notes, animation and camera subrecords that
    /// follow it.
    /// </summary>
    public class ResponsesStruct
    {
        [Key]
        public uint FormID { get; set; }
        public ResponsedataStruct Responsedata { get; set; }
        public string Comment { get; set; }
        public string Responsetext { get; set; }
        public string Scriptnotes { get; set; }
        public string Edits { get; set; }
        public string Alternateliptext { get; set; }
        public uint Speakeridleanim { get; set; }
        public uint Listeneridleanim { get; set; }
        public ushort Interruptpercentage { get; set; }
        public uint Camerapath { get; set; }
    }

    /// <summary>
    /// Filled from TIQS as two signed 16-bit values, start before completion.
    /// </summary>
    public class InfoSetparentqueststageStruct
    {
        [Key]
        public uint FormID { get; set; }
        public short Onstart { get; set; }
        public short Oncompletion { get; set; }
    }

    #endregion
}
