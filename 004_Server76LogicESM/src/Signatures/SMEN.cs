/*
 * Reads a form that has the same fields as the one read into SMBN (parent, previous sibling,
 * condition count, conditions, flags and maximum concurrent quests), plus a signed 32-bit type
 * read from ENAM. Load uses an indexed loop so that CTDA parsing can move the index.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SMEN : TESForm {
        public uint Parent { get; set; }
        public uint Previoussibling { get; set; }
        public uint Conditioncount { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];
        public uint Flags { get; set; }
        public uint Maxconcurrentquests { get; set; }
        public int Type { get; set; }

        public SMEN() {
        }

        public SMEN(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            var fields = GetFields();

            // The index is a plain loop variable because TryParseOneCondition receives it by ref
            // and may move it before the next iteration.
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
                        // Kept as read. It does not limit or check how many entries end up in
                        // Conditions.
                        Conditioncount = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // Only conditions that parse are added. field.Check() then runs on the
                        // field fetched at the index as it was before the call.
                        if (CTDA.TryParseOneCondition(fields, ref i, out var c))
                            Conditions.Add(c);
                        break;
                    case "DNAM":
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "XNAM":
                        Maxconcurrentquests = field.Reader.ReadUInt32();
                        break;
                    case "ENAM":
                        // Read as a signed int, unlike the unsigned values around it.
                        Type = field.Reader.ReadInt32();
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
