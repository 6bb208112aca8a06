/*
 * Loads a form that carries bounds, placement defaults, a name, a fixed ENIT data block, a list of
 * effects and record-level conditions. The fields are walked with an indexed loop because effect
 * and condition parsing can consume several consecutive fields. EFID-tagged fields go to Effects
 * together with the field list and the index by reference. CTDA conditions are first offered to
 * Effects and otherwise parsed into Conditions, and MIID is handled in a nested switch after the
 * effect tag check. Unknown fields are reported and their bytes skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
    public class ENCH : ESMProcessor.TESForm 
    {
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public string Name { get; set; }
        public uint Maxitemid { get; set; }
        public EnchEffectdataStruct Effectdata { get; private set; }
        /// <summary>
        /// Effects and Conditions start non-null so Load can add to them from the first field
        /// onward.
        /// </summary>
        public EFID Effects { get; set; } = new();
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = new();

        public ENCH() { }

        public ENCH(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            // An indexed for loop, not foreach, lets TryAddCondition, TryParseOneCondition and
            // Effects.Load move index past the fields they consume themselves.
            for (var index = 0; index < fields.Count; index++) {
                var currentField = fields[index];
                // Declared per iteration to receive the out argument of TryParseOneCondition in
                // the CTDA case.
                CTDA.ConditionsStruct condition;
                switch (currentField.Signature) {
                    case "EDID":
                        EditorId = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "OBND":
                        Objectbounds = currentField.ReadObjectBounds();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(currentField.Reader);
                        break;
                    case "FULL":
                        Name = currentField.ReadDisplayString();
                        break;
                    case "ENIT":
                        // ENIT is nine four-byte values, 36 bytes in all, and initialiser
                        // evaluation follows textual order, so the reads follow that layout.
                        Effectdata = new EnchEffectdataStruct {
                            Enchantmentcost = currentField.Reader.ReadInt32(),
                            Flags = currentField.Reader.ReadUInt32(),
                            Casttype = currentField.Reader.ReadInt32(),
                            Enchantmentamount = currentField.Reader.ReadUInt32(),
                            Targettype = currentField.Reader.ReadInt32(),
                            Enchanttype = currentField.Reader.ReadInt32(),
                            Chargetime = currentField.Reader.ReadSingle(),
                            Baseenchant = currentField.Reader.ReadUInt32(),
                            Wornrestrictions = currentField.Reader.ReadUInt32()
                        };
                        break;
                    case "CTDA":
                        // A condition is first offered to Effects, and only if Effects declines it
                        // is the condition parsed as a standalone condition for the whole record.
                        if (Effects.TryAddCondition(fields, ref index))
                            break;
                        // When the parse fails, nothing is added to Conditions.
                        if (CTDA.TryParseOneCondition(fields, ref index, out condition))
                            Conditions.Add(condition);
                        break;
                    default:
                        // Effect tags are checked before the nested switch, so a signature listed
                        // in EFID.Tags is never treated as MIID or as unknown.
                        if (EFID.Tags.Contains(currentField.Signature)) {
                            Effects.Load(currentField.Reader, currentField.Signature, this, fields, ref index);
                            break;
                        }

                        switch (currentField.Signature) {
                            case "MIID":
                                Maxitemid = currentField.Reader.ReadUInt32();
                                break;
                            default:
                                ESMImporter.ReportMissingField(currentField.Signature, Signature);
                                currentField.Reader.ReadBytes(currentField.Length);
                                break;
                        }
                        
                        break;
                }
                // Check is applied to currentField, the field this iteration started on, even when
                // a branch moved index past later fields.
                currentField.Check();
            }
        }
        /// <summary>
        /// Plain holder for the ENIT values in layout order; Load never reads FormID from the
        /// field.
        /// </summary>
        public class EnchEffectdataStruct 
        {
            [Key] public uint FormID { get; set; }
            public int Enchantmentcost { get; set; }
            public uint Flags { get; set; }
            public int Casttype { get; set; }
            public uint Enchantmentamount { get; set; }
            public int Targettype { get; set; }
            public int Enchanttype { get; set; }
            public float Chargetime { get; set; }
            public uint Baseenchant { get; set; }
            public uint Wornrestrictions { get; set; }
        }
    }
}
