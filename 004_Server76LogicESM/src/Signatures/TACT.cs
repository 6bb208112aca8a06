/*
 * Reads the subrecords of a TACT record into typed properties. Load gets the subrecord list from
 * the base TESForm through GetFields and walks it by index. Fixed tags such as EDID or OBND are
 * read directly, model tags go to Modelgroup and destruction tags go to Destructible. Everything
 * else passes through a second switch, where unknown tags are reported to ESMImporter and their
 * bytes are read past. DEST and CTDA parsing take the loop index by ref, so they may move it
 * forward, and each pass ends with field.Check().
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures
{
    public class TACT : TESForm
    {
        public VMAD Virtualmachineadapter { get; set; }
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public string Name { get; set; }
        public NAM1LODPStruct NAM1LODP { get; set; }
        public ColorStruct Markercolor { get; set; }
        public uint Loopingsound { get; set; }
        public uint Quest { get; set; }
        /// <summary>
        /// Held as a ulong because FNAM is read with a width taken from the subrecord's own length,
        /// so any width up to eight bytes fits.
        /// </summary>
        public ulong Flags { get; set; }
        public uint Globalcooldowntimer { get; set; }
        public uint Voicetype { get; set; }
        public uint Faction { get; set; }
        /// <summary>
        /// These four groups are created up front so their Load methods can be called on the first
        /// matching subrecord without a null check.
        /// </summary>
        public MODL Modelgroup { get; set; } = new MODL();
        public DEST Destructible { get; set; } = new DEST();
        public KSIZ Keywordslist { get; set; } = new KSIZ();
        public TactConditioninfosStruct Conditioninfos { get; set; } = new TactConditioninfosStruct();

        public TACT() { }
        /// <summary>
        /// The body is empty, so properties are only filled when Load runs.
        /// </summary>
        public TACT(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            // An index loop is used instead of foreach because fieldIndex is passed by ref to DEST
            // and CTDA parsing, which may advance it past subrecords they consume.
            for (var fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
            {
                var field = fields[fieldIndex];
                switch (field.Signature)
                {
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    case "VMAD": Virtualmachineadapter = field.ReadVMAD(); break;
                    case "OBND": Objectbounds = field.ReadObjectBounds(); break;
                    // PAHD is skipped without being stored.
                    case "PAHD": field.Reader.Skip(); break;
                    case "OPDS": Objectplacementdefaults = new OPDSStruct(field.Reader); break;
                    case "FULL": Name = field.ReadDisplayString(); break;
                    default:
                        // Model tags are tested first, so a signature listed in both MODL.Tags and
                        // DEST.Tags is loaded as model data.
                        if (MODL.Tags.Contains(field.Signature))
                        {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                        }
                        else if (DEST.Tags.Contains(field.Signature)
                            && (field.Signature != "CTDA" || DEST.OwnsCondition(fields, fieldIndex)))
                        {
                            Destructible.Load(field.Reader, field.Signature, this, fields, ref fieldIndex);
                        }
                        else
                        {
                            switch (field.Signature)
                            {
                                case "KSIZ":
                                case "KWDA":
                                    Keywordslist.Load(field.Reader, field.Signature, this);
                                    break;
                                case "PNAM": Markercolor = field.ReadColor(); break;
                                case "SNAM": Loopingsound = field.Reader.ReadUInt32(); break;
                                case "QSTI": Quest = field.Reader.ReadUInt32(); break;
                                case "FNAM": Flags = field.Reader.ReadUInt(field.Length); break;
                                // CNDC and CITC are stored exactly as read, while Conditions is
                                // filled separately from the CTDA subrecords.
                                case "CNDC": Conditioninfos.Conditionposition = field.Reader.ReadUInt32(); break;
                                case "CITC": Conditioninfos.Conditioncount = field.Reader.ReadUInt32(); break;
                                case "CTDA":
                                    {
                                        // The parse may advance fieldIndex. When it returns false,
                                        // nothing is added.
                                        if (CTDA.TryParseOneCondition(fields, ref fieldIndex, out var condition))
                                            Conditioninfos.Conditions.Add(condition);
                                        break;
                                    }
                                case "GCDA": Globalcooldowntimer = field.Reader.ReadUInt32(); break;
                                case "VNAM": Voicetype = field.Reader.ReadUInt32(); break;
                                // These signatures are recognised so they are not reported as
                                // missing. Their bytes are consumed so the reader reaches the field's end.
                                case "NAM1": case "LODP": field.Reader.ReadBytes(field.Length); break;
                                default:
                                    // The record's own Signature is passed so the report names
                                    // both the unknown subrecord and its parent record type.
                                    ESMImporter.ReportMissingField(field.Signature, Signature);
                                    field.Reader.ReadBytes(field.Length);
                                    break;
                            }
                        }

                        break;
                }

                // Runs after every subrecord, including skipped and unknown ones.
                field.Check();
            }
        }

        public class TactConditioninfosStruct
        {
            /// <summary>
            /// Marked as a key through DataAnnotations. Load never assigns it.
            /// </summary>
            [System.ComponentModel.DataAnnotations.Key]
            public uint FormID { get; set; }
            public uint Conditionposition { get; set; }
            public uint Conditioncount { get; set; }
            public System.Collections.Generic.List<CTDA.ConditionsStruct> Conditions { get; set; } = new System.Collections.Generic.List<CTDA.ConditionsStruct>();
        }
    }
}
