/*
 * Parses an MSTT record. It walks the subrecords by index and stores scalar values, display name,
 * placement defaults, property and attach-slot lists, and a one-byte local-map flag. Model,
 * destructible and keyword subrecords are passed to the MODL, DEST and KSIZ helpers that the
 * initialisers create. Tag-set cases sit after the literal cases, so a literal match always wins.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class MSTT : TESForm
    {
        /// <summary>
        /// The inherited FormFlags is cast to a flag enum shared by several record types; the
        /// null-forgiving operator only silences the compiler.
        /// </summary>
        public ACTI_STAT_SCOL_TREEFlags MsttFlags => (ACTI_STAT_SCOL_TREEFlags)FormFlags!;
        public VMAD? Virtualmachineadapter { get; set; } // VMAD
        public OPDSStruct? Objectplacementdefaults { get; set; } // OPDS
        public uint Previewtransform { get; set; } // PTRN
        public uint Animationsound { get; set; } // STCP
        public uint Defaultlayer { get; set; } // DEFL
        /// <summary>
        /// The group helpers are created up front because Load calls into them directly.
        /// </summary>
        public MODL Modelgroup { get; set; } = new(); // MODL group
        public DEST Destructible { get; set; } = new(); // DEST group
        public uint Snaptemplate { get; set; } // SNTP
        public ATXFLAG Atxflags { get; set; } // XALG
        public string? Name { get; set; } // FULL
        public DestructibleobjectfactionsStruct Destructibleobjectfactions { get; set; } // DOFA
        public KSIZ Keywordslist { get; set; } = new(); // KSIZ, KWDA, group
        public List<ActorCurveStruct>? Properties { get; set; } // PRPS[]
        public List<uint>? Attachparentslots { get; set; } // APPR[]
        public bool Onlocalmap { get; set; } // DATA
        public uint Loopingsound { get; set; } // SNAM
        public ObjectboundsStruct? Objectbounds { get; set; } // OBND

        public MSTT()
        {
        }
        
        public MSTT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}
        
        public override void Load()
        {
            var fields = GetFields();

            // The index is a local so DEST.Load can advance it by reference past the subrecords it
            // reads itself.
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];

                switch (field.Signature)
                {
                    // PHST is passed over with Skip rather than parsed.
                    case "PHST":
                        field.Reader.Skip();
                        break;
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "VMAD":
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    case "PTRN":
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    case "STCP":
                        Animationsound = field.Reader.ReadUInt32();
                        break;
                    case "DEFL":
                        Defaultlayer = field.Reader.ReadUInt32();
                        break;
                    case "SNTP":
                        Snaptemplate = field.Reader.ReadUInt32();
                        break;
                    case "XALG":
                        // The flag width comes from the subrecord length before the cast to
                        // ATXFLAG.
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "DOFA":
                        Destructibleobjectfactions = field.ReadDestructibleObjectFactions();
                        break;
                    // KSIZ and KWDA share one helper, which receives the signature to tell them
                    // apart.
                    case "KSIZ":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "PRPS":
                        Properties = new();
                        // Each property entry is 12 bytes: actor value, float value and curve
                        // table. Entries are read while the reader's position stays below
                        // field.Length, so a 24-byte PRPS read from position 0 gives two entries.
                        while (field.Reader.BaseStream.Position < field.Length)
                        {
                            var prps = new ActorCurveStruct();
                            prps.Actorvalue = field.Reader.ReadUInt32();
                            prps.Value = field.Reader.ReadSingle();
                            prps.Curvetable = field.Reader.ReadUInt32();
                            Properties.Add(prps);
                        }

                        break;
                    case "APPR":
                        Attachparentslots = new();
                        // Attach-parent slots are 4 bytes each and are read under the same
                        // position bound, so a 12-byte APPR from position 0 gives three slots.
                        while (field.Reader.BaseStream.Position < field.Length)
                        {
                            Attachparentslots.Add(field.Reader.ReadUInt32());
                        }

                        break;
                    case "DATA":
                        // Only the first byte is read, and any nonzero value counts as true.
                        Onlocalmap = field.Reader.ReadByte() > 0;
                        break;
                    case "SNAM":
                        Loopingsound = field.Reader.ReadUInt32();
                        break;
                    // Reached only when no literal case above matched, so these tag sets never
                    // override those signatures.
                    case not null when MODL.Tags.Contains(field.Signature):
                        Modelgroup.Load(field.Reader, field.Signature, this);
                        break;
                    case not null when DEST.Tags.Contains(field.Signature):
                        // Gets the full list and ref i, so it may consume the following subrecords
                        // of the destructible group.
                        Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
                        break;
                    default:
                        // Unknown subrecords are reported and read off by their length.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
}
