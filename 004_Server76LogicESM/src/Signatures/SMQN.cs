/*
 * Reads a form holding a parent and a sibling link, conditions, split flags, quest-run limits, a
 * rest interval and a list of quests. Load walks the fields by index so CTDA parsing can move the
 * index. Quest data comes in groups: NNAM starts a new quest entry, and the FNAM, RNAM and UNAM
 * fields after it fill that entry through the activeQuest field. So the order of fields in the
 * record decides which quest each value belongs to.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SMQN : TESForm {
        public uint Parent { get; set; }
        public uint Previoussibling { get; set; }
        public uint Conditioncount { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];
        /// <summary>
        /// Built from one 4-byte DNAM field: node flags in the first 16 bits and quest flags in the
        /// next 16.
        /// </summary>
        public SmqnFlagsStruct Flags { get; set; }
        public uint Maxconcurrentquests { get; set; }
        public uint Numqueststorun { get; set; }
        public float Hoursuntilrest { get; set; }
        public uint Questcount { get; set; }
        public List<QuestsStruct> Quests { get; set; } = [];
        /// <summary>
        /// The quest entry that FNAM, RNAM and UNAM write to. It is set by each NNAM and keeps its
        /// value after Load returns.
        /// </summary>
        QuestsStruct activeQuest;

        public class SmqnFlagsStruct {
            [Key]
            public uint FormID { get; set; }
            public ushort Nodeflags { get; set; }
            public ushort Qustflags { get; set; }
        }

        /// <summary>
        /// One quest entry: a quest reference from NNAM, flags from FNAM, hours until reset from
        /// RNAM and priority from UNAM.
        /// </summary>
        public class QuestsStruct {
            [Key]
            public uint FormID { get; set; }
            public uint Quest { get; set; }
            public uint Flags { get; set; }
            public float Hoursuntilreset { get; set; }
            public uint Priority { get; set; }
        }

        public SMQN() {
        }

        public SMQN(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            var fields = GetFields();
            // Indexed loop because TryParseOneCondition takes i by ref and can move it.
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
                        Conditioncount = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // A condition is added only when it parses. field.Check() then runs on the
                        // field fetched before the call.
                        if (CTDA.TryParseOneCondition(fields, ref i, out var c))
                            Conditions.Add(c);
                        break;
                    case "DNAM":
                        // A new object for each DNAM, so a later DNAM replaces the earlier flags.
                        Flags = new SmqnFlagsStruct();
                        Flags.Nodeflags = field.Reader.ReadUInt16();
                        Flags.Qustflags = field.Reader.ReadUInt16();
                        break;
                    case "XNAM":
                        Maxconcurrentquests = field.Reader.ReadUInt32();
                        break;
                    case "MNAM":
                        Numqueststorun = field.Reader.ReadUInt32();
                        break;
                    case "HNAM":
                        Hoursuntilrest = field.Reader.ReadSingle();
                        break;
                    case "QNAM":
                        // Stored as read. Quests grows once per NNAM, whatever this count is.
                        Questcount = field.Reader.ReadUInt32();
                        break;
                    case "NNAM":
                        // The entry is added to Quests before its fields are read, so later FNAM,
                        // RNAM and UNAM fields change the object that is already in the list.
                        activeQuest = new QuestsStruct();
                        Quests.Add(activeQuest);
                        activeQuest.Quest = field.Reader.ReadUInt32();
                        break;
                    // These three cases write to activeQuest, so each quest's NNAM must come
                    // before its FNAM, RNAM and UNAM.
                    case "FNAM":
                        activeQuest.Flags = field.Reader.ReadUInt32();
                        break;
                    case "RNAM":
                        activeQuest.Hoursuntilreset = field.Reader.ReadSingle();
                        break;
                    case "UNAM":
                        activeQuest.Priority = field.Reader.ReadUInt32();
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
