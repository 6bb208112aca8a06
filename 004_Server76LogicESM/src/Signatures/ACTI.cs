/*
 * Turns one activator record's subrecords into typed properties. Load gets the subrecord list from
 * the TESForm base through GetFields and walks it by index, sending each entry by signature to a
 * primitive read, a reader helper on the field, or a shared sub-object (MODL, DEST, KSIZ, CTDA).
 * DEST.Load and CTDA.TryParseOneCondition receive the list and the index by reference, so they can
 * consume the subrecords that follow. Several layouts change with FormVersion, and unknown
 * signatures are reported to ESMImporter and their bytes consumed.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using System.Linq;
using Server76.Common;
using static Server76.Logic.ESM.Signatures.ADDN;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Activator record in ESM in namespace Server76.Logic.ESM.Signatures
/// </summary>
public class ACTI : TESForm
{
    /// <summary>
    /// No storage of its own: it reinterprets the record-level FormFlags as the flag enum shared by
    /// the ACTI, STAT, SCOL and TREE record types.
    /// </summary>
    public ACTI_STAT_SCOL_TREEFlags ActiFlags => (ACTI_STAT_SCOL_TREEFlags)FormFlags;
    public VMAD? Virtualmachineadapter { get; set; }            //VMAD
    public OPDSStruct? Objectplacementdefaults { get; set; }    //OPDS
    /// <summary>
    /// Modelgroup, Destructible, Keywordslist and Seasontags start non-null, so Load can add to
    /// them or load into them without null checks.
    /// </summary>
    public MODL Modelgroup { get; set; } = new MODL();          //MODL
    public uint Previewtransform { get; set; }                  //PTRN
    public uint Snaptemplate { get; set; }                      //SNTP
    public ATXFLAG Atxflags { get; set; }                       //XALG
    public List<string> Seasontags { get; set; } = new List<string>();  //FTAG
    public uint Animationsound { get; set; }                    //STCP
    public uint Defaultlayer { get; set; }                      //DEFL
    public DEST Destructible { get; set; } = new DEST();        //DEST
    public string? Name { get; set; }                           //FULL
    public DestructibleobjectfactionsStruct? Destructibleobjectfactions { get; set; }       //DOFA
    public KSIZ Keywordslist { get; set; } = new KSIZ();        //KSIZ
    public List<ActorCurveStruct>? Properties { get; set; }     //PRPS
    public uint Nativeterminal { get; set; }                    //NTRM
    public List<uint>? Forcedlocreftypes { get; set; }          //FTYP
    public ColorStruct? Markercolor { get; set; }               //PNAM
    public uint Loopingsound { get; set; }                      //SNAM
    public uint Soundactivation { get; set; }                   //VNAM
    public uint Watertype { get; set; }                         //WNAM
    public uint Quest { get; set; }                             //QSTI
    public string? Activatetextoverride { get; set; }           //ATTX
    public ushort Flags { get; set; }                           //FNAM
    public uint Lookatvalue { get; set; }                       //LAVT
    public uint Lookatmin { get; set; }                         //LAMN
    public uint Lookatmax { get; set; }                         //LAMX
    public uint Interactionkeyword { get; set; }                //KNAM
    public RadioreceiverStruct? Radioreceiver { get; set; }     //RADR
    
    /// <summary>
    /// Groups the CNDC position, the CITC count and every CTDA condition that Destructible does not
    /// claim.
    /// </summary>
    public ActiConditioninfosStruct Conditioninfos { get; set; } = new ActiConditioninfosStruct();
    public uint Globalcooldowntimer { get; set; }               //GCDA
    public VendableitemdataStruct? Vendableitemdata { get; set; }           //VEND
    public NavmeshgeometryStruct? Navmeshgeometry { get; set; }             //NVNM
    public NAM1LODPStruct? NAM1LODP { get; set; }               //NAM1
    
    public ObjectboundsStruct Objectbounds { get; set; }        //OBND

    /// <summary>
    /// Creates an empty activator with only the property initializers applied; nothing is read.
    /// </summary>
    public ACTI()
    {
        
    }
    /// <summary>
    /// The body adds nothing, and the properties are filled only when Load runs.
    /// </summary>
    public ACTI(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }
    public override void Load()
    {
        // The index is a plain for-loop variable because DEST.Load and CTDA.TryParseOneCondition
        // take it by ref and can move it forward; the loop then resumes after the subrecords they
        // consumed.
        var list = GetFields();
        for (var index = 0; index < list.Count; index++)
        {
            var fieldData = list[index];
            switch (fieldData.Signature)
            {
                case "EDID":
                    EditorId = fieldData.Reader.ReadNullTerminatedString();
                    break;
                // `{ }` matches any non-null signature, so the guard alone decides. These guarded
                // cases are tried before the constant cases below, which means a MODL tag never
                // reaches a later case.
                case { } when MODL.Tags.Contains(fieldData.Signature):
                    Modelgroup.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                // A CTDA goes to Destructible only when DEST.OwnsCondition accepts it at this
                // index. Otherwise this case fails and the CTDA falls through to the record-level
                // CTDA case further down.
                case { } when DEST.Tags.Contains(fieldData.Signature) && (fieldData.Signature != "CTDA" || DEST.OwnsCondition(list, index)):
                    Destructible.Load(fieldData.Reader, fieldData.Signature, this, list, ref index);
                    break;
                case "VMAD":
                    Virtualmachineadapter = fieldData.ReadVMAD();
                    break;
                case "OBND":
                    Objectbounds = fieldData.ReadObjectBounds();
                    break;
                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(fieldData.Reader);
                    break;
                case "PTRN":
                    Previewtransform = fieldData.Reader.ReadUInt32();
                    break;
                // MNAM, PAHD and LODP are skipped and none of their data is stored.
                case "MNAM":
                    fieldData.Reader.Skip();
                    break;
                case "SNTP":
                    Snaptemplate = fieldData.Reader.ReadUInt32();
                    break;
                case "XALG":
                    // The read width comes from the subrecord length, and the result is cast to
                    // ATXFLAG.
                    Atxflags = (ATXFLAG)fieldData.Reader.ReadULong(fieldData.Length);
                    break;
                case "PAHD":
                    fieldData.Reader.Skip();
                    break;
                case "LODP":
                    fieldData.Reader.Skip();
                    break;
                case "FTAG":
                    // FTAG can appear more than once, and each occurrence appends one tag.
                    Seasontags.Add(fieldData.Reader.ReadNullTerminatedString());
                    break;
                case "STCP":
                    Animationsound = fieldData.Reader.ReadUInt32();
                    break;
                case "DEFL":
                    Defaultlayer = fieldData.Reader.ReadUInt32();
                    break;
                case "FULL":
                    Name = fieldData.ReadDisplayString();
                    break;
                case "DOFA":
                    Destructibleobjectfactions = fieldData.ReadDestructibleObjectFactions();
                    break;
                case "KSIZ":
                    // KSIZ and KWDA both go to the same object, which tells the count from the
                    // data by the signature it is given.
                    Keywordslist.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                case "KWDA":
                    Keywordslist.Load(fieldData.Reader, fieldData.Signature, this);
                    break;
                case "PRPS":
                    // A new list replaces any earlier PRPS. The loop uses the stream position as
                    // an offset inside this subrecord, so a 24-byte PRPS gives two entries of
                    // uint, float and uint, at 12 bytes each.
                    Properties = new List<ActorCurveStruct>();
                    while (fieldData.Reader.BaseStream.Position < fieldData.Length)
                    {
                        ActorCurveStruct actorCurveStruct = new ActorCurveStruct();
                        actorCurveStruct.Actorvalue = fieldData.Reader.ReadUInt32();
                        actorCurveStruct.Value = fieldData.Reader.ReadSingle();
                        actorCurveStruct.Curvetable = fieldData.Reader.ReadUInt32();
                        Properties.Add(actorCurveStruct);
                    }
                    break;
                case "NTRM":
                    Nativeterminal = fieldData.Reader.ReadUInt32();
                    break;
                case "FTYP":
                    // Each entry is 4 bytes, so a 12-byte FTYP gives three IDs.
                    Forcedlocreftypes = new List<uint>();
                    while (fieldData.Reader.BaseStream.Position < fieldData.Length)
                    {
                        Forcedlocreftypes.Add(fieldData.Reader.ReadUInt32());
                    }
                    break;
                case "PNAM":
                    Markercolor = fieldData.ReadColor();
                    break;
                case "SNAM":
                    Loopingsound = fieldData.Reader.ReadUInt32();
                    break;
                case "VNAM":
                    Soundactivation = fieldData.Reader.ReadUInt32();
                    break;
                case "WNAM":
                    Watertype = fieldData.Reader.ReadUInt32();
                    break;
                case "QSTI":
                    Quest = fieldData.Reader.ReadUInt32();
                    break;
                case "ATTX":
                    Activatetextoverride = fieldData.ReadDisplayString();
                    break;
                case "FNAM":
                    Flags = fieldData.Reader.ReadUInt16();
                    break;
                case "LAVT":
                    Lookatvalue = fieldData.Reader.ReadUInt32();
                    break;
                case "LAMN":
                    Lookatmin = fieldData.Reader.ReadUInt32();
                    break;
                case "LAMX":
                    Lookatmax = fieldData.Reader.ReadUInt32();
                    break;
                case "KNAM":
                    Interactionkeyword = fieldData.Reader.ReadUInt32();
                    break;
                case "RADR":
                    Radioreceiver = new RadioreceiverStruct();
                    // The RADR layout depends on FormVersion. Below 92 there is no FormID and it
                    // stays 0. At FormVersion 100 the read is 4+4+4+1 = 13 bytes, and from 121 on
                    // a fifth byte for Nosignalstatic makes 14.
                    if (FormVersion >= 92)
                        Radioreceiver.FormID = fieldData.Reader.ReadUInt32();
                    Radioreceiver.Frequency = fieldData.Reader.ReadSingle();
                    Radioreceiver.Volume = fieldData.Reader.ReadSingle();
                    // Any nonzero byte counts as true.
                    Radioreceiver.Startsactive = fieldData.Reader.ReadByte() > 0;
                    if (FormVersion >= 121)
                        Radioreceiver.Nosignalstatic = fieldData.Reader.ReadByte() > 0;
                    break;
                case "CNDC":
                    Conditioninfos.Conditionposition = fieldData.Reader.ReadUInt32();
                    break;
                case "CITC":
                    Conditioninfos.Conditioncount = fieldData.Reader.ReadUInt32();
                    break;
                case "CTDA":
                    CTDA.ConditionsStruct inlineSanad4TempStruct16;
                    // Only a condition that parses successfully is added, and a failed parse adds
                    // nothing. The ref index lets the parser consume related subrecords that
                    // follow.
                    if (CTDA.TryParseOneCondition(list, ref index, out inlineSanad4TempStruct16))
                    {
                        Conditioninfos.Conditions.Add(inlineSanad4TempStruct16);
                    }
                    break;
                case "GCDA":
                    Globalcooldowntimer = fieldData.Reader.ReadUInt32();
                    break;
                case "VEND":
                    Vendableitemdata = new VendableitemdataStruct();
                    Vendableitemdata.Alloweditemlist = fieldData.Reader.ReadUInt32();
                    // Older forms have no FormID in VEND, so it stays 0.
                    if (FormVersion >= 191)
                    {
                        Vendableitemdata.FormID = fieldData.Reader.ReadUInt32();
                    }
                    break;
                case "NVNM":
                    Navmeshgeometry = new NavmeshgeometryStruct();
                    // Only the leading version number is taken. Data shorter than 4 bytes leaves
                    // Version at 0.
                    if (fieldData.Length >= 4)
                    {
                        Navmeshgeometry.Version = fieldData.Reader.ReadUInt32();
                    }
                    break;
                case "NAM1":
                    // An empty NAM1LODPStruct is created and the whole payload is read and
                    // discarded.
                    NAM1LODP = new NAM1LODPStruct();
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
                default:
                    // Reports the field signature together with this record's own signature, then
                    // consumes the payload so parsing can continue.
                    ESMImporter.ReportMissingField(fieldData.Signature, Signature);
                    fieldData.Reader.ReadBytes(fieldData.Length);
                    break;
            }
            // Runs after every case, including the skipped and unknown signatures.
            fieldData.Check();
        }
    }
    /// <summary>
    /// Holds the VEND data; FormID is filled only when FormVersion is 191 or higher.
    /// </summary>
    public class VendableitemdataStruct
    {
        public uint FormID { get; set; }
        public uint Alloweditemlist { get; set; }
    }
    /// <summary>
    /// Holds only the NVNM version number; any other geometry bytes are not parsed into it.
    /// </summary>
    public class NavmeshgeometryStruct
    {
        public uint Version { get; set; }
    }
}
/// <summary>
/// Declared outside ACTI; Conditions starts empty so the CTDA case can add to it right away.
/// </summary>
public class ActiConditioninfosStruct
{
    public uint Conditionposition { get; set; } //CNDC
    public uint Conditioncount { get; set; }    //CITC
    public List<CTDA.ConditionsStruct> Conditions { get; set; }  = new List<CTDA.ConditionsStruct>();     //CTDA

}
