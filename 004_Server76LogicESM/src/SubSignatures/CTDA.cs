/*
 * Decodes one condition from a run of subrecord fields. TryParseOneCondition takes a CTDA field
 * and the CIS1/CIS2 fields after it, and passes each field's own reader to Load, which fills a
 * single ConditionsStruct. A CTDA always starts a new struct, and the CIS strings then patch its
 * first or second parameter, so they only take effect after their CTDA.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;

// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable ClassNeverInstantiated.Global

namespace Server76.Logic.ESM.SubSignatures
{
    [Serializable]
    public class CTDA
    {
        [Serializable]
        public class ConditionsStruct
        {
            public int Type { get; set; }
            public float Comparisonvalue { get; set; }
            public int Function { get; set; }
            public uint Paramone { get; set; }
            public uint Paramtwo { get; set; }
            public int Runon { get; set; }
            public int Paramthree { get; set; }
            public uint Comparisonglobal { get; set; }
            public uint TypeValue
            {
                get; set;
            }
            public string ParamoneString { get; set; }
            public string ParamtwoString { get; set; }
        }
        
        public static string[] Tags = { "CTDA", "CIS1", "CIS2" };

        public string Paramone { get; set; }
        public string Paramtwo { get; set; }

        public ConditionsStruct Condition { get; set; } = new ConditionsStruct();

        /// <summary>
        /// Returns false with i unchanged when i is past the end or not on a CTDA. Otherwise it
        /// stops at the next CTDA or at any tag outside Tags, and leaves i on the last field
        /// consumed so the caller's loop increment reaches the next unread field. For [CTDA, CIS1,
        /// CTDA] and i = 0 it reads fields 0 and 1 and leaves i = 1.
        /// </summary>
        public static bool TryParseOneCondition(
            System.Collections.Generic.IReadOnlyList<ESMProcessor.FieldData> fields,
            ref int i,
            out ConditionsStruct cond)
        {
            cond = null;
            if (i >= fields.Count || fields[i].Signature != "CTDA") return false;

            var c = new CTDA();
            int j = i;

            c.Load(fields[j].Reader, "CTDA");
            j++;
            while (j < fields.Count &&
                   Array.IndexOf(Tags, fields[j].Signature) >= 0 &&
                   fields[j].Signature != "CTDA")
            {
                c.Load(fields[j].Reader, fields[j].Signature);
                j++;
            }

            cond = c.Condition;
            i = j - 1;
            return true;
        }

        /// <summary>
        /// A "0x" prefix in either case selects hex for the rest of the string, otherwise decimal.
        /// Strings such as "70000" or "-1" fall outside 0..65535 and return false.
        /// </summary>
        private static bool TryParseU16(string s, out ushort v)
        {
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return ushort.TryParse(s.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out v);
            return ushort.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        private void Load(System.IO.BinaryReader br, string field, TESForm parent = null)
        {
            switch (field)
            {
                case "CTDA":
                {
                    // The fixed layout is 32 bytes: type byte, 3 skipped, 4-byte comparison,
                    // 16-bit function, 2 skipped, two 4-byte parameters, 4-byte run-on, 4 skipped,
                    // 4-byte third parameter.
                    Condition = new ConditionsStruct { Type = br.ReadByte() };
                    br.ReadBytes(3);

                    if ((Condition.Type & 4) == 0)
                    {
                        Condition.Comparisonvalue = br.ReadSingle();
                    }
                    else
                    {
                        // When Type & 4 is nonzero, the same four bytes go to Comparisonglobal as
                        // an integer and to Comparisonvalue as a float with identical bits. This
                        // is not a numeric conversion, so 0x3F800000 gives 1.0.
                        Condition.TypeValue = br.ReadUInt32();
                        Condition.Comparisonglobal = Condition.TypeValue;
                        Condition.Comparisonvalue = BitConverter.ToSingle(BitConverter.GetBytes(Condition.TypeValue), 0);
                    }

                    Condition.Function = br.ReadInt16();
                    br.ReadBytes(2);
                    Condition.Paramone = br.ReadUInt32();
                    Condition.Paramtwo = br.ReadUInt32();
                    Condition.Runon = br.ReadInt32();
                    br.ReadBytes(4);
                    Condition.Paramthree = br.ReadInt32();
                    break;
                }


                case "CIS1":
                {
                    var s = br.ReadNullTerminatedString();
                    Condition.ParamoneString = s;
                    // An empty or unparsable string is still stored but leaves Paramone as read. A
                    // parsed value replaces only the low 16 bits, so 0x00120034 with "0x0A"
                    // becomes 0x0012000A; CIS2 applies the same rule to Paramtwo.
                    if (!string.IsNullOrEmpty(s) && TryParseU16(s, out var lo))
                        Condition.Paramone = (Condition.Paramone & 0xFFFF0000u) | lo;
                    break;
                }

                case "CIS2":
                {
                    var s = br.ReadNullTerminatedString();
                    Condition.ParamtwoString = s;
                    if (!string.IsNullOrEmpty(s) && TryParseU16(s, out var hi))
                        Condition.Paramtwo = (Condition.Paramtwo & 0xFFFF0000u) | hi;
                    break;
                }
            }
        }
    }
}
