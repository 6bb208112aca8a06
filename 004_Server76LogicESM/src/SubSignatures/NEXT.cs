/*
 * Gathers the conditions that follow a NEXT marker. Nothing is read from the NEXT field itself.
 * Each CTDA is parsed with its CIS1/CIS2 companions by CTDA.TryParseOneCondition, which moves i
 * past them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures;

[Serializable]
public class NEXT
{
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();

    public void Load(BinaryReader br, string field, TESForm parent, List<ESMProcessor.FieldData> fields, ref int i)
    {
        switch (field)
        {

            case "NEXT":
                {
                    break;
                }
            case "CTDA":
                {
                    if (CTDA.TryParseOneCondition(fields, ref i, out var cond))
                        Conditions.Add(cond);
                    break;
                }
        }

    }
}
