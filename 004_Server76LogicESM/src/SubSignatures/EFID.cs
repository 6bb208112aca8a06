/*
 * Accumulates a list of effects from fields in which an EFID opens each effect and the fields
 * after it describe that effect. Load keeps the most recently opened effect in activeEffect and
 * writes every later EFIT, CVT0, MAGA, MAGF, DURG, MAGG, EIES or CODV into it, so those fields
 * must follow an EFID. CTDA blocks reach the same effect through TryAddCondition. HasOpenEffect
 * reports whether such an effect exists yet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures
{
    [Serializable]
    public class EFID
    {
        public static string[] Tags = { "EFID", "EFIT", "CVT0", "MAGA", "MAGF", "DURG", "MAGG", "EIES", "CODV" };

        [Serializable]
        public class EfidEffectdataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public uint Effectid { get; set; }
            public float Magnitude { get; set; }
            public uint Area { get; set; }
            public uint Duration { get; set; }
        }

        [Serializable]
        public class EffectStruct
        {
            [Key]
            public uint FormID { get; set; }
            public uint Baseeffect { get; set; }
            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
            public uint Curvetable { get; set; }
            public uint Actorvalue { get; set; }
            public uint Effectflags { get; set; }
            public uint Duration { get; set; }
            public uint Magnitude { get; set; }
            public uint Nextstage { get; set; }
            public EfidEffectdataStruct Effectdata { get; set; }
            public uint Cooldownduration { get; set; }
        }

        public List<EffectStruct> Effects { get; set; } = new List<EffectStruct>();

        /// <summary>
        /// Stays the target of later fields until the next EFID replaces it. The same object is
        /// already in Effects, so writes through it show up in the list.
        /// </summary>
        private EffectStruct activeEffect;

        public bool HasOpenEffect => activeEffect != null;

        /// <summary>
        /// Returns false only when no effect is open, leaving i untouched. Otherwise it returns
        /// true, adding the condition when the parse succeeds and moving i to the last consumed CIS
        /// field.
        /// </summary>
        public bool TryAddCondition(List<FieldData> fields, ref int i)
        {
            if(activeEffect == null)
                return false;

            if(CTDA.TryParseOneCondition(fields, ref i, out var cond))
                activeEffect.Conditions.Add(cond);

            return true;
        }

        public void Load(BinaryReader br, string field, ESMProcessor.TESForm parent, List<FieldData> fields, ref int i)
        {
            // Signatures without a case are ignored and leave the reader untouched.
            switch (field)
            {
                case "EFID":
                    {
                        // The effect is added to Effects before its fields arrive, so an effect
                        // with nothing after its EFID still appears, with only Baseeffect set.
                        activeEffect = new EffectStruct();
                        Effects.Add(activeEffect);
                        activeEffect.Baseeffect = br.ReadUInt32();
                        break;
                    }

                case "EFIT":
                    {
                        activeEffect.Effectdata = new EfidEffectdataStruct();
                        // Layout depends on form version. From 184 it is an effect id, magnitude,
                        // area and duration (16 bytes). From 166 to 183 it is the same plus 8
                        // skipped bytes. From 154 to 165 there is no effect id: magnitude, area
                        // and duration, then 12 skipped bytes. Below 154 it is just magnitude,
                        // area and duration. Effectid stays 0 below 166.
                        if (parent.FormVersion >= 184)
                        {
                            activeEffect.Effectdata.Effectid = br.ReadUInt32();
                            activeEffect.Effectdata.Magnitude = br.ReadSingle();
                            activeEffect.Effectdata.Area = br.ReadUInt32();
                            activeEffect.Effectdata.Duration = br.ReadUInt32();
                        }
                        else if (parent.FormVersion >= 166)
                        {
                            activeEffect.Effectdata.Effectid = br.ReadUInt32();
                            activeEffect.Effectdata.Magnitude = br.ReadSingle();
                            activeEffect.Effectdata.Area = br.ReadUInt32();
                            activeEffect.Effectdata.Duration = br.ReadUInt32();
                            br.ReadBytes(8);
                        }
                        else if (parent.FormVersion >= 154)
                        {
                            // no effect id, start with magnitude
                            activeEffect.Effectdata.Magnitude = br.ReadSingle();
                            activeEffect.Effectdata.Area = br.ReadUInt32();
                            activeEffect.Effectdata.Duration = br.ReadUInt32();
                            br.ReadBytes(12);
                        }
                        else
                        {
                            activeEffect.Effectdata.Magnitude = br.ReadSingle();
                            activeEffect.Effectdata.Area = br.ReadUInt32();
                            activeEffect.Effectdata.Duration = br.ReadUInt32();
                        }
                        break;
                    }
                case "CVT0":
                    {
                        activeEffect.Curvetable = br.ReadUInt32();
                        break;
                    }
                case "MAGA":
                    {
                        activeEffect.Actorvalue = br.ReadUInt32();
                        break;
                    }
                case "MAGF":
                    {
                        activeEffect.Effectflags = br.ReadUInt32();
                        break;
                    }
                case "DURG":
                    {
                        activeEffect.Duration = br.ReadUInt32();
                        break;
                    }
                case "MAGG":
                    {
                        activeEffect.Magnitude = br.ReadUInt32();
                        break;
                    }
                case "EIES":
                    {
                        activeEffect.Nextstage = br.ReadUInt32();
                        break;
                    }
                case "CODV":
                    {
                        activeEffect.Cooldownduration = br.ReadUInt32();
                        break;
                    }
            }
        }
    }
}
