/*
 * Reads a form that links to a parent and a previous sibling and carries a condition count, a list
 * of conditions, flags and a maximum number of concurrent quests. Load steps through the field
 * list by index so that condition parsing can move that index. Each of the other handled fields
 * fills one property.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SMBN : TESForm {
        public uint Parent { get; set; }
        public uint Previoussibling { get; set; }
        public uint Conditioncount { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];
        public uint Flags { get; set; }
        public uint Maxconcurrentquests { get; set; }

        public SMBN() {
        }

        public SMBN(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            var fields = GetFields();

            // The loop uses an index instead of foreach because CTDA.TryParseOneCondition takes i
            // by ref and can change where the next pass starts.
            for (int i = 0; i < fields.Count; i++) {
                var field = fields[i];

                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "PNAM":
                        Parent = field.Reader.ReadUInt32();
                        break;
                    case "SNAM":
                        Previoussibling = field.Reader.ReadUInt32();
                        break;
                    case "CITC":
                        // Stored as read. Conditions grows only from CTDA fields that parse, and
                        // the two numbers are never compared.
                        Conditioncount = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // A condition that fails to parse is not added. The field variable still
                        // holds the CTDA field taken before the call, so field.Check() below runs
                        // on that field.
                        if (CTDA.TryParseOneCondition(fields, ref i, out var c))
                            Conditions.Add(c);
                        break;
                    case "DNAM":
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "XNAM":
                        Maxconcurrentquests = field.Reader.ReadUInt32();
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
}
