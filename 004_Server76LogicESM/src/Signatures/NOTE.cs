/*
 * Parses a note record into typed properties by walking its fields once and dispatching on each
 * signature. Most fields map straight to one property, while model and keyword fields are fed into
 * pre-created MODL and KSIZ objects that build up over several fields. SNAM is read according to
 * the DNAM type already seen, so field order matters. Any unmatched signature is reported and its
 * bytes consumed. NoteDataStruct holds the value and weight from DATA.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Numerics;


namespace Server76.Logic.ESM.Signatures
{
    public class NOTE : TESForm
    {
        public VMAD Virtualmachineadapter { get; set; }
        public uint Previewtransform { get; set; }
        public uint Snaptemplate { get; set; }
        public ATXFLAG Atxflags { get; set; }
        public string Name { get; set; }
        public MODL Modelgroup { get; set; } = new();
        public string Inventoryimage { get; set; }
        public uint Pickupsound { get; set; }
        public uint Putdownsound { get; set; }
        public KSIZ Keywordslist { get; set; } = new();
        public uint Virtualcurrency { get; set; }
        /// <summary>
        /// Set from DNAM and consulted again when SNAM is parsed.
        /// </summary>
        public byte Type { get; set; }
        public NoteDataStruct Data { get; set; }
        public uint Associatedform { get; set; }
        public uint Quest { get; set; }
        public string Programfile { get; set; }
        public uint Sound { get; set; }
        public uint Scene { get; set; }
        public uint Terminal { get; set; }
        public ObjectboundsStruct Objectbounds { get; set; }

        public NOTE() { }

        public NOTE(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "VMAD":
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "PTRN":
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    case "SNTP":
                        Snaptemplate = field.Reader.ReadUInt32();
                        break;
                    case "XALG":
                        // The flags are read with the field's own length passed to ReadULong, then
                        // cast to ATXFLAG.
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    // Any signature listed in MODL.Tags lands here, and each one is loaded into
                    // the same pre-created Modelgroup, so several fields add to one object.
                    case var _ when MODL.Tags.Contains(field.Signature):
                        Modelgroup.Load(field.Reader, field.Signature, this);
                        break;
                    case "ICON":
                        Inventoryimage = field.Reader.ReadNullTerminatedString();
                        break;
                    case "YNAM":
                        Pickupsound = field.Reader.ReadUInt32();
                        break;
                    case "ZNAM":
                        Putdownsound = field.Reader.ReadUInt32();
                        break;
                    // KSIZ and KWDA both go to the same Keywordslist instance, which is passed the
                    // signature of each field.
                    case "KSIZ":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "VCRY":
                        Virtualcurrency = field.Reader.ReadUInt32();
                        break;
                    case "DNAM":
                        Type = field.Reader.ReadByte();
                        break;
                    // DATA is a 32-bit value followed by a 4-byte float weight; FormID is left
                    // unset.
                    case "DATA":
                        Data = new()
                        {
                            Value = field.Reader.ReadUInt32(),
                            Weight = field.Reader.ReadSingle(),
                        };
                        break;
                    // Which property SNAM fills depends on Type, so DNAM must come before SNAM:
                    // Type 0 stores the form in Sound, 1 in Scene, 3 in Terminal. If SNAM arrives
                    // first, Type is still 0 and the form goes to Sound; for any other type no
                    // bytes are read here.
                    case "SNAM":
                        switch (Type)
                        {
                            case 0: Sound = field.Reader.ReadUInt32(); break;
                            case 1: Scene = field.Reader.ReadUInt32(); break;
                            case 3: Terminal = field.Reader.ReadUInt32(); break;
                            default: break;
                        }
                        break;
                    case "DIQO":
                        Quest = field.Reader.ReadUInt32();
                        break;
                    case "PNAM":
                        Programfile = field.Reader.ReadNullTerminatedString();
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }

        /// <summary>
        /// Holds the DATA field. The DataAnnotations [Key] attribute marks FormID as its key, which
        /// Load never assigns.
        /// </summary>
        public class NoteDataStruct {
            [Key]
            public uint FormID { get; set; }
            public uint Value { get; set; }
            public float Weight { get; set; }
        }
    }
}
