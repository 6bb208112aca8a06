/*
 * Holds one perk entry and fills it subfield by subfield: the caller invokes Load once per
 * subfield, passing that subfield's signature. Later subfields are interpreted through state set
 * by earlier ones, so PRKE must come before DATA, and EPFT before EPF3 and EPFD. If they arrive
 * out of order, the default type 0 decides the layout. Condition subfields are handed to CTDA,
 * which works on the shared field list and index rather than on br.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Server76.Logic.ESM.SubSignatures
{
    [Serializable]
    public class PRKE
    {
        public int HeaderType { get; set; }
        public byte HeaderRank { get; set; }
        public uint QuestandstageQuest { get; set; }
        public ushort QuestandstageQueststage { get; set; }
        public uint Ability { get; set; }
        public int Entrypoint { get; set; }
        public int EntrypointFunction { get; set; }
        public byte EntrypointPerkconditiontabcount { get; set; }
        public sbyte PerkconditionsRunon { get; set; }
        /// <summary>
        /// PerkconditionsConditions and ConditionTabs grow together, one item each per parsed CTDA,
        /// so index k in one list matches index k in the other.
        /// </summary>
        public List<CTDA.ConditionsStruct> PerkconditionsConditions { get; set; } = new List<CTDA.ConditionsStruct>();
        public List<sbyte> ConditionTabs { get; set; } = new List<sbyte>();
        public byte FunctionparametersType { get; set; }
        public ushort FunctionparametersPerkentryid { get; set; }
        public string FunctionparametersButtonlabel { get; set; }
        public ushort FunctionparametersScriptflags { get; set; }
        public uint FunctionparametersActorvalue { get; set; }
        public float FunctionparametersFloat { get; set; }
        public List<float> FunctionparametersFloats { get; set; } = new List<float>();
        public uint FunctionparametersLeveleditem { get; set; }
        public uint FunctionparametersSpell { get; set; }
        public string FunctionparametersText { get; set; }
        public float FunctionparametersActorvalueFloat { get; set; }
        public uint FunctionparametersIngestible { get; set; }

        /// <summary>
        /// Lists the signatures this class is tied to. CIS1, CIS2 and PRKF appear here, but Load
        /// has no case for them, so passing one of them reads nothing.
        /// </summary>
        public static string[] Tags = new string[] {
			"PRKE",
			"DATA",
			"PRKC",
			"CTDA",
			"CIS1",
			"CIS2",
			"EPFT",
			"EPFB",
			"EPF2",
			"EPF3",
			"EPFD",
			"PRKF"
		};

        /// <summary>
        /// Each call reads at most one subfield's payload. A null signature, or one without a case,
        /// returns without touching br. parent supplies FormVersion, and fields together with i let
        /// condition parsing reach past the current subfield.
        /// </summary>
        public void Load(BinaryReader br, string field, ESMProcessor.TESForm parent, List<ESMProcessor.FieldData> fields, ref int i)
        {
            if (field == null)
                return;

            switch (field)
            {
                case "PRKE":
                    // HeaderType and HeaderRank take one byte each. HeaderType later selects the
                    // DATA layout; for example, 2 makes DATA three bytes: entry point, function
                    // and tab count.
                    HeaderType = br.ReadByte();
                    HeaderRank = br.ReadByte();
                    break;
                case "DATA":
                    // A HeaderType above 2 matches no branch, and DATA is left unread.
                    if (HeaderType == 0) // Quest and Stage
                    {
                        QuestandstageQuest = br.ReadUInt32();
                        QuestandstageQueststage = br.ReadUInt16();
                    }
                    else if (HeaderType == 1) // Ability
                    {
                        Ability = br.ReadUInt32();
                    }
                    else if (HeaderType == 2) // Entrypoint
                    {
                        Entrypoint = br.ReadByte();
                        EntrypointFunction = br.ReadByte();
                        EntrypointPerkconditiontabcount = br.ReadByte();
                    }
                    break;
                case "PRKC":
                    // This run-on value applies to every CTDA that follows until the next PRKC;
                    // conditions parsed before any PRKC are tagged 0.
                    PerkconditionsRunon = (sbyte)br.ReadByte();
                    break;
                case "CTDA":
                    {
                        // The condition parser receives i by reference and may move it past the
                        // subfields it consumed. A failed parse adds nothing to either list.
                        if (CTDA.TryParseOneCondition(fields, ref i, out var condition))
                        {
                            PerkconditionsConditions.Add(condition);
                            ConditionTabs.Add(PerkconditionsRunon);
                        }
                        break;
                    }
                case "EPFT":
                    FunctionparametersType = br.ReadByte();
                    break;
                case "EPFB":
                    FunctionparametersPerkentryid = br.ReadUInt16();
                    break;
                case "EPF2":
                    // The label is stored as a string ID and resolved through StringHelper with
                    // the locale from Settings at load time.
                    FunctionparametersButtonlabel = Server76.Logic.ESM.ESMProcessor.TESForm.StringHelper.GetString(br.ReadUInt32(), Settings.Instance.Locale);
                    break;
                case "EPF3":
                    // For function type 8, EPF3 is read as a four-byte actor value; for any other
                    // type it is a 16-bit flags value. Both FormVersion branches consume four
                    // bytes and differ only in reading unsigned, or signed and then cast.
                    if (FunctionparametersType == 8) // Script function
                    {
                        if (parent.FormVersion == 77)
                        {
                            FunctionparametersActorvalue = br.ReadUInt32();
                        }
                        else
                        {
                            FunctionparametersActorvalue = (uint)br.ReadInt32();
                        }

                    }
                    else
                    {
                        FunctionparametersScriptflags = br.ReadUInt16();
                    }
                    break;
                case "EPFD":
                    // The layout depends on FunctionparametersType from the last EPFT. A type with
                    // no branch, including 0 when no EPFT came first, reads nothing.
                    if (FunctionparametersType == 1) // Float
                    {
                        FunctionparametersFloat = br.ReadSingle();
                    }
                    else if (FunctionparametersType == 2) // Floats
                    {
                        // Two floats are appended, so a second type 2 EPFD would extend the list
                        // to four entries.
                        FunctionparametersFloats.Add(br.ReadSingle());
                        FunctionparametersFloats.Add(br.ReadSingle());
                    }
                    else if (FunctionparametersType == 3) // LeveledItem
                    {
                        FunctionparametersLeveleditem = br.ReadUInt32();
                    }
                    else if (FunctionparametersType == 4) // Spell
                    {
                        FunctionparametersSpell = br.ReadUInt32();
                    }
                    else if (FunctionparametersType == 5) // Spell
                    {
                        FunctionparametersSpell = br.ReadUInt32();
                    }
                    else if (FunctionparametersType == 6)
                    {
                        FunctionparametersText = br.ReadNullTerminatedString();

                    }
                    else if (FunctionparametersType == 7) // Message
                    {
                        FunctionparametersText = Server76.Logic.ESM.ESMProcessor.TESForm.StringHelper.GetString(br.ReadUInt32(), Settings.Instance.Locale);
                    }
                    else if (FunctionparametersType == 8) // Script
                    {
                        // Length is that of br's underlying stream, so this relies on br covering
                        // only the EPFD payload. Four bytes hold one float, eight bytes hold an
                        // actor value followed by a float, and any other size reads nothing.
                        if (br.BaseStream.Length == 4) // Float only
                        {
                            FunctionparametersFloat = br.ReadSingle();
                        }
                        else if (br.BaseStream.Length == 8) // ActorValue/Float
                        {
                            if (parent.FormVersion == 77)
                            {
                                FunctionparametersActorvalue = br.ReadUInt32();
                            }
                            else
                            {
                                FunctionparametersActorvalue = (uint)br.ReadInt32();
                            }

                            FunctionparametersActorvalueFloat = br.ReadSingle();
                        }
                    }
                    else if (FunctionparametersType == 9) // Ingestible
                    {
                        FunctionparametersIngestible = br.ReadUInt32();
                    }
                    break;
            }
        }
    }
}
